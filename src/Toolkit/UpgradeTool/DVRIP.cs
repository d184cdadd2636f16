/*
 * Builds raw byte messages for login and for firmware upgrade chunks. Each message is a 32-byte
 * header followed by a variable body, with a command byte at offset 0 and the body length
 * little-endian in header bytes 4 to 7. Header bytes that are not set stay zero, because new byte
 * arrays are zero-filled. Neither method sends anything; both return a new array.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace Toolkit.UpgradeTool
{
    /// <summary>
    /// 用于打包球静UDP包的类
    /// </summary>
    public class DVRIP
    {
        public enum UpgradeFlag
        {
            Normal		= 0x00,			// 00 | 正常升级包
            Start		= 0x01,			// 01 | Startup 升级包
            End			= 0x02			// 10 | 最后升级包
        };

        /// <summary>
        /// 构造球静UDP格式包
        /// </summary>
        public static byte[] Login(string userName, string userPassword, bool bEncrypt)
        {
            uint uiLoginType = 0;
            string strUnion = userName + "&&" + userPassword;
            // A body is added only when encryption is requested or the password is too long for
            // its 8-byte header field. Its length is the joined string plus one trailing zero. For
            // user "admin" and password "123456789", "admin&&123456789" has 16 characters, so
            // uiLoginType is 17 and the packet is 49 bytes, with byte 48 left zero.
            if (bEncrypt || userPassword.Length > 8)
            {
                uiLoginType = (uint)(strUnion.Length + 1);
            }
            byte[] bData = new byte[32 + uiLoginType];

            //消息头/cmd部分
            bData[0] = 0xa0;
            bData[4] = Convert.ToByte(uiLoginType & 0xff);
            bData[5] = Convert.ToByte((uiLoginType >> 8) & 0xff);
            bData[6] = Convert.ToByte((uiLoginType >> 16) & 0xff);
            bData[7] = Convert.ToByte((uiLoginType >> 24) & 0xff);

            // Encoding.ASCII writes '?' for non-ASCII characters. Name and password are cut or
            // zero-padded to 8 bytes each in header bytes 8–15 and 16–23; a password longer than 8
            // is also sent in full in the body.
            byte[] byName = Encoding.ASCII.GetBytes(userName);
            byte[] byPassword = Encoding.ASCII.GetBytes(userPassword);

            //消息体
            for (int iInx = 0; iInx < 8; iInx++)
            {
                if (byName != null && iInx < byName.Length)
                    bData[8 + iInx] = byName[iInx];
                else
                    bData[8 + iInx] = 0x00;
                if (byPassword != null && iInx < byPassword.Length)
                    bData[16 + iInx] = byPassword[iInx];
                else
                    bData[16 + iInx] = 0x00;
            }
            // Byte 27 marks an encrypted login; bytes 28 and 29 are fixed at 1.
            bData[27] = bEncrypt ? (byte)0x08 : (byte)0x00;
            bData[28] = 0x01;
            bData[29] = 0x01;
            byte[] byUnion = Encoding.ASCII.GetBytes(strUnion);
            for (int iInx = 32; iInx < bData.Length; iInx++)
            {
                if (byUnion != null && (iInx - 32) < byUnion.Length)
                    bData[iInx] = byUnion[iInx - 32];
                else
                    bData[iInx] = 0x00;
            }
            return bData;
        }

        public static byte[] Upgrade(UpgradeFlag flag, int totalLen, byte[] data, int offset, int size)
        {
            // The packet is the 32-byte header plus size payload bytes copied from data starting
            // at offset. If offset + size passes data.Length, the copy loop throws
            // IndexOutOfRangeException.
            byte[] bData = new byte[32 + size];

            //消息头/cmd部分
            bData[0] = 0xc7;
            UInt32 uiSize = (UInt32)size;
            bData[4] = Convert.ToByte(uiSize & 0xff);
            bData[5] = Convert.ToByte((uiSize >> 8) & 0xff);
            bData[6] = Convert.ToByte((uiSize >> 16) & 0xff);
            bData[7] = Convert.ToByte((uiSize >> 24) & 0xff);
            bData[9] = 0x00;

            UInt32 uiTotalLen = (UInt32)totalLen;
            // totalLen goes little-endian into bytes 28–31 of every chunk. For size 1024, bytes
            // 4–7 are 00 04 00 00 and the packet is 1056 bytes.
            bData[28] = Convert.ToByte(uiTotalLen & 0xff);
            bData[29] = Convert.ToByte((uiTotalLen >> 8) & 0xff);
            bData[30] = Convert.ToByte((uiTotalLen >> 16) & 0xff);
            bData[31] = Convert.ToByte((uiTotalLen >> 24) & 0xff);
            bData[25] = 0x00;

            // The flag sets marker byte 24. Start writes 1 and "start" in bytes 10–15, End writes
            // 2 and "End" zero-padded there, and any other flag, including Normal, writes 3.
            if (flag == UpgradeFlag.Start)
            {
                byte[] byStart = Encoding.ASCII.GetBytes("start");
                for (int iInx = 0; iInx < 6; iInx++)
                {
                    if (byStart != null && iInx < byStart.Length)
                        bData[10 + iInx] = byStart[iInx];
                    else
                        bData[10 + iInx] = 0x00;
                }
                bData[24] = 0x01;
            }
            else if (flag == UpgradeFlag.End)
            {
                byte[] byEnd = Encoding.ASCII.GetBytes("End");
                for (int iInx = 0; iInx < 6; iInx++)
                {
                    if (byEnd != null && iInx < byEnd.Length)
                        bData[10 + iInx] = byEnd[iInx];
                    else
                        bData[10 + iInx] = 0x00;
                }
                bData[24] = 0x02;
            }
            else
            {
                bData[24] = 0x03;
            }

            for (int i = 0; i < size; i++)
            {
                bData[32 + i] = data[offset + i];
            }
            return bData;
        }
    }
}
