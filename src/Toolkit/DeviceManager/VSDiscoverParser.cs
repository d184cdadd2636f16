/*
 * Builds and parses framed discovery messages, each a fixed 32-byte ProtocolHead followed by an
 * ASCII JSON command. The static make methods fill a header whose PacketLen and MessageLen both
 * equal the JSON byte count, turn it into bytes through StructToBytes and append the body. Deal
 * keeps a partial packet in _dataBuffer, with DataLength as its fill level, so a packet split over
 * several calls is joined and each completed body is returned as a string. Because the buffer and
 * DataLength carry over between calls, bytes from two streams fed to one instance would mix.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Toolkit.DeviceManager
{
	public class VSDiscoverParser
	{
		/// <summary>
		/// Stored as a little-endian UInt32 these are the bytes 'V','S','I','P', the sequence
		/// MagicCheck accepts at offset 4.
		/// </summary>
		const int MAGIC_VSIP = 0x50495356;

		/// <summary>
		/// Pack = 1 with eight UInt32 fields gives exactly 32 bytes and no padding, matching the
		/// Size written by makeMsgHeader and the offsets Deal reads, with Magic at offset 4.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		struct ProtocolHead
		{
			public UInt32 Size;                  //sizeof( ProtocolHead ) 
			public UInt32 Magic;                 //"VSIP" 
			public UInt32 SessionID;             //默认为0 
			public UInt32 RequestID;             //默认为0 
			public UInt32 PacketLen;             //本报文的长度,为MessageLen
			public UInt32 PacketIndex;           //本报文在消息中所属的位置,由0开始,默认为0 
			public UInt32 MessageLen;            //整条消息的长度 
			public UInt32 DataLen;               //---length of data buff
		};

        /// <summary>
        /// One whole packet, header included, must fit here: Deal drops a header whose MessageLen +
        /// 32 exceeds 8192, so a body can be at most 8160 bytes.
        /// </summary>
        private static readonly int BUFFER_SIZE = 1024 * 8;
        /// <summary>
        /// Holds the packet being collected; bytes 0 to 31 are its header once DataLength passes
        /// 32.
        /// </summary>
        private byte[] _dataBuffer = null;

        public VSDiscoverParser()
        {
            _dataBuffer = new byte[BUFFER_SIZE];
            // Zero puts Deal in the header-start state for the first byte it receives.
            DataLength = 0;
        }

        /// <summary>
        /// 设置设备信息用的帧头
        /// </summary>
        /// <returns></returns>
        private static byte[] makeMsgHeader( UInt32 msgLen )
        {
            // PacketLen equals MessageLen and PacketIndex is 0, so each message goes out as a
            // single packet, which is also the only form Deal accepts.
            ProtocolHead hdr = new ProtocolHead();
            hdr.Size = 32;
            hdr.Magic = MAGIC_VSIP;
            hdr.SessionID = 0;
            hdr.RequestID = 0;
            hdr.PacketLen = msgLen;
            hdr.PacketIndex = 0;
            hdr.MessageLen = msgLen;
            hdr.DataLen = 0;

            // Marshal writes the fields in host byte order; StructToBytes returns null only if
            // marshaling throws inside its try.
            return StructToBytes(hdr);
        }

        /// <summary>
        /// JSON字符串值转义
        /// </summary>
        private static string JsonEscape(string value)
        {
            // Null passes through, and string.Replace treats a null replacement as empty, so a
            // missing field ends up as an empty JSON string.
            if (value == null)
            {
                return value;
            }
            // Backslashes are doubled before quotes are escaped so that the backslash added for a
            // quote is not doubled again; a"b\ becomes a\"b\\.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// 设备搜索请求
        /// </summary>
        /// <returns></returns>
        public static byte[] makeMsgSearch()
        {
            // Fixed request text with nothing substituted into it.
            string tmp = "{ \"method\" : \"deviceDiscovery.refresh\", \"params\" : { \"mac\" : \"\" } }";
            // The header length comes from these encoded bytes, not from the string, so the two
            // always agree; ASCII encoding turns any non-ASCII character into '?'.
            byte[] bufTmp = Encoding.ASCII.GetBytes(tmp);

            byte[] header = makeMsgHeader((uint)bufTmp.Length);
            byte[] bufSend = new byte[bufTmp.Length + header.Length];
            // Copies the 32 header bytes first and the body after them; a 70-byte body gives a
            // 102-byte packet whose body starts at index 32.
            for (int i = 0; i < bufSend.Length; i++)
            {
                if (i < header.Length)
                {
                    bufSend[i] = header[i];
                }
                else
                {
                    bufSend[i] = bufTmp[i - header.Length];
                }
            }

            return bufSend;
        }
        /// <summary>
        /// 设备配置请求
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static byte[] makeMsgConfig( DevConfig config )
        {
            string tmp = "";
            // The port-only form leaves out the whole IPv4Address object, so no address settings
            // are sent.
            if(config.bOnlyModifyHttpPort)
            {
                tmp = "{\"mac\":\"{#mac}\",\"method\":\"VSDiscover.setConfig\",\"params\":{\"userName\":\"{#userName}\",\"password\":\"{#password}\",\"deviceConfig\":{\"HttpPort\":{#HttpPort}}}}";
                tmp = tmp.Replace("{#mac}", JsonEscape(config.strMac));
                tmp = tmp.Replace("{#userName}", JsonEscape(config.strUserName)); 
                tmp = tmp.Replace("{#password}", JsonEscape(config.strPassword));
                // Inserted without quotes so that the port appears as a JSON number.
                tmp = tmp.Replace("{#HttpPort}", config.httpPort.ToString());
            }
            else
            {
                tmp = "{\"mac\":\"{#mac}\",\"method\":\"VSDiscover.setConfig\",\"params\":{\"userName\":\"{#userName}\",\"password\":\"{#password}\",\"deviceConfig\":{\"HttpPort\":{#HttpPort},\"IPv4Address\":{\"DefaultGateway\":\"{#DefaultGateway}\",\"DhcpEnable\":{#DhcpEnable},\"IPAddress\":\"{#IPAddress}\",\"SubnetMask\":\"{#SubnetMask}\"}}}}";
                tmp = tmp.Replace("{#mac}", JsonEscape(config.strMac));
                tmp = tmp.Replace("{#userName}", JsonEscape(config.strUserName));
                tmp = tmp.Replace("{#password}", JsonEscape(config.strPassword));
                tmp = tmp.Replace("{#IPAddress}", JsonEscape(config.strIP));
                tmp = tmp.Replace("{#SubnetMask}", JsonEscape(config.strIPMask));
                tmp = tmp.Replace("{#DefaultGateway}", JsonEscape(config.strGateway));
                // Lowercasing turns the True/False text from ToString into the JSON literals,
                // which are inserted unquoted.
                tmp = tmp.Replace("{#DhcpEnable}", config.bDhcpEnable.ToString().ToLower());//注意，是小写 true false
                tmp = tmp.Replace("{#HttpPort}", config.httpPort.ToString());
            }
            
            // Same framing as makeMsgSearch: ASCII bytes, then a header built over their length,
            // then header followed by body.
            byte[] bufTmp = Encoding.ASCII.GetBytes( tmp );

            byte[] header = makeMsgHeader((uint)bufTmp.Length );
            byte[] bufSend = new byte[bufTmp.Length + header.Length];
            for (int i = 0; i < bufSend.Length; i++)
            {
                if (i < header.Length)
                {
                    bufSend[i] = header[i];
                }
                else
                {
                    bufSend[i] = bufTmp[i - header.Length];
                }
            }

            return bufSend;
        }

         /// <summary>
        /// 获取修改密码的加密字符串请求
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public static byte[] makeMsgGetEncryptString(string mac)
        {
            // Only the mac is sent; this request has no params object.
            string tmp = "{\"mac\":\"{#mac}\",\"method\":\"VSDiscover.getEncryptString\"}";
            tmp = tmp.Replace("{#mac}", JsonEscape(mac));
            
            byte[] bufTmp = Encoding.ASCII.GetBytes(tmp);

            byte[] header = makeMsgHeader((uint)bufTmp.Length);
            byte[] bufSend = new byte[bufTmp.Length + header.Length];
            for (int i = 0; i < bufSend.Length; i++)
            {
                if (i < header.Length)
                {
                    bufSend[i] = header[i];
                }
                else
                {
                    bufSend[i] = bufTmp[i - header.Length];
                }
            }

            return bufSend;
        }

        /// <summary>
        /// 修改密码的请求
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="code"></param>
        /// <param name="newPassword"></param>
        /// <param name="passwordType"></param>
        /// <returns></returns>
        public static byte[] makeMsgResetPassword(string mac,string code,string newPassword,string passwordType)
        {
            // All four values go in as quoted strings, each escaped before substitution.
            string tmp = "{\"mac\":\"{#mac}\",\"method\":\"VSDiscover.resetPassword\",\"params\":{\"code\":\"{#code}\",\"password\":\"{#password}\",\"passwordType\":\"{#passwordType}\"}}";
            tmp = tmp.Replace("{#mac}", JsonEscape(mac));
            tmp = tmp.Replace("{#code}", JsonEscape(code));
            tmp = tmp.Replace("{#password}", JsonEscape(newPassword));
            tmp = tmp.Replace("{#passwordType}", JsonEscape(passwordType));

            byte[] bufTmp = Encoding.ASCII.GetBytes(tmp);

            byte[] header = makeMsgHeader((uint)bufTmp.Length);
            byte[] bufSend = new byte[bufTmp.Length + header.Length];
            for (int i = 0; i < bufSend.Length; i++)
            {
                if (i < header.Length)
                {
                    bufSend[i] = header[i];
                }
                else
                {
                    bufSend[i] = bufTmp[i - header.Length];
                }
            }

            return bufSend;
        }

        // 缓存区的有效数据长度
        public int DataLength { get; private set; }

        /// <summary>
        /// 缓存区的剩余大小
        /// </summary>
        private int DataBufferFreeSize
        {
            get { return _dataBuffer.Length - DataLength; }
        }

        /// <summary>
        /// 判断报文头是否为DHIP或者VSIP报文
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        private bool MagicCheck(byte[] data, int offset)
        {
            // Four readable bytes are needed after offset; comparing a byte with a char literal
            // compares their numeric codes.
            if(data == null || data.Length < offset + 4)
            {
                return false;
            }

            // Both DHIP and VSIP headers are accepted, while makeMsgHeader writes only VSIP.
            if (data[offset] == 'D' && data[offset + 1] == 'H' && data[offset + 2] == 'I' && data[offset + 3] == 'P')
            {
                return true;
            }

            if (data[offset] == 'V' && data[offset + 1] == 'S' && data[offset + 2] == 'I' && data[offset + 3] == 'P')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 解析函数
        /// </summary>
        /// <param name="data"></param>
        public List<string> Deal(byte[] data )
        {
            // A null or empty input returns an empty list and leaves any partial packet in the
            // buffer untouched.
            List<string> messages = new List<string>();
            if(data == null || data.Length == 0)
            {
                return messages;
            }

            // 报文为32字节的协议报文后面跟一个json格式的命令字符串
            // PacketLen在协议报文的16字节位置
            // MessageLen在协议报文的24字节位置
            uint messageLen = BitConverter.ToUInt32(_dataBuffer, 24);

            // DataLength selects the phase for each byte: 0 to 7 first header words, 8 to 31 rest
            // of header, then body. A 102-byte packet with MessageLen 70 arriving as 40 then 62
            // bytes returns nothing on the first call, leaving DataLength 40, and returns one
            // string on the second, when DataLength reaches 102.
            for (int i = 0; i < data.Length; i++)
            {
                if (DataLength < 8)
                {
                    _dataBuffer[DataLength++] = data[i];

                    if (DataLength == 8)
                    {
                        UInt32 headSize = BitConverter.ToUInt32(_dataBuffer, 0);
                        // A wrong Size or magic drops the eight bytes collected so far; collection
                        // restarts with the next input byte rather than sliding one byte forward.
                        if(headSize != 32 || !MagicCheck(_dataBuffer, 4))
                        {
                            DataLength = 0;
                        }
                    }
                }
                else if (DataLength < 32)
                {
                    _dataBuffer[DataLength++] = data[i];

                    if (DataLength == 32)
                    {
                        UInt32 packetLen = BitConverter.ToUInt32(_dataBuffer, 16);
                        UInt32 headMessageLen = BitConverter.ToUInt32(_dataBuffer, 24);
                        // Dropped when PacketLen and MessageLen differ, when MessageLen is 0, or
                        // when MessageLen + 32 exceeds the buffer; e.g. MessageLen 8161 makes
                        // 8193, so the header is dropped.
                        if (!(packetLen == headMessageLen && headMessageLen != 0) || headMessageLen + 32 > _dataBuffer.Length)
                        {
                            DataLength = 0;
                        }
                        else
                        {
                            messageLen = headMessageLen;
                        }
                    }
                }
                else if (DataLength < messageLen + 32)
                {
                    _dataBuffer[DataLength++] = data[i];
                    if (DataLength == messageLen + 32)
                    {
                        // Only the body is decoded, skipping the 32 header bytes; resetting lets
                        // the next byte of the same input start a new packet, so several packets
                        // in one call each add a string in order.
                        messages.Add(Encoding.ASCII.GetString(_dataBuffer, 32, (int)messageLen));
						DataLength = 0;
                    }
                }
                else
                {
                    // Any other fill level counts as out of step and restarts collection.
                    DataLength = 0;
                }
            }

            return messages;
        }

		/// <summary>
        /// 结构体转换为字节数组
        /// </summary>
        /// <param name="structure"></param>
        /// <returns></returns>
        public static byte[] StructToBytes( Object structure )
        {
            // For ProtocolHead this is 32. The struct arrives boxed through the object parameter,
            // and a failure here happens before the try and propagates.
            int size = Marshal.SizeOf(structure);
            IntPtr buffer = Marshal.AllocHGlobal(size);

            try
            {
				// fDeleteOld is false because the block is freshly allocated and holds no earlier
				// structure.
				Marshal.StructureToPtr(structure, buffer, false);

                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);

                return bytes;
            }
            catch
            {
                // Failures inside the try yield null rather than an exception, and the finally
                // still frees the block.
                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

		/// <summary>
        /// 字节数组转换为结构体
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="startIndex"></param>
        /// <param name="structType"></param>
        /// <returns></returns>
        public static object BytesToStruct( byte[] bytes ,int startIndex, Type structType )
        {
            // Inverse of StructToBytes: reads size bytes starting at startIndex and returns the
            // boxed structure, or null.
            int size = Marshal.SizeOf(structType);
            IntPtr buffer = Marshal.AllocHGlobal(size);

            try
            {
                //长度如果大于bytes剩余长度会出现指向错误的指针
                if (bytes == null || size > bytes.Length-startIndex)
                {
                       // Returning from inside the try still runs the finally, so the block
                       // allocated above is freed.
                       return null;
                }
  
                // A negative startIndex passes the length check but makes Marshal.Copy throw,
                // which the catch turns into null.
                Marshal.Copy(bytes, startIndex, buffer, size);
               

                return Marshal.PtrToStructure(buffer, structType);
            }
            catch
            {
                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        
    }
}
