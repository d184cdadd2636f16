/*
 * Loads a firmware file and returns its bytes in checked form, or null. The file is read whole.
 * Depending on ImageType, the bytes are used as-is, run through Decrypt, or, for All, decrypted
 * only when they lack the first two-byte header. The result must then start with the header
 * required for the type and be at most 33554432 bytes.
 */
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

        public static byte[] Create( ImageType type,string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            byte[] buffer = null;
            byte[] image = null;
            int readLength = 0;
            // The whole file is read in one Read call; a read shorter than the file length makes
            // Create return null instead of using partial data.
            FileStream stream = File.OpenRead(filePath);
            buffer = new byte[stream.Length];
            readLength = stream.Read(buffer, 0, (int)stream.Length);
            stream.Close();

            if (readLength != buffer.Length)
            {
                return null;
            }
            if (type == ImageType.None)
            {
                image = buffer;
            }
            else if (type == ImageType.All)
            {
                // For All, a file already starting with the first header is kept and any other is
                // decrypted. Either header is then accepted, and the first two bytes are
                // overwritten with the first header, so the check below passes for both.
                if (buffer.Length < DH_IMG_FILE_HEADER.Length)
                {
                    return null;
                }
                if (buffer[0] == DH_IMG_FILE_HEADER[0] && buffer[1] == DH_IMG_FILE_HEADER[1])
                {
                    image = buffer;
                }
                else
                {
                    image = Decrypt(buffer);
                }
                if ((image[0] != DH_IMG_FILE_HEADER[0] || image[1] != DH_IMG_FILE_HEADER[1]) && (image[0] != PK_IMG_FILE_HEADER[0] || image[1] != PK_IMG_FILE_HEADER[1]))
                {
                    return null;
                }
                image[0] = DH_IMG_FILE_HEADER[0];
                image[1] = DH_IMG_FILE_HEADER[1];
            }
            else
            {
                image = Decrypt(buffer);
            }
            // The 33554432-byte limit applies to DHJM, All and PKJM. None returns the raw bytes
            // without checks, and any other type is decrypted and then rejected with null.
            if (type == ImageType.DHJM || type == ImageType.All)
            {
                if (image.Length < DH_IMG_FILE_HEADER.Length || image.Length > 33554432)
                {
                    return null;
                }
                for (int i = 0; i < DH_IMG_FILE_HEADER.Length; i++)
                {
                    if (DH_IMG_FILE_HEADER[i] != image[i])
                    {
                        return null;
                    }
                }
            }
            else if (type == ImageType.PKJM)
            {
                if (image.Length < PK_IMG_FILE_HEADER.Length || image.Length > 33554432)
                {
                    return null;
                }
                for (int i = 0; i < PK_IMG_FILE_HEADER.Length; i++)
                {
                    if (PK_IMG_FILE_HEADER[i] != image[i])
                    {
                        return null;
                    }
                }
            }
            else if (type != ImageType.None)
            {
                return null;
            }

            return image;
        }

        /// <summary>
        /// XORs each byte in place with the constant 72 and with its index modulo 256, modifying
        /// and returning the array it is given; running it twice restores the input. Example: byte
        /// 5 at index 3 gives 5 ^ 72 ^ 3 = 78.
        /// </summary>
        private static byte[] Decrypt( byte[] data)
        {
            byte value = 0;
            byte indexByte = 0;
            byte key = 72;

            for (int i = 0; i < data.Length; i++)
            {
                value = data[i];
                indexByte = (byte)(i % 0x100);
                value = (byte)(value ^ key);
                value = (byte)(value ^ indexByte);
                data[i] = value;
            }
            return data;
        }
    }
}
