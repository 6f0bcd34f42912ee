/*
 * Scales image bytes to an exact width and height on a thread-pool task and returns the result
 * re-encoded as JPEG. The source is decoded by System.Drawing, drawn onto a new bitmap of the
 * target size with bicubic interpolation, and then saved to memory.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

namespace TALK
{
    // Scales a picture (JPEG, PNG, any format System.Drawing reads) to the given size, as JPEG bytes.
    public static class ImageResizer
    {
        public static Task<byte[]> ResizeImage(byte[] imageData, float width, float height)
        {
            // Task.Run keeps the decode and redraw work off the calling thread.
            return Task.Run(() =>
            {
                // Sizes are cast to int, so 99.7 becomes 99; the aspect ratio is not kept, and a
                // width or height of 0 makes the Bitmap constructor throw.
                using (var original = Image.FromStream(new MemoryStream(imageData)))
                using (var resized = new Bitmap((int)width, (int)height))
                {
                    using (var graphics = Graphics.FromImage(resized))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(original, 0, 0, (int)width, (int)height);
                    }
                    var output = new MemoryStream();
                    // JPEG has no alpha channel, so PNG transparency is dropped.
                    resized.Save(output, ImageFormat.Jpeg);
                    return output.ToArray();
                }
            });
        }
    }
}
