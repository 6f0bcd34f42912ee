// Stand-in for ExifLib (ExifLib.PCL), which no registry here serves: the picture's width and height
// read from the JPEG's own frame header (SOF marker), the members the TALK chat and XLabs call.
using System.IO;

namespace ExifLib
{
    public class JpegInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public static class ExifReader
    {
        // Walks the JPEG segments up to the first start-of-frame; a stream that is no JPEG gives 0 x 0.
        public static JpegInfo ReadJpeg(Stream stream)
        {
            var info = new JpegInfo();
            var r = new BinaryReader(stream);
            try
            {
                if (r.ReadByte() != 0xFF || r.ReadByte() != 0xD8) return info;
                while (true)
                {
                    int b = r.ReadByte();
                    if (b != 0xFF) return info;
                    int marker = r.ReadByte();
                    while (marker == 0xFF) marker = r.ReadByte();
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) continue;
                    if (marker == 0xD9 || marker == 0xDA) return info;
                    int length = ReadUInt16(r);
                    bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (sof)
                    {
                        r.ReadByte(); // sample precision
                        info.Height = ReadUInt16(r);
                        info.Width = ReadUInt16(r);
                        return info;
                    }
                    r.ReadBytes(length - 2);
                }
            }
            catch (EndOfStreamException)
            {
                return info;
            }
        }

        static int ReadUInt16(BinaryReader r)
        {
            return (r.ReadByte() << 8) | r.ReadByte();
        }
    }
}
