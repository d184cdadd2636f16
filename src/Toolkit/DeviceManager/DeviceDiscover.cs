using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using LitJson;

namespace Toolkit.DeviceManager
{
	/// <summary>
	/// Speaks the discovery protocol over UDP: frames from VSDiscoverParser go out, replies are
	/// reassembled with VSDiscoverParser.Deal and read with LitJson.
	/// </summary>
	public class DeviceDiscover
	{
		public delegate void DeviceUpdateEventHandler(List<IDevice> listDevice);
		public event DeviceUpdateEventHandler DeviceUpdate = null;

		// 设备搜索协议端口和组播地址
		public const int DISCOVER_PORT = 37810;
		public static readonly IPAddress MULTICAST_ADDRESS = IPAddress.Parse("239.255.255.251");

		// 请求等待应答的最长时间(ms)
		const int REPLY_TIMEOUT = 3000;

		Socket _socket = null;
		Thread _thread = null;
		bool _bUnicast = false;

		public bool IsSearch { get; private set; }

		/// <summary>
		/// Multicast search through one adapter address; an adapter that cannot send leaves
		/// IsSearch false.
		/// </summary>
		public void StartProbe(IPAddress localAddress)
		{
			StopProbe();
			try
			{
				_socket = OpenSocket(localAddress);
				SendToGroup(_socket, VSDiscoverParser.makeMsgSearch(), localAddress);
				StartReceive(false);
			}
			catch (SocketException)
			{
				StopProbe();
			}
		}

		/// <summary>
		/// Range search: the request goes to nIPNum consecutive IPv4 addresses from strIPStart.
		/// </summary>
		public void StartProbe(string strIPStart, int nIPNum)
		{
			StopProbe();
			try
			{
				_socket = OpenSocket(IPAddress.Any);
				byte[] bufSend = VSDiscoverParser.makeMsgSearch();
				byte[] addrBytes = IPAddress.Parse(strIPStart).GetAddressBytes();
				UInt32 dw = ((UInt32)addrBytes[0] << 24) + ((UInt32)addrBytes[1] << 16) + ((UInt32)addrBytes[2] << 8) + (UInt32)addrBytes[3];
				for (int i = 0; i < nIPNum; i++, dw++)
				{
					IPAddress address = new IPAddress(new byte[] { (byte)(dw >> 24), (byte)(dw >> 16), (byte)(dw >> 8), (byte)dw });
					_socket.SendTo(bufSend, new IPEndPoint(address, DISCOVER_PORT));
				}
				StartReceive(true);
			}
			catch (SocketException)
			{
				StopProbe();
			}
		}

		public void StopProbe()
		{
			IsSearch = false;
			if (_thread != null)
			{
				_thread.Join();
				_thread = null;
			}
			if (_socket != null)
			{
				_socket.Close();
				_socket = null;
			}
		}

		public bool SetConfig(DevConfig config, out string msg, string szDstIP)
		{
			return Request(VSDiscoverParser.makeMsgConfig(config), config.strMac, "VSDiscover.setConfig", szDstIP, "Wrong password", out msg) != null;
		}

		/// <summary>
		/// Returns the device's key-request text, or null with msg set.
		/// </summary>
		public string GetEncryptString(string mac, out string msg, string szDstIP)
		{
			JsonData jd = Request(VSDiscoverParser.makeMsgGetEncryptString(mac), mac, "VSDiscover.getEncryptString", szDstIP, "Device refused", out msg);
			if (jd == null)
				return null;
			return ReadString(jd["params"], "encryptString");
		}

		public bool ResetPassword(string mac, string code, string newPassword, string passwordType, out string msg, string szDstIP)
		{
			return Request(VSDiscoverParser.makeMsgResetPassword(mac, code, newPassword, passwordType), mac, "VSDiscover.resetPassword", szDstIP, "Wrong key", out msg) != null;
		}

		static Socket OpenSocket(IPAddress localAddress)
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(localAddress, 0));
			return socket;
		}

		void StartReceive(bool bUnicast)
		{
			_bUnicast = bUnicast;
			_socket.ReceiveTimeout = 100;
			IsSearch = true;
			_thread = new Thread(new ThreadStart(ThreadReceive));
			_thread.IsBackground = true;
			_thread.Start();
		}

		void ThreadReceive()
		{
			VSDiscoverParser parser = new VSDiscoverParser();
			byte[] buf = new byte[8192];
			while (IsSearch)
			{
				foreach (string strMsg in Receive(_socket, parser, buf))
				{
					Device dev = ParseDevice(strMsg);
					if (dev != null && DeviceUpdate != null)
						DeviceUpdate(new List<IDevice> { dev });
				}
			}
		}

		/// <summary>
		/// A search reply: the MAC beside "method", the settings in params.deviceInfo; anything
		/// else gives null.
		/// </summary>
		Device ParseDevice(string strMsg)
		{
			JsonData jd = ParseJson(strMsg);
			if (jd == null || ReadString(jd, "method") != "deviceDiscovery.refresh" || jd["params"] == null)
				return null;
			JsonData info = jd["params"]["deviceInfo"];
			if (info == null || info["IPv4Address"] == null)
				return null;

			JsonData ipv4 = info["IPv4Address"];
			Device dev = new Device(0, ReadString(ipv4, "IPAddress"));
			dev.IsUnicast = _bUnicast;
			dev.MAC = ReadString(jd, "mac");
			dev.SubnetMask = ReadString(ipv4, "SubnetMask");
			dev.Gateway = ReadString(ipv4, "DefaultGateway");
			dev.DhcpEnable = ReadBool(ipv4, "DhcpEnable");
			dev.Port = ReadInt(info, "Port");
			dev.HttpPort = ReadInt(info, "HttpPort");
			dev.SerialNo = ReadString(info, "SerialNo");
			dev.DeviceClass = ReadString(info, "DeviceClass");
			dev.DeviceType = ReadString(info, "DeviceType");
			dev.MachineName = ReadString(info, "MachineName");
			dev.Manufacturer = ReadString(info, "Manufacturer");
			dev.Vendor = ReadString(info, "Vendor");
			dev.Version = ReadString(info, "Version");
			dev.AlarmInputChannels = ReadInt(info, "AlarmInputChannels");
			dev.AlarmOutputChannels = ReadInt(info, "AlarmOutputChannels");
			dev.VideoInputChannels = ReadInt(info, "VideoInputChannels");
			dev.VideoOutputChannels = ReadInt(info, "VideoOutputChannels");
			dev.RemoteVideoInputChannels = ReadInt(info, "RemoteVideoInputChannels");
			return dev;
		}

		/// <summary>
		/// Sends one request to szDstIP, or to the multicast group through every up IPv4 Ethernet
		/// or Wi-Fi adapter when szDstIP is empty, and waits for the reply with the same mac and
		/// method. A reply whose result is not true gives null with strRefused as msg.
		/// </summary>
		JsonData Request(byte[] bufSend, string mac, string method, string szDstIP, string strRefused, out string msg)
		{
			msg = "Timeout";
			using (Socket socket = OpenSocket(IPAddress.Any))
			{
				// A send that fails is left to the reply timeout.
				try
				{
					if (!string.IsNullOrEmpty(szDstIP))
						socket.SendTo(bufSend, new IPEndPoint(IPAddress.Parse(szDstIP), DISCOVER_PORT));
					else
						SendMulticast(socket, bufSend);
				}
				catch (SocketException)
				{
				}

				VSDiscoverParser parser = new VSDiscoverParser();
				byte[] buf = new byte[8192];
				int nStart = Environment.TickCount;
				int nLeft;
				while ((nLeft = REPLY_TIMEOUT - (Environment.TickCount - nStart)) > 0)
				{
					socket.ReceiveTimeout = nLeft;
					foreach (string strMsg in Receive(socket, parser, buf))
					{
						JsonData jd = ParseJson(strMsg);
						if (jd == null || ReadString(jd, "method") != method || ReadString(jd, "mac").ToLower() != mac.ToLower())
							continue;
						if (!ReadBool(jd, "result"))
						{
							msg = strRefused;
							return null;
						}
						msg = "";
						return jd;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// To the multicast group through every up IPv4 Ethernet or Wi-Fi adapter.
		/// </summary>
		static void SendMulticast(Socket socket, byte[] bufSend)
		{
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				if ((adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet && adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) || adapter.OperationalStatus != OperationalStatus.Up)
					continue;
				foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
				{
					if (ip.Address.AddressFamily != AddressFamily.InterNetwork)
						continue;
					try
					{
						SendToGroup(socket, bufSend, ip.Address);
					}
					catch (SocketException)
					{
					}
				}
			}
		}

		/// <summary>
		/// To the multicast group through the adapter with that address.
		/// </summary>
		static void SendToGroup(Socket socket, byte[] bufSend, IPAddress localAddress)
		{
			socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localAddress.GetAddressBytes());
			socket.SendTo(bufSend, new IPEndPoint(MULTICAST_ADDRESS, DISCOVER_PORT));
		}

		/// <summary>
		/// One datagram through the parser. A receive timeout, or a port-unreachable answer to
		/// an earlier request, gives no message.
		/// </summary>
		static List<string> Receive(Socket socket, VSDiscoverParser parser, byte[] buf)
		{
			try
			{
				int nLen = socket.Receive(buf);
				byte[] data = new byte[nLen];
				Array.Copy(buf, data, nLen);
				return parser.Deal(data);
			}
			catch (SocketException)
			{
				return new List<string>();
			}
		}

		static JsonData ParseJson(string strMsg)
		{
			try
			{
				return JsonMapper.ToObject(strMsg);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// A missing or mistyped field reads as "", 0 or false.
		/// </summary>
		static string ReadString(JsonData jd, string key)
		{
			if (jd == null || jd[key] == null || jd[key].GetJsonType() != JsonType.String)
				return "";
			return jd[key].ValueAsString();
		}
		static int ReadInt(JsonData jd, string key)
		{
			if (jd == null || jd[key] == null || jd[key].GetJsonType() != JsonType.Int)
				return 0;
			return jd[key].ValueAsInt();
		}
		static bool ReadBool(JsonData jd, string key)
		{
			return jd != null && jd[key] != null && jd[key].GetJsonType() == JsonType.Boolean && jd[key].ValueAsBoolean();
		}
	}
}
