/*
 * Contract for resizing encoded image bytes to a given width and height.
 */
namespace AppServ.Servicos
{
	public interface IMediaService
	{
		byte[] ResizeImage(byte[] imageData, float width, float height);
	}
}
