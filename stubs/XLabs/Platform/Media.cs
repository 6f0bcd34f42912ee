// Stand-in for XLabs.Platform's media services, which no registry here serves: a file picker. The
// "photo the user picks" is the file named by the setting TALK_MEDIA_FILE, read at each pick;
// without it (or when the file is missing) the pick is cancelled, as when the user backs out.
using System;
using System.IO;
using System.Threading.Tasks;
using ExifLib;

namespace XLabs.Platform.Services.Media
{
    public enum CameraDevice { Rear, Front }

    public class MediaStorageOptions
    {
        public int? MaxPixelDimension { get; set; }
    }

    public class CameraMediaStorageOptions : MediaStorageOptions
    {
        public CameraDevice DefaultCamera { get; set; }
    }

    public interface IMediaPicker
    {
        Task<MediaFile> SelectPhotoAsync(CameraMediaStorageOptions options);
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        // A new stream on each read, as the platform's stream factory gives.
        public Stream Source => File.OpenRead(Path);

        public JpegInfo Exif
        {
            get
            {
                using (var stream = Source)
                    return ExifReader.ReadJpeg(stream);
            }
        }
    }

    public class MediaPicker : IMediaPicker
    {
        public Task<MediaFile> SelectPhotoAsync(CameraMediaStorageOptions options)
        {
            var path = Environment.GetEnvironmentVariable("TALK_MEDIA_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Task.FromCanceled<MediaFile>(new System.Threading.CancellationToken(true));
            return Task.FromResult(new MediaFile(path));
        }
    }
}
