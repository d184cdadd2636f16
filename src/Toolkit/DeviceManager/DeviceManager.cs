/*
 * Keeps the process-wide list of discovered network devices and runs searches on one background
 * thread that sleeps until startSearch signals it. Each search clears the list, then probes each
 * IPv4 address of every active Ethernet or Wi-Fi adapter, an IP range from the
 * ConfigDeviceDiscover settings, or both. DeviceDiscover reports finds through a callback that
 * appends unseen devices with sequential IDs. Listeners are told in two steps: DeviceReadyUpdate
 * fires before the list changes, then DeviceUpdate delivers a snapshot, narrowed by TextFilter
 * when one is set. Selection and operation status change in place under a lock on the list, while
 * configuration calls pass straight to DeviceDiscover.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;


namespace Toolkit.DeviceManager
{
	// Wait Thread (Search Device)
	// Find New Device: Callback
	// Device Properties
	// Modify Configuration
	public class DeviceManager
	{
		public delegate void DeviceReadyUpdateEventHandler();
		public event DeviceReadyUpdateEventHandler DeviceReadyUpdate = null;
		public delegate void DeviceUpdateEventHandler(List<IDevice> listDevice);
		public event DeviceUpdateEventHandler DeviceUpdate = null;
		private static DeviceManager _mgr = null;
		public static DeviceManager Instance
		{
			get
			{
				if (_mgr == null)
					_mgr = new DeviceManager();
				return _mgr;
			}
		}

		//////////////////////////////////////////////////////////////////////////////////
		public string TextFilter { get; set; } = "";

		// start thread
		System.Threading.Thread _thread;//for search device;

		/// <summary>
		/// Auto-reset, so each Set releases one wait in ThreadProc, and the thread then blocks
		/// again until the next startSearch.
		/// </summary>
		AutoResetEvent _startEvent = null;

		/// <summary>
		/// Set by stopSearch, cleared by startSearch and polled every 100 ms by the wait loops in
		/// ThreadProc.
		/// </summary>
		bool _abortFlag = false;

		List<IDevice> _deviceList;
		/// <summary>
		/// Milliseconds since the last probe start or the last batch of new devices. The callback
		/// resets it, so the wait loops keep going while devices still answer.
		/// </summary>
		int _idleTime = 0;

		DeviceDiscover _deviceDiscover;
		private DeviceManager() 
		{
			_deviceList = new List<IDevice>();

			_deviceDiscover = new DeviceDiscover();

			// thread start for device discover
			_startEvent = new AutoResetEvent(false);//default is false

			_abortFlag = false;

			_thread = new Thread(new ThreadStart(ThreadProc));
			_thread.IsBackground = true;//如果没有这一句 即使主程序被关闭 但是这个线程仍然会继续运行 直到调用了startEvent.Set方法

			_thread.Start();
		}
		public int DeviceTotal
		{
			get
			{
				return _deviceList.Count;
			}
		}
		public int DeviceSelectedCount
		{
			get
			{
				int nRe = 0;
				if (_deviceList == null || _deviceList.Count <= 0)
					return nRe;

				lock (_deviceList)
				{
					foreach (IDevice dev in _deviceList)
					{
						if (dev.Selected)
							nRe++;
					}
				}
				return nRe;
			}
		}
		public bool IsSearch { get; private set; }
		/// <summary>
		/// True only when every device that passes the current filter is selected. Devices hidden
		/// by TextFilter are ignored, and an empty list gives false.
		/// </summary>
		public bool IsAllSelected
		{
			get
			{
				if (_deviceList == null || _deviceList.Count <= 0)
					return false;

				bool bRe = true;
				lock (_deviceList)
				{
					foreach (IDevice dev in _deviceList)
					{
						if (!dev.Selected && Filter(dev))
						{
							bRe = false;
							break;
						}
					}
				}
				return bRe;
			}
		}
		
		/// <summary>
		/// Compares MACs without regard to case and returns a clone, so changes to the result do
		/// not reach the stored device. A blank or unknown MAC gives null.
		/// </summary>
		public Device getDevice(string mac)
		{
			Device devRe = null;
			if (string.IsNullOrWhiteSpace(mac))
				return devRe;

			lock (_deviceList)
			{
				foreach (IDevice dev in _deviceList)
				{
					if (dev.MAC.ToLower() == mac.ToLower())
					{
						devRe = ((Device)dev).Clone();
						break;
					}
				}
			}
			return devRe;
		}
		public List<Device> getSelectedDevices()
		{
			List<Device> listDevice = new List<Device>();
			lock (_deviceList)
			{
				foreach (IDevice dev in _deviceList)
				{
					if (dev.Selected)
					{
						listDevice.Add(((Device)dev).Clone());
					}
				}
			}
			return listDevice;
		}
		/// <summary>
		/// Does nothing while a search runs, so a second call cannot queue another pass. Clearing
		/// TextFilter makes the first updates show every device.
		/// </summary>
		public void startSearch()
		{
			if (IsSearch)
				return;

			// Clear message
			TextFilter = "";
			// thread start: search device
			_abortFlag = false;
			_startEvent.Set();//没启动启动它
		}
		/// <summary>
		/// Only raises the flag. Each remaining probe in the pass ends at its next 100 ms check,
		/// and ThreadProc then goes back to waiting.
		/// </summary>
		public void stopSearch()
		{
			_abortFlag = true;
		}

		public bool SetConfig(DevConfig config, out string msg,string szDstIP)
		{
			return _deviceDiscover.SetConfig(config, out msg,szDstIP);
		}
		public string GetEncryptString(string mac, out string msg, string szDstIP)
		{
			return _deviceDiscover.GetEncryptString(mac, out msg, szDstIP);
		}
		public bool ResetPassword(string mac, string code, string newPassword, string passwordType, out string msg,string szDstIP)
		{
			return _deviceDiscover.ResetPassword(mac, code, newPassword, passwordType, out msg,szDstIP);
		}
		/// <summary>
		/// "All" changes every device, "Filter" changes only those passing TextFilter, and any
		/// other key is matched as a MAC, ignoring case. Returns false only for a blank key, not
		/// when no device matched.
		/// </summary>
		public bool SelectDevice(string mac, bool bSelect)
		{
			if (string.IsNullOrWhiteSpace(mac))
				return false;

			lock (_deviceList)
			{
				if (mac == "All")
				{
					foreach (IDevice dev in _deviceList)
					{
						dev.Selected = bSelect;
					}
				}
				else if (mac == "Filter")
				{
					foreach (IDevice dev in _deviceList)
					{
						if (Filter(dev))
							dev.Selected = bSelect;
					}
				}
				else
				{
					foreach (IDevice dev in _deviceList)
					{
						if (dev.MAC.ToLower() == mac.ToLower())
						{
							dev.Selected = bSelect;
							break;
						}
					}
				}
			}

			return true;
		}
		/// <summary>
		/// Uses the same key scheme as SelectDevice, with "Selected" and "UnSelected" picking
		/// devices by their selection flag. Result, progress and message are always written
		/// together.
		/// </summary>
		public bool SetOptResult(string mac, OptResultType rst, string msg, int progress = 0)
		{
			if (string.IsNullOrWhiteSpace(mac))
				return false;

			lock (_deviceList)
			{
				if (mac == "All")
				{
					foreach (IDevice dev in _deviceList)
					{
						dev.OptResult = rst;
						dev.OptProgress = progress;
						dev.OptMessage = msg;
					}
				}
				else if (mac == "Selected")
				{
					foreach (IDevice dev in _deviceList)
					{
						if (dev.Selected)
						{
							dev.OptResult = rst;
							dev.OptProgress = progress;
							dev.OptMessage = msg;
						}
					}
				}
				else if (mac == "UnSelected")
				{
					foreach (IDevice dev in _deviceList)
					{
						if (!dev.Selected)
						{
							dev.OptResult = rst;
							dev.OptProgress = progress;
							dev.OptMessage = msg;
						}
					}
				}
				else
				{
					foreach (IDevice dev in _deviceList)
					{
						if (dev.MAC.ToLower() == mac.ToLower())
						{
							dev.OptResult = rst;
							dev.OptProgress = progress;
							dev.OptMessage = msg;
							break;
						}
					}
				}
			}

			return true;
		}
		/// <summary>
		/// Forces a full refresh: listeners get the ready notice and then the current filtered
		/// snapshot even when nothing changed.
		/// </summary>
		public void SyncDeviceToUI()
		{
			if (DeviceReadyUpdate != null)
				DeviceReadyUpdate();

			DoDeviceUpdate();
			return;
		}

		private static String CalcMD5(String str)
		{
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] inputBytes = Encoding.Default.GetBytes(str);
			byte[] hash = md5.ComputeHash(inputBytes);
			return BitConverter.ToString(hash).Replace("-", "").ToUpper();
		}
		/// <summary>
		/// Hashes "username:realm:password"; for example admin, realm R and password p hash
		/// "admin:R:p". An empty user name or password returns an empty string.
		/// </summary>
		public static String EncryptAuthorization(String username, String password, string realm)
		{
			string strOut = "";
			if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
				return strOut;

			strOut = CalcMD5(username + ":" + realm + ":" + password);
			return strOut;
		}
		/// <summary>
		/// Reduces an MD5 hash to 8 characters from a 62-symbol alphabet; character i comes from
		/// bytes 2i and 2i+1.
		/// </summary>
		public static String GetSuperencipherment(string strText)
		{
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] inputBytes = Encoding.Default.GetBytes(strText);
			byte[] hash = md5.ComputeHash(inputBytes);
			int nHashCode = 0;
			char[] szHashCode = new char[8];
			for (int i = 0; i < 8; ++i)
			{
				// Two bytes sum to at most 510, so the remainder lies in 0..61. For example 200 +
				// 100 = 300, and 300 % 62 = 52, which the last branch turns into 52 + 61 = 113,
				// 'q'.
				nHashCode = (hash[2 * i] + hash[2 * i + 1]) % 62;
				// 0–9 map to '0'–'9', 10–35 to 'A'–'Z' (10 + 55 = 65, 'A') and 36–61 to 'a'–'z'
				// (36 + 61 = 97, 'a').
				if (nHashCode >= 0 && nHashCode <= 9)
				{
					szHashCode[i] = (char)(nHashCode + 48);
				}
				else if (nHashCode >= 10 && nHashCode <= 35)
				{
					szHashCode[i] = (char)(nHashCode + 55);
				}
				else
				{
					szHashCode[i] = (char)(nHashCode + 61);
				}
			}
			return new string(szHashCode);
		}
		/// <summary>
		/// A device counts as known only when both IP and MAC match exactly, so the same MAC
		/// answering from another IP is added again.
		/// </summary>
		bool IsContains(IDevice device)
		{
			if (_deviceList == null)
				return false;

			foreach (IDevice dev in _deviceList)
			{
				if (dev.IP == device.IP && dev.MAC == device.MAC)
					return true;
			}
			return false;
		}
		/// <summary>
		/// Case-sensitive substring test on IP, type, serial number and version. A blank filter
		/// lets every device through.
		/// </summary>
		bool Filter(IDevice dev)
		{
			if (string.IsNullOrWhiteSpace(TextFilter))
				return true;

			if (dev.IP.Contains(TextFilter) || dev.DeviceType.Contains(TextFilter) || dev.SerialNo.Contains(TextFilter) || dev.Version.Contains(TextFilter))
				return true;

			return false;
		}
		void DoDeviceUpdate()
		{
			if (string.IsNullOrWhiteSpace(TextFilter))
			{
				// A copy, so the search thread does not change the list the window shows.
				List<IDevice> listAll;
				lock (_deviceList)
				{
					listAll = new List<IDevice>(_deviceList);
				}
				if (DeviceUpdate != null)
					DeviceUpdate(listAll);
			}
			else
			{
				List<IDevice> listFilter = new List<IDevice>();
				lock (_deviceList)
				{
					foreach (IDevice dev in _deviceList)
					{
						if (Filter(dev))
							listFilter.Add(dev);
					}
				}
				if (DeviceUpdate != null)
					DeviceUpdate(listFilter);
			}
		}
		/// <summary>
		/// Runs for each batch DeviceDiscover reports. New devices get IDs that continue from the
		/// list size: with 3 stored and 2 new, they get 4 and 5.
		/// </summary>
		void deviceUpdateEventHandler(List<IDevice> listDevice)
		{
			if (listDevice == null) 
				return;
			
			_idleTime = 0;
			// UI和List下标统一：避免ID变大，避免在中间插入设备
			List<IDevice> listAdd = new List<IDevice>();
			
			int nID = _deviceList.Count + 1;
			foreach (IDevice dev in listDevice)
			{
				if (!IsContains(dev))
				{
					dev.ID = nID + listAdd.Count;
					listAdd.Add(dev);
				}
			}
			
			if (listAdd.Count > 0)
			{
				// Listeners are warned before the list grows, and nothing is raised when the batch
				// held no new device.
				if (DeviceReadyUpdate != null)
					DeviceReadyUpdate();
				
				lock (_deviceList)
				{
					foreach (IDevice dev in listAdd)
					{
						_deviceList.Add(dev);
					}
				}
				DoDeviceUpdate();
			}
		}

		/// <summary>
		/// Runs one search pass per signal. IsSearch stays true from wake-up until the loop returns
		/// to WaitOne, including a pass skipped because the settings could not be read.
		/// </summary>
		void ThreadProc()
		{
			while (true)
			{
				IsSearch = false;
				// wait event
				_startEvent.WaitOne();
				IsSearch = true;

				ConfigDeviceDiscover.Param conf;
				if (!ConfigDeviceDiscover.Instance.GetConfig(out conf))
					continue;

				// The list is emptied and an empty snapshot is published before probing, so
				// results of the previous search disappear from view.
				if (DeviceReadyUpdate != null)
					DeviceReadyUpdate();
				lock (_deviceList)
				{
					_deviceList.Clear();
				}
				DoDeviceUpdate();

				// The callback is attached only around each probe, so DeviceDiscover reports here
				// only while a probe is active.
				DeviceDiscover.DeviceUpdateEventHandler fun = new DeviceDiscover.DeviceUpdateEventHandler(deviceUpdateEventHandler);
				if (conf.bMulticast)
				{
					NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
					foreach (NetworkInterface adapter in adapters)
					{
						if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet || adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
						{
							if (adapter.OperationalStatus == OperationalStatus.Up)
							{
								IPInterfaceProperties ipInterfaceProperties = adapter.GetIPProperties();

								UnicastIPAddressInformationCollection adIpCollection = ipInterfaceProperties.UnicastAddresses;
								foreach (UnicastIPAddressInformation ip in adIpCollection)
								{
									if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
									{
										_deviceDiscover.DeviceUpdate += fun;
										_deviceDiscover.StartProbe(ip.Address);
										_idleTime = 0;
										// The wait ends when DeviceDiscover stops searching, after
										// 3000 ms without new devices, or on stopSearch.
										while (_deviceDiscover.IsSearch && _idleTime < 3000 && !_abortFlag)
										{
											System.Threading.Thread.Sleep(100); _idleTime += 100;
										}
										_deviceDiscover.StopProbe();
										_deviceDiscover.DeviceUpdate -= fun;
									}
								}
							}
						}
					}
				}
				if (conf.bUnicast)
				{
					_deviceDiscover.DeviceUpdate += fun;
					_deviceDiscover.StartProbe(conf.strIPStart, conf.nIPNum);
					_idleTime = 0;
					// The address range gets a longer 10000 ms idle window, counted the same way.
					while (_deviceDiscover.IsSearch && _idleTime < 10000 && !_abortFlag)
					{
						System.Threading.Thread.Sleep(100); _idleTime += 100;
					}
					_deviceDiscover.StopProbe();
					_deviceDiscover.DeviceUpdate -= fun;
				}
			}
		}
	}
}
