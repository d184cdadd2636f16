using System.Linq;
using System.IO;

namespace Toolkit.UpgradeTool
{
    /// <summary>
    /// 解析升级文件
    /// </summary>
    public class ImageMaker
    {
        private static readonly byte[] DH_IMG_FILE_HEADER = { 0x44, 0x48 };
        private static readonly byte[] PK_IMG_FILE_HEADER = { 0x50, 0x4B };

        /// <summary>
        /// Returns null on a missing file, a short read, an unknown header, or a size over 32 MiB
        /// (33554432 bytes). Files that start with "DH" are kept as they are; all others are
        /// decoded first.
        /// </summary>
        public static byte[] Create( ImageType type,string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            byte[] buffer = null;
            byte[] buffer2 = null;
            int offset = 0;
            FileStream stream = File.OpenRead(filePath);
            buffer = new byte[stream.Length];
            offset = stream.Read(buffer, 0, (int)stream.Length);
            stream.Close();

            if (offset != buffer.Length)
            {
                return null;
            }
            if (type == ImageType.None)
            {
                buffer2 = buffer;
            }
            else if (type == ImageType.All)
            {
                if (buffer.Length < DH_IMG_FILE_HEADER.Length)
                {
                    return null;
                }
                if (buffer[0] == DH_IMG_FILE_HEADER[0] && buffer[1] == DH_IMG_FILE_HEADER[1])
                {
                    buffer2 = buffer;
                }
                else
                {
                    buffer2 = Decrypt(buffer);
                }
                // After decoding, either header is accepted, but it is then rewritten to "DH" so
                // the check below always sees "DH".
                if ((buffer2[0] != DH_IMG_FILE_HEADER[0] || buffer2[1] != DH_IMG_FILE_HEADER[1]) && (buffer2[0] != PK_IMG_FILE_HEADER[0] || buffer2[1] != PK_IMG_FILE_HEADER[1]))
                {
                    return null;
                }
                buffer2[0] = DH_IMG_FILE_HEADER[0];
                buffer2[1] = DH_IMG_FILE_HEADER[1];
            }
            else
            {
                buffer2 = Decrypt(buffer);
            }
            if (type == ImageType.DHJM || type == ImageType.All)
            {
                if (buffer2.Length < DH_IMG_FILE_HEADER.Length || buffer2.Length > 33554432)
                {
                    return null;
                }
                for (int i = 0; i < DH_IMG_FILE_HEADER.Length; i++)
                {
                    if (DH_IMG_FILE_HEADER[i] != buffer2[i])
                    {
                        return null;
                    }
                }
            }
            else if (type == ImageType.PKJM)
            {
                if (buffer2.Length < PK_IMG_FILE_HEADER.Length || buffer2.Length > 33554432)
                {
                    return null;
                }
                for (int i = 0; i < PK_IMG_FILE_HEADER.Length; i++)
                {
                    if (PK_IMG_FILE_HEADER[i] != buffer2[i])
                    {
                        return null;
                    }
                }
            }
            else if (type != ImageType.None)
            {
                return null;
            }

            return buffer2;
        }

        /// <summary>
        /// Decodes in place, so the caller's array is changed. Each byte is XORed with 72 and with
        /// the low byte of its index; for example, byte 300 is XORed with 72 and with 44.
        /// </summary>
        private static byte[] Decrypt( byte[] data)
        {
            byte num = 0;
            byte num2 = 0;
            byte num3 = 72;

            for (int i = 0; i < data.Length; i++)
            {
                num = data[i];
                num2 = (byte)(i % 0x100);
                num = (byte)(num ^ num3);
                num = (byte)(num ^ num2);
                data[i] = num;
            }
            return data;
        }
    }
}
