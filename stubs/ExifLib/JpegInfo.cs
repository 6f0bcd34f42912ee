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
            var reader = new BinaryReader(stream);
            try
            {
                if (reader.ReadByte() != 0xFF || reader.ReadByte() != 0xD8) return info;
                while (true)
                {
                    int b = reader.ReadByte();
                    if (b != 0xFF) return info;
                    int marker = reader.ReadByte();
                    while (marker == 0xFF) marker = reader.ReadByte();
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) continue;
                    if (marker == 0xD9 || marker == 0xDA) return info;
                    int length = ReadUInt16(reader);
                    bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (sof)
                    {
                        reader.ReadByte(); // sample precision
                        info.Height = ReadUInt16(reader);
                        info.Width = ReadUInt16(reader);
                        return info;
                    }
                    reader.ReadBytes(length - 2);
                }
            }
            catch (EndOfStreamException)
            {
                return info;
            }
        }

        static int ReadUInt16(BinaryReader reader)
        {
            return (reader.ReadByte() << 8) | reader.ReadByte();
        }
    }
}
