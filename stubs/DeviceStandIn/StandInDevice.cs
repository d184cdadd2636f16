// Stand-in for a network camera or recorder (see README). It holds its own settings and answers
// the discovery protocol on its address: search, setConfig, getEncryptString and resetPassword;
// on its HTTP port it takes a firmware upgrade and answers the web client's JSON calls.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LitJson;
using Toolkit.DeviceManager;
using Toolkit.UpgradeTool;

namespace DeviceStandIn
{
    public class StandInDevice : IDisposable
    {
        // 设置: 命令行上以 "名称=值" 给出
        public string IP = "127.0.0.2";
        public string MAC = "02:00:00:00:00:02";
        public string SerialNo = "SN0000002";
        public string DeviceClass = "IPC";
        public string DeviceType = "IPC-STANDIN";
        public string MachineName = "StandIn";
        public string Manufacturer = "StandIn";
        public string Vendor = "StandIn";
        public string Version = "1.0.0";
        public string SubnetMask = "255.0.0.0";
        public string Gateway = "127.0.0.1";
        public bool DhcpEnable = false;
        public int HttpPort = 0;
        public string Password = "admin";
        public string ResetKey = "";
        public int AlarmInputChannels = 0;
        public int AlarmOutputChannels = 0;
        public int VideoInputChannels = 1;
        public int VideoOutputChannels = 0;
        public int RemoteVideoInputChannels = 0;
        public string ProductDefinition = "PD-STANDIN";
        public string Product3AName = "3A-STANDIN";

        /// <summary>
        /// The password a reset with the right key leaves.
        /// </summary>
        public const string DEFAULT_PASSWORD = "admin";

        /// <summary>
        /// The last firmware an upgrade delivered whole.
        /// </summary>
        public byte[] Firmware = null;

        Socket _udp = null;
        Socket _udpMulticast = null;
        TcpListener _tcp = null;
        bool _bStop = false;
        // 正在监听的地址和 HTTP 端口; 接受 setConfig 后迁到新的
        string _strListenIP = "";
        int _nListenPort = 0;
        bool _bMove = false;
        // 网页登录: 本次的随机数和会话
        string _strRandom = "";
        string _strSession = "";

        /// <summary>
        /// Sets the field named before '=' from the text after it.
        /// </summary>
        public void SetSetting(string strArg)
        {
            int nSplit = strArg.IndexOf('=');
            FieldInfo field = nSplit > 0 ? GetType().GetField(strArg.Substring(0, nSplit)) : null;
            if (field == null)
                throw new ArgumentException("Unknown setting: " + strArg);
            field.SetValue(this, Convert.ChangeType(strArg.Substring(nSplit + 1), field.FieldType));
        }

        /// <summary>
        /// Binds the discovery port on IP and joins the multicast group on that address's
        /// interface where the system lets it; listens on HttpPort (0: a free port, then
        /// reported as HttpPort). Called again, it moves there: the old sockets close once the
        /// new ones are bound, and stay where one cannot be.
        /// </summary>
        public void Start()
        {
            IPAddress address = IPAddress.Parse(IP);
            TcpListener tcp = new TcpListener(address, HttpPort);
            tcp.Start();
            Socket udp = null;
            if (IP != _strListenIP)
            {
                udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    udp.Bind(new IPEndPoint(address, DeviceDiscover.DISCOVER_PORT));
                }
                catch (SocketException)
                {
                    udp.Close();
                    tcp.Stop();
                    throw;
                }
            }
            if (_tcp != null)
                _tcp.Stop();
            _tcp = tcp;
            HttpPort = _nListenPort = ((IPEndPoint)_tcp.LocalEndpoint).Port;
            StartThread(ThreadTcp, _tcp);
            if (udp == null)
                return;
            if (_udp != null)
                _udp.Close();
            if (_udpMulticast != null)
                _udpMulticast.Close();
            _udp = udp;
            _udpMulticast = null;
            _strListenIP = IP;
            StartThread(ThreadUdp, _udp);
            try
            {
                // Windows hands group traffic to a socket bound to the interface address; other
                // systems only to one bound to the group.
                MulticastOption option = new MulticastOption(DeviceDiscover.MULTICAST_ADDRESS, address);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    _udp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, option);
                }
                else
                {
                    _udpMulticast = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    _udpMulticast.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    _udpMulticast.Bind(new IPEndPoint(DeviceDiscover.MULTICAST_ADDRESS, DeviceDiscover.DISCOVER_PORT));
                    _udpMulticast.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, option);
                    StartThread(ThreadUdp, _udpMulticast);
                }
            }
            catch (SocketException e)
            {
                Console.WriteLine("No multicast on " + IP + ": " + e.Message);
            }
        }

        public void Dispose()
        {
            // 与 Move 互斥: 停止后不再迁移
            lock (this)
            {
                _bStop = true;
                if (_udp != null)
                    _udp.Close();
                if (_udpMulticast != null)
                    _udpMulticast.Close();
                if (_tcp != null)
                    _tcp.Stop();
            }
        }

        /// <summary>
        /// After the reply to an accepted setConfig: listens on the new IP and HttpPort.
        /// </summary>
        void Move()
        {
            lock (this)
            {
                if (!_bMove || _bStop)
                    return;
                _bMove = false;
                if (IP == _strListenIP && HttpPort == _nListenPort)
                    return;
                try
                {
                    Start();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Cannot listen on " + IP + ":" + HttpPort + ", stays on " + _strListenIP + ":" + _nListenPort + ": " + e.Message);
                }
            }
        }

        static void StartThread(ParameterizedThreadStart start, object state)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start(state);
        }

        void ThreadUdp(object state)
        {
            Socket socket = (Socket)state;
            byte[] buf = new byte[8192];
            // 套接字关闭或迁走后结束
            while (!_bStop && (socket == _udp || socket == _udpMulticast))
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int nLen;
                try
                {
                    nLen = socket.ReceiveFrom(buf, ref remote);
                }
                catch (Exception)
                {
                    continue;
                }
                byte[] data = new byte[nLen];
                Array.Copy(buf, data, nLen);
                foreach (string strMsg in new VSDiscoverParser().Deal(data))
                {
                    string strReply = Answer(strMsg);
                    if (strReply == null)
                        continue;
                    try
                    {
                        _udp.SendTo(MakeFrame(strReply), remote);
                    }
                    catch (Exception)
                    {
                    }
                }
                Move();
            }
        }

        void ThreadTcp(object state)
        {
            TcpListener tcp = (TcpListener)state;
            while (!_bStop && tcp == _tcp)
            {
                try
                {
                    StartThread(ServeTcp, tcp.AcceptTcpClient());
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// One connection: the first byte tells an upgrade (a DVRIP login, 0xa0) from a web
        /// request.
        /// </summary>
        void ServeTcp(object state)
        {
            using (TcpClient client = (TcpClient)state)
            {
                try
                {
                    byte[] first = new byte[1];
                    client.Client.Receive(first, SocketFlags.Peek);
                    if (first[0] == 0xa0)
                        ServeUpgrade(client.GetStream());
                    else
                        ServeWeb(client.GetStream());
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The login, then upgrade packets until End; the whole is accepted when its length is
        /// the packets' total length and it starts with "DH". Each answer is the header
        /// UpgradeWorker reads.
        /// </summary>
        void ServeUpgrade(NetworkStream stream)
        {
            byte[] head = ReadFull(stream, 32);
            string strUnion = Encoding.ASCII.GetString(ReadFull(stream, BitConverter.ToInt32(head, 4))).TrimEnd('\0');
            string strPassword = strUnion != "" ? strUnion.Substring(strUnion.IndexOf("&&") + 2) : Encoding.ASCII.GetString(head, 16, 8).TrimEnd('\0');
            string strExpected;
            lock (this)
            {
                strExpected = head[27] == 0x08 ? DeviceManager.EncryptAuthorization("admin", Password, "Login to " + SerialNo) : Password;
            }
            bool bLogin = strPassword == strExpected;
            WriteAnswer(stream, head[0], bLogin ? UpgradeWorker.RESULT_OK : UpgradeWorker.RESULT_WRONG_PASSWORD);
            if (!bLogin)
                return;

            MemoryStream received = new MemoryStream();
            while (true)
            {
                head = ReadFull(stream, 32);
                byte[] chunk = ReadFull(stream, BitConverter.ToInt32(head, 4));
                if (head[0] != 0xc7)
                {
                    WriteAnswer(stream, head[0], UpgradeWorker.RESULT_FAIL);
                    return;
                }
                // byte 24: 1 start, 2 end, 3 normal
                if (head[24] == 0x01)
                    received.SetLength(0);
                received.Write(chunk, 0, chunk.Length);
                if (head[24] != 0x02)
                {
                    WriteAnswer(stream, head[0], UpgradeWorker.RESULT_OK);
                    continue;
                }
                byte[] firmware = received.ToArray();
                bool bOK = firmware.Length == BitConverter.ToInt32(head, 28) && firmware.Length >= 2 && firmware[0] == 'D' && firmware[1] == 'H';
                if (bOK)
                    Firmware = firmware;
                Console.WriteLine(IP + ": firmware of " + firmware.Length + " bytes " + (bOK ? "accepted" : "refused"));
                WriteAnswer(stream, head[0], bOK ? UpgradeWorker.RESULT_OK : UpgradeWorker.RESULT_FAIL);
                return;
            }
        }

        /// <summary>
        /// One HTTP request: POST /rpc with a JSON body; anything else is not found.
        /// </summary>
        void ServeWeb(NetworkStream stream)
        {
            string strHead = "";
            while (!strHead.EndsWith("\r\n\r\n"))
                strHead += (char)ReadFull(stream, 1)[0];
            Match length = Regex.Match(strHead, @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase);
            string strBody = Encoding.UTF8.GetString(ReadFull(stream, length.Success ? int.Parse(length.Groups[1].Value) : 0));
            string strStatus = "200 OK";
            string strReply = "";
            if (strHead.StartsWith("POST /rpc "))
                strReply = AnswerWeb(strBody);
            else
                strStatus = "404 Not Found";
            byte[] reply = Encoding.UTF8.GetBytes(strReply);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + strStatus + "\r\nContent-Type: application/json\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(reply, 0, reply.Length);
        }

        /// <summary>
        /// A fresh random per login, the admin password checked against it, then the session for
        /// the product definition, the boot parameter and logout.
        /// </summary>
        string AnswerWeb(string strBody)
        {
            JsonData reply = new JsonData();
            reply["result"] = false;
            try
            {
                JsonData request = JsonMapper.ToObject(strBody);
                string method = request["method"].ValueAsString();
                JsonData param = request["params"];
                lock (this)
                {
                    bool bSession = _strSession != "" && request["session"].ValueAsString() == _strSession;
                    if (method == "session.challenge")
                    {
                        _strRandom = Guid.NewGuid().ToString("N");
                        reply["params"] = new JsonData();
                        reply["params"]["realm"] = "Login to " + SerialNo;
                        reply["params"]["random"] = _strRandom;
                        reply["result"] = true;
                    }
                    else if (method == "session.login")
                    {
                        string strExpected = VSWebClient.EncryptAuthorization("admin", Password, "Login to " + SerialNo, _strRandom);
                        if (_strRandom != "" && param["userName"].ValueAsString() == "admin" && param["password"].ValueAsString() == strExpected)
                        {
                            _strSession = Guid.NewGuid().ToString("N");
                            reply["session"] = _strSession;
                            reply["result"] = true;
                        }
                        _strRandom = "";
                    }
                    else if (method == "product.getDefinition" && bSession && param["name"].ValueAsString() == "Device")
                    {
                        reply["params"] = new JsonData();
                        reply["params"]["definition"] = ProductDefinition;
                        reply["result"] = true;
                    }
                    else if (method == "bootParameter.get" && bSession && param["name"].ValueAsString() == "PRODUCT_3A_NAME")
                    {
                        reply["params"] = new JsonData();
                        reply["params"]["PRODUCT_3A_NAME"] = Product3AName;
                        reply["result"] = true;
                    }
                    else if (method == "session.logout" && bSession)
                    {
                        _strSession = "";
                        reply["result"] = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return reply.ToJson();
        }

        static void WriteAnswer(NetworkStream stream, byte command, byte result)
        {
            byte[] answer = new byte[UpgradeWorker.ANSWER_LENGTH];
            answer[0] = command;
            answer[UpgradeWorker.ANSWER_RESULT_OFFSET] = result;
            stream.Write(answer, 0, answer.Length);
        }

        static byte[] ReadFull(Stream stream, int nLength)
        {
            byte[] buf = new byte[nLength];
            for (int nRead = 0; nRead < nLength;)
            {
                int nLen = stream.Read(buf, nRead, nLength - nRead);
                if (nLen == 0)
                    throw new EndOfStreamException();
                nRead += nLen;
            }
            return buf;
        }

        /// <summary>
        /// The reply to one request, or null where a device keeps silent: a request for another
        /// MAC, an unknown method or a body that is no JSON.
        /// </summary>
        string Answer(string strMsg)
        {
            try
            {
                JsonData jd = JsonMapper.ToObject(strMsg);
                string method = jd["method"].ValueAsString();
                JsonData param = jd["params"];
                lock (this)
                {
                    if (method == "deviceDiscovery.refresh")
                        return Reply(method, true, "deviceInfo", DeviceInfo());
                    if (jd["mac"].ValueAsString().ToLower() != MAC.ToLower())
                        return null;
                    if (method == "VSDiscover.setConfig")
                    {
                        string strPassword = DeviceClass.ToLower() == "nvr" ? DeviceManager.GetSuperencipherment(Password) : Password;
                        if (param["password"].ValueAsString() != DeviceManager.EncryptAuthorization("admin", strPassword, "Login to " + SerialNo))
                            return Reply(method, false, null, null);
                        JsonData cfg = param["deviceConfig"];
                        HttpPort = cfg["HttpPort"].ValueAsInt();
                        JsonData ipv4 = cfg["IPv4Address"];
                        if (ipv4 != null)
                        {
                            IP = ipv4["IPAddress"].ValueAsString();
                            SubnetMask = ipv4["SubnetMask"].ValueAsString();
                            Gateway = ipv4["DefaultGateway"].ValueAsString();
                            DhcpEnable = ipv4["DhcpEnable"].ValueAsBoolean();
                        }
                        _bMove = true;
                        return Reply(method, true, null, null);
                    }
                    if (method == "VSDiscover.getEncryptString")
                        return Reply(method, true, "encryptString", "<KeyRequest SerialNo=\"" + SerialNo + "\" MAC=\"" + MAC + "\"/>");
                    if (method == "VSDiscover.resetPassword")
                    {
                        bool bOK = ResetKey != "" && param["code"].ValueAsString() == ResetKey;
                        if (bOK)
                            Password = DEFAULT_PASSWORD;
                        return Reply(method, bOK, null, null);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        string Reply(string method, bool bResult, string strKey, JsonData value)
        {
            JsonData reply = new JsonData();
            reply["mac"] = MAC;
            reply["method"] = method;
            reply["result"] = bResult;
            if (strKey != null)
            {
                reply["params"] = new JsonData();
                reply["params"][strKey] = value;
            }
            return reply.ToJson();
        }

        JsonData DeviceInfo()
        {
            JsonData ipv4 = new JsonData();
            ipv4["DefaultGateway"] = Gateway;
            ipv4["DhcpEnable"] = DhcpEnable;
            ipv4["IPAddress"] = IP;
            ipv4["SubnetMask"] = SubnetMask;
            JsonData info = new JsonData();
            info["HttpPort"] = HttpPort;
            info["IPv4Address"] = ipv4;
            info["Port"] = DeviceDiscover.DISCOVER_PORT;
            info["SerialNo"] = SerialNo;
            info["DeviceClass"] = DeviceClass;
            info["DeviceType"] = DeviceType;
            info["MachineName"] = MachineName;
            info["Manufacturer"] = Manufacturer;
            info["Vendor"] = Vendor;
            info["Version"] = Version;
            info["AlarmInputChannels"] = AlarmInputChannels;
            info["AlarmOutputChannels"] = AlarmOutputChannels;
            info["VideoInputChannels"] = VideoInputChannels;
            info["VideoOutputChannels"] = VideoOutputChannels;
            info["RemoteVideoInputChannels"] = RemoteVideoInputChannels;
            return info;
        }

        /// <summary>
        /// The 32-byte header that VSDiscoverParser writes (size 32, "VSIP", PacketLen at 16 and
        /// MessageLen at 24, both the body length) and the body.
        /// </summary>
        static byte[] MakeFrame(string strJson)
        {
            byte[] body = Encoding.ASCII.GetBytes(strJson);
            byte[] frame = new byte[32 + body.Length];
            BitConverter.GetBytes(32).CopyTo(frame, 0);
            Encoding.ASCII.GetBytes("VSIP").CopyTo(frame, 4);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 16);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 24);
            body.CopyTo(frame, 32);
            return frame;
        }
    }
}
