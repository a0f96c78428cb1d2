// Stand-in for Plugin.Media (Xam.Plugin.Media), the phone's camera. A camera is a device: the
// request stays pending until the host answers it with a picture file (the `photo FILE` command),
// which is copied to the directory and name the app asked for. Called members only.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum CameraDevice { Rear, Front }

    public enum PhotoSize { Small, Medium, Large, Full, Custom, MaxWidthHeight }

    public class StoreCameraMediaOptions
    {
        public CameraDevice DefaultCamera { get; set; }
        public string Directory { get; set; }
        public string Name { get; set; }
        public PhotoSize PhotoSize { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream() => File.OpenRead(Path);

        public void Dispose() { }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new CameraStandIn();
    }

    /// <summary>The camera the host answers for.</summary>
    public class CameraStandIn : IMedia
    {
        TaskCompletionSource<MediaFile> _request;

        /// <summary>Where pictures are stored; the host may point it elsewhere.</summary>
        public static string Folder { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "camera");

        /// <summary>The options of the picture the app is waiting for, or null.</summary>
        public StoreCameraMediaOptions Pending { get; private set; }

        public Task<bool> Initialize() => Task.FromResult(true);

        public bool IsCameraAvailable => true;

        public bool IsTakePhotoSupported => true;

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            Pending = options;
            _request = new TaskCompletionSource<MediaFile>();
            return _request.Task;
        }

        /// <summary>Answers the pending request with the given picture, or cancels it with null.</summary>
        public void Answer(string file)
        {
            var options = Pending ?? throw new InvalidOperationException("No picture was asked for.");
            var request = _request;
            Pending = null;
            _request = null;
            if (file == null)
            {
                request.SetResult(null);
                return;
            }
            var folder = System.IO.Path.Combine(Folder, options.Directory ?? "");
            Directory.CreateDirectory(folder);
            var target = System.IO.Path.Combine(folder, options.Name ?? System.IO.Path.GetFileName(file));
            File.Copy(file, target, true);
            request.SetResult(new MediaFile(target));
        }
    }
}
