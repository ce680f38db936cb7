// Stand-in for Plugin.Media.Abstractions: the media interface, the picked or taken file and the
// pick/store options.
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Media.Abstractions
{
	/// <summary>
	/// Media interface, photo file and pick/store options; each GetStream call opens the file at
	/// Path for reading.
	/// </summary>
	public interface IMedia
	{
		Task<bool> Initialize();
		Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default);
		Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default);
	}

	public class MediaFile
	{
		public MediaFile(string path) => Path = path;

		public string Path { get; }

		public Stream GetStream() => File.OpenRead(Path);
	}

	public enum PhotoSize { Small, Medium, Large, Full, Custom, MaxWidthHeight }

	public class PickMediaOptions
	{
		public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
		public int CustomPhotoSize { get; set; } = 100;
		public int CompressionQuality { get; set; } = 100;
	}

	public class StoreCameraMediaOptions
	{
		public string Name { get; set; }
		public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
		public int CustomPhotoSize { get; set; } = 100;
		public int CompressionQuality { get; set; } = 100;
	}
}
