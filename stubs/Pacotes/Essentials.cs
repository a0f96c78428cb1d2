// Stand-in for the members of Xamarin.Essentials the app calls. The served package's netstandard
// build throws NotImplementedInReferenceAssemblyException, so it is not referenced. The main
// thread is Xamarin.Forms' own (the host's UI thread); the browser hands the address to the host;
// the camera permission answers granted, as on a phone where the user allowed it.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => Xamarin.Forms.Device.BeginInvokeOnMainThread(action);

        public static Task InvokeOnMainThreadAsync(Action action) => Xamarin.Forms.Device.InvokeOnMainThreadAsync(action);

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => Xamarin.Forms.Device.InvokeOnMainThreadAsync(funcTask);
    }

    public struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo { get; set; } = new DisplayInfo(720, 1280, 2);
    }

    public static class DeviceInfo
    {
        /// <summary>The device's name as its user set it; the host may set another.</summary>
        public static string Name { get; set; } = "Coletor " + Environment.MachineName;
    }

    public static class Browser
    {
        /// <summary>Raised with each address the app opens; the host shows it.</summary>
        public static event Action<string> Opened;

        public static Task OpenAsync(string uri)
        {
            Opened?.Invoke(uri);
            return Task.CompletedTask;
        }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(PermissionStatus.Granted);
            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(PermissionStatus.Granted);
        }

        public class Camera : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().RequestAsync();
    }
}
