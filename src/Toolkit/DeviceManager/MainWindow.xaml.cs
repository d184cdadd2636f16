/*
 * Main WPF window of a device tool. It lists devices found by the DeviceManager singleton, lets
 * the user select them, and runs batch IP changes, batch firmware upgrades and a per-device model
 * query. Long operations share one BackgroundWorker. The worker receives a BgParam tagged with an
 * operation name and returns a BgResult. It records per-device status through
 * DeviceManager.SetOptResult and then calls ReportProgress, so the UI thread re-syncs the list. A
 * 100 ms DispatcherTimer polls DeviceManager and the worker to refresh counters, button states and
 * a status tip. Device-list events are marshalled onto the UI thread with Dispatcher.BeginInvoke.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using System.Globalization;
using LitJson;
using Toolkit.UpgradeTool;

namespace Toolkit.DeviceManager
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Drives _timer100ms_Tick. The 100 ms interval must match the amount subtracted from
        /// tipShowTime on each tick.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer100ms;

        /// <summary>
        /// Milliseconds the tip stays visible. _ShowTip sets it, and each tick takes 100 off it.
        /// The tip is hidden once it is zero or below, and a negative request is stored as
        /// Int32.MaxValue.
        /// </summary>
        private int tipShowTime = 0;

        /// <summary>
        /// Argument bundle for RunWorkerAsync. optName picks the DoWork branch, and the meaning of
        /// the args depends on it. batchModifyIP uses arg1 as a DevConfig. batchUpgrade uses arg1
        /// as the device list, arg2 as the firmware bytes and arg3 as the password.
        /// queryDeviceModel uses arg1 as the Device and arg2 as the password.
        /// </summary>
        private struct BgParam
        {
            public string optName;
            public object arg1;
            public object arg2;
            public object arg3;
            public object arg4;
            public object arg5;
        }
        /// <summary>
        /// Returned through e.Result. optName echoes the request so RunWorkerCompleted can branch,
        /// and strMsg is filled only by the queryDeviceModel branch.
        /// </summary>
        private struct BgResult
        {
            public string optName;
            public bool isSuccess;
            public string strMsg;
            public object arg1;
            public object arg2;
            public object arg3;
        }
        /// <summary>
        /// One worker serves all three operations. RunWorkerAsync throws if it is already busy, so
        /// callers rely on IsBusy checks: the timer disables the buttons and IsBgWorkerBusy guards
        /// the other paths.
        /// </summary>
        private BackgroundWorker _bgWorker = new BackgroundWorker();
        /// <summary>
        /// DoWork writes this on the worker thread. The UI thread reads it in the timer and in
        /// IsBgWorkerBusy to pick status texts. RunWorkerCompleted puts it back to the literal
        /// string "null".
        /// </summary>
        private string _bgWorkerOptName = "null";


        /// <summary>
        /// Caps how many devices are upgraded at the same time during batchUpgrade.
        /// </summary>
        private readonly int UpgradeWorkerMaxCount = 10;
        /// <summary>
        /// Pool filled once in the constructor. A worker counts as busy while its state is Running
        /// or its Tag holds a device MAC.
        /// </summary>
        private List<UpgradeWorker> _listUpgradeWorker = new List<UpgradeWorker>();

        public MainWindow()
        {
            InitializeComponent();
            // Must be true, otherwise the ReportProgress calls in DoWork throw
            // InvalidOperationException.
            _bgWorker.WorkerReportsProgress = true;
            _bgWorker.DoWork += new DoWorkEventHandler(_bgWorker_DoWork);
            _bgWorker.ProgressChanged += new ProgressChangedEventHandler(_bgWorker_ProgressChanged);
            _bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorker_RunWorkerCompleted);
            txtTip.Visibility = Visibility.Hidden;
            _timer100ms = new System.Windows.Threading.DispatcherTimer();
            _timer100ms.Interval = new TimeSpan(0,0,0,0,100);
            _timer100ms.Tick += new EventHandler(_timer100ms_Tick);
            _timer100ms.Start();
            // Both handlers forward through Dispatcher.BeginInvoke, so DeviceManager may raise
            // these events from any thread.
            DeviceManager.Instance.DeviceReadyUpdate += new DeviceManager.DeviceReadyUpdateEventHandler(DeviceReadyUpdateEventHandler);
            DeviceManager.Instance.DeviceUpdate += new DeviceManager.DeviceUpdateEventHandler(DeviceUpdateEventHandler);
            for(int index = 0; index < UpgradeWorkerMaxCount; index++)
            {
                UpgradeWorker upgradeWorker = new UpgradeWorker();
                _listUpgradeWorker.Add(upgradeWorker);
            }
        }
        /// <summary>
        /// Shorthand for the translator lookup, used where strings are built for message boxes.
        /// </summary>
        private string T(string str)
        {
            return LocalizationManager.Instance.GetTranslatorText(str);
        }

        /// <summary>
        /// Fills the language combo, chooses a starting language, loads it, then sets the window
        /// title and all translated texts.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            List<string> strList = LocalizationManager.Instance.GetLanguageList();
            string strLang = "";
            string strInitLangDefault = "English";
            // InstalledUICulture is the culture the OS was installed with, not the current user's
            // UI culture.
            string strInitLangRegist = System.Globalization.CultureInfo.InstalledUICulture.Name;
            if ("zh-CN" == strInitLangRegist)
            {
                strInitLangDefault = "简体中文";
            }
            else
            {
                strInitLangDefault = "English";
            }
            // strLang starts as the first entry and is replaced if the default name appears
            // anywhere in the list. With the list {English, 简体中文} and culture zh-CN, the result is
            // 简体中文. With fr-FR it is English. If English is not in the list, the first entry is
            // used.
            for (int index = 0; index < strList.Count; index++)
            {
                if (0 == index)
                {
                    strLang = strList[index];
                }
                if (strInitLangDefault == strList[index])
                {
                    strLang = strList[index];
                }
                cmbLanguage.Items.Add(strList[index]);
            }
            // With an empty language list, strLang stays empty, so no language is loaded and the
            // combo has no text.
            if (strLang != "")
            {
                cmbLanguage.Text = strLang;
                LocalizationManager.Instance.LoadLanguage(cmbLanguage.Text);
            }

            this.txtTitle.Text = AssemblyMgr.Title + " V" + AssemblyMgr.Version + " " + AssemblyMgr.CompileDate;
            this.Title = this.txtTitle.Text;
            UpdateUIText();
        }
        /// <summary>
        /// Reloads translations for the chosen language and relabels the static texts at once.
        /// </summary>
        private void cmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LocalizationManager.Instance.LoadLanguage(cmbLanguage.SelectedValue.ToString());
            UpdateUIText();
        }
        /// <summary>
        /// Writes every static label, button and tooltip in the current language.
        /// btnRefresh.Content is rewritten again by the timer on each tick to show Refresh or Stop.
        /// </summary>
        private void UpdateUIText()
        {
            lblTotalNum.Text = LocalizationManager.Instance.GetTranslatorText("Total number of online devices:");
            lblSelectedNum.Text = LocalizationManager.Instance.GetTranslatorText("The number of selected devices:");
            btnRefresh.Content = LocalizationManager.Instance.GetTranslatorText("Refresh");
            btnConfig.Content = LocalizationManager.Instance.GetTranslatorText("Setting");
            btnBatchModifyIP.Content = LocalizationManager.Instance.GetTranslatorText("Batch Modify IPs");
            btnBatchUpgrade.Content = LocalizationManager.Instance.GetTranslatorText("Batch Upgrade");
            this.btnHelpWin.ToolTip = LocalizationManager.Instance.GetTranslatorText("About");
            this.btnMinWin.ToolTip = LocalizationManager.Instance.GetTranslatorText("Minimize");
            this.btnCloseWin.ToolTip = LocalizationManager.Instance.GetTranslatorText("Close");

            // Starts at 1, so column 0 keeps its XAML header. The ten headers below are assigned
            // by position, so their order must follow the column order in gvDevice.
            int index = 1;
            gvDevice.Columns[index++].Header = LocalizationManager.Instance.GetTranslatorText("ID");
            gvDevice.Columns[index++].Header = LocalizationManager.Instance.GetTranslatorText("Device Type");
            gvDevice.Columns[index++].Header = LocalizationManager.Instance.GetTranslatorText("IP Address");
            gvDevice.Columns[index++].Header = LocalizationManager.Instance.GetTranslatorText("HTTP Port");
            gvDevice.Columns[index++].Header = LocalizationManager.Instance.GetTranslatorText("Subnet Mask");
            gvDevice.Columns[index++].Header = LocalizationManager.Instance.GetTranslatorText("Gateway");
            gvDevice.Columns[index++].Header = LocalizationManager.Instance.GetTranslatorText("MAC Address");
            gvDevice.Columns[index++].Header = LocalizationManager.Instance.GetTranslatorText("Device Serial No.");
            gvDevice.Columns[index++].Header = LocalizationManager.Instance.GetTranslatorText("Software Version");
            gvDevice.Columns[index++].Header = LocalizationManager.Instance.GetTranslatorText("Operation");
        }
        /// <summary>
        /// Returns true only if no worker is Running and no worker holds a Tag. DoWork clears a Tag
        /// only after reporting that device's final result, so a finished worker counts as busy
        /// until its outcome has been recorded.
        /// </summary>
        private bool UpgradeWorkerAllIdle()
        {
            bool bAllIdle = true;
            foreach(UpgradeWorker upgradeWorker in _listUpgradeWorker)
            {
                if((upgradeWorker.UpgradeResult.State == UpgradeResult.UpgradeState.Running) || (upgradeWorker.Tag != ""))
                {
                    bAllIdle = false;
                    break;
                }
            }

            return bAllIdle;
        }
        /// <summary>
        /// Returns the first worker that is free by the same test, or null when all ten are taken;
        /// the upgrade loop then waits for the next pass.
        /// </summary>
        private UpgradeWorker GetIdleUpgradeWorker()
        {
            foreach(UpgradeWorker upgradeWorker in _listUpgradeWorker)
            {
                if((upgradeWorker.UpgradeResult.State != UpgradeResult.UpgradeState.Running) && (upgradeWorker.Tag == ""))
                {
                    return upgradeWorker;
                }
            }

            return null;
        }
        /// <summary>
        /// Runs on a thread-pool thread and must not touch WPF controls. Results go out through
        /// DeviceManager.SetOptResult, and ReportProgress(0) makes the UI thread call
        /// SyncDeviceToUI.
        /// </summary>
        private void _bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BgParam arg = (BgParam)e.Argument;
            BgResult result = new BgResult();
            result.optName = arg.optName;

            _bgWorkerOptName = arg.optName;

            // Runs before every operation, queryDeviceModel included, with the keyword
            // "UnSelected"; "Selected" is used the same way below. The per-device calls pass a MAC
            // in this position.
            DeviceManager.Instance.SetOptResult("UnSelected", OptResultType.None, "");
            if (arg.optName == "batchModifyIP")
            {
                DeviceManager.Instance.SetOptResult("Selected", OptResultType.Progress, "Ready to modify IP");
                _bgWorker.ReportProgress(0);

                // The selected devices are read when the worker runs, not when the dialog was
                // confirmed.
                List<Device> listDev = DeviceManager.Instance.getSelectedDevices();
                // One DevConfig object is changed in place for each device, so values set in one
                // pass remain for the next. With bOnlyModifyHttpPort, bDhcpEnable is taken from
                // the previous device before the next device's DHCP check.
                DevConfig cfg = (DevConfig)arg.arg1;
                // The plain password is kept here because cfg.strPassword is replaced by its
                // encrypted form on each pass. Rebuilding it from this copy keeps the password
                // from being encrypted again and again.
                string strOriPassword = cfg.strPassword;
                foreach (Device dev in listDev)
                {
                    string strErrorMsg = "";
                    string strAuthID = "Login to " + dev.SerialNo;
                    cfg.strMac = dev.MAC;
                    // With DHCP on, the request repeats the device's current address, mask and
                    // gateway instead of the dialog's values.
                    if (cfg.bDhcpEnable)
                    {
                        cfg.strIP = dev.IP;
                        cfg.strIPMask = dev.SubnetMask;
                        cfg.strGateway = dev.Gateway;
                    }
                    // Port-only mode copies all addressing and the DHCP flag from the device, so
                    // the dialog's HTTP port is the only value taken from the dialog.
                    if (cfg.bOnlyModifyHttpPort)
                    {
                        cfg.strIP = dev.IP;
                        cfg.strIPMask = dev.SubnetMask;
                        cfg.strGateway = dev.Gateway;
                        cfg.bDhcpEnable = dev.DhcpEnable;
                    }
                    // NVR devices get an extra GetSuperencipherment step before
                    // EncryptAuthorization. Both kinds use the auth ID "Login to " plus the serial
                    // number.
                    if (dev.DeviceClass.ToLower() == "nvr")
                    {
                        cfg.strPassword = DeviceManager.GetSuperencipherment(strOriPassword);
                    }
                    else
                    {
                        cfg.strPassword = strOriPassword;
                    }

                    cfg.strPassword = DeviceManager.EncryptAuthorization(cfg.strUserName, cfg.strPassword, strAuthID);
                    // Unicast devices are reached at their current IP; for all others an empty
                    // string is passed.
                    string strIp = dev.IsUnicast ? dev.IP : "";
                    if (DeviceManager.Instance.SetConfig(cfg, out strErrorMsg, strIp))
                    {
                        DeviceManager.Instance.SetOptResult(cfg.strMac, OptResultType.OK, "Config Success");
                    }
                    else
                    {
                        DeviceManager.Instance.SetOptResult(cfg.strMac, OptResultType.NG, strErrorMsg);
                    }
                    // Reports after each device so its OK or NG status shows while the batch
                    // continues.
                    _bgWorker.ReportProgress(0);

                    if (cfg.bAutoIncIP)
                    {
                        try
                        {
                            System.Net.IPAddress addr = System.Net.IPAddress.Parse(cfg.strIP);
                            byte [] addrBytes = addr.GetAddressBytes();
                            UInt32 dw = ((UInt32)addrBytes[0] << 24) + ((UInt32)addrBytes[1] << 16) + ((UInt32)addrBytes[2] << 8) + (UInt32)addrBytes[3];
                            dw += 1;
                            addrBytes[0] = (byte)((dw >> 24) & 0xFF);
                            addrBytes[1] = (byte)((dw >> 16) & 0xFF);
                            addrBytes[2] = (byte)((dw >> 8) & 0xFF);
                            addrBytes[3] = (byte)((dw >> 0) & 0xFF);
                            cfg.strIP = String.Format("{0}.{1}.{2}.{3}", addrBytes[0], addrBytes[1], addrBytes[2], addrBytes[3]);
                        }
                        catch
                        {
                        }
                    }
                }

                // Always true here. Per-device failures appear only in each device's status.
                result.isSuccess = true;

            }
            else if (arg.optName == "batchUpgrade")
            {
                DeviceManager.Instance.SetOptResult("Selected", OptResultType.Progress, "Ready to upgrade");
                _bgWorker.ReportProgress(0);
                // Devices are removed from the front of this list as they are handed to workers,
                // so it is empty when the loop ends.
                List<Device> listDev = (List<Device>)arg.arg1;
                byte[] arrFirmWare = (byte[])arg.arg2;
                string strUsername = "admin";
                string strPassword = (string)arg.arg3;

                // Loops until every device is dispatched and all workers are idle. Each pass
                // starts at most one device and then sleeps 2 s, so filling all ten workers takes
                // about 20 s.
                while (listDev.Count > 0 || !UpgradeWorkerAllIdle())
                {
                    if (listDev.Count > 0)
                    {
                        UpgradeWorker upgradeWorker = GetIdleUpgradeWorker();
                        if (upgradeWorker != null)
                        {
                            Device dev = listDev[0];
                            listDev.RemoveAt(0);
                            // The Tag is set before starting, which marks the worker busy and ties
                            // later status reports to this device's MAC.
                            upgradeWorker.Tag = dev.MAC;

                            string strAuthID = "Login to " + dev.SerialNo;
                            // Non-NVR devices get a VSWebClient-encrypted password with the MD5
                            // flag set. NVR devices get the plain password with the flag cleared.
                            string strEncryptionPassword = VSWebClient.EncryptAuthorization(strUsername, strPassword, strAuthID, "");
                            bool bMd5Encrypt = true;
                            if (dev.DeviceClass.ToLower() == "nvr")
                            {
                                strEncryptionPassword = strPassword;
                                bMd5Encrypt = false;
                            }

                            // If the start fails at once, the device is marked NG at progress 100
                            // and the worker is freed at once.
                            if(!upgradeWorker.StartUpgrade(dev.IP, dev.HttpPort, strUsername, strEncryptionPassword, bMd5Encrypt, arrFirmWare))
                            {
                                DeviceManager.Instance.SetOptResult(upgradeWorker.Tag, OptResultType.NG, upgradeWorker.LastError.Message, 100);
                                upgradeWorker.Tag = "";
                            }
                        }
                    }

                    // Polling interval. After it, every worker holding a Tag reports progress or a
                    // final result for its device.
                    Thread.Sleep(2000);
                    foreach (UpgradeWorker upgradeWorker in _listUpgradeWorker)
                    {
                        if(upgradeWorker.Tag == "")
                        {

                        }
                        else if(upgradeWorker.UpgradeResult.State == UpgradeResult.UpgradeState.Running)
                        {
                            DeviceManager.Instance.SetOptResult(upgradeWorker.Tag, OptResultType.Progress, upgradeWorker.UpgradeResult.Description, upgradeWorker.UpgradeResult.Progress);
                        }
                        else if (upgradeWorker.UpgradeResult.State == UpgradeResult.UpgradeState.Success)
                        {
                            // Success is reported as OK at 100, and clearing the Tag returns the
                            // worker to the pool.
                            DeviceManager.Instance.SetOptResult(upgradeWorker.Tag, OptResultType.OK, upgradeWorker.UpgradeResult.Description, 100);
                            upgradeWorker.Tag = "";
                        }
                        else
                        {
                            // Any state other than Running or Success counts as a failure: NG at
                            // 100, and the worker is freed.
                            DeviceManager.Instance.SetOptResult(upgradeWorker.Tag, OptResultType.NG, upgradeWorker.UpgradeResult.Description, 100);
                            upgradeWorker.Tag = "";
                        }
                    }
                    _bgWorker.ReportProgress(0);
                }
                // As with batchModifyIP, success is fixed to true and failures stay per device.
                result.isSuccess = true;
            }
            else if (arg.optName == "queryDeviceModel")
            {
                // Runs a login, two queries and a logout in order on one VSWebClient, always as
                // admin, and builds one message for the completion handler.
                Device dev = (Device)arg.arg1;
                string strUsername = "admin";
                string strPassword = (string)arg.arg2;
                string strMsg = "";
                string strErrorMsg = "";
                bool bResult = true;

                VSWebClient webClient = new VSWebClient(dev.IP, dev.HttpPort, strUsername, strPassword);
                if(!webClient.Login(out strMsg))
                {
                    // The message is built from translated parts followed by the raw text the
                    // client returned.
                    strMsg = T("Login fail") + T(",") + strMsg;
                    bResult = false;
                }
                else
                {
                    JsonData data = null;
                    JsonData data3A = null;
                    // Both queries must succeed. The second is asked only after the first succeeds,
                    // so strMsg holds the error text of the call that failed.
                    if (!webClient.GetProductDefinition("Device", out data, out strMsg) || !webClient.GetBootParameter("PRODUCT_3A_NAME", out data3A, out strMsg))
                    {
                        strMsg = T("Query device model fail") + T(",") + strMsg;
                        bResult = false;
                    }
                    else
                    {
                        strMsg = T("Device model") + T("\n");
                        // Each line is added only if its data came back, so a successful result
                        // may hold just the heading.
                        if (data != null)
                        {
                            strMsg += "PD : " + data.ValueAsString();
                        }
                        if ((data3A != null) && (data3A["PRODUCT_3A_NAME"] != null))
                        {
                            strMsg += "\n";
                            strMsg += "3A : " + data3A["PRODUCT_3A_NAME"].ValueAsString();
                        }
                        bResult = true;
                    }
                    // Logout runs only after a successful login. Its error text goes into
                    // strErrorMsg and is not shown.
                    webClient.Logout(out strErrorMsg);
                }
                result.strMsg = strMsg;
                result.isSuccess = bResult;
            }

            // Boxed into e.Result for RunWorkerCompleted, which casts it back to BgResult.
            e.Result = result;
        }
        /// <summary>
        /// Runs on the UI thread. The percentage is ignored; all status was already stored in
        /// DeviceManager, so a re-sync is enough.
        /// </summary>
        private void _bgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            DeviceManager.Instance.SyncDeviceToUI();
        }
        private void _bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // If DoWork threw, e.Result cannot be read; the error is shown instead. Otherwise only
            // queryDeviceModel shows a message box at the end.
            if (e.Error != null)
            {
                _bgWorkerOptName = "null";
                MsgBox.Show(e.Error.Message, T("Information"), true, this);
                return;
            }
            // The batch operations need nothing here because their per-device results were already
            // pushed during the run.
            BgResult result = (BgResult)e.Result;

            if(result.optName == "batchModifyIP")
            {
            }
            else if (result.optName == "batchUpgrade")
            {
            }
            else if (result.optName == "queryDeviceModel")
            {
                string strMsg = result.strMsg;

                if (result.isSuccess)
                {
                    MsgBox.Show(strMsg, T("Information"), false, "/DeviceManager;component/Images/ok.png", this);
                }
                else
                {
                    MsgBox.Show(strMsg, T("Information"), true, this);
                }
            }
            // Clears the operation name so the timer and IsBgWorkerBusy stop naming it.
            _bgWorkerOptName = "null";
        }

        /// <summary>
        /// A negative ms keeps the tip up until it is replaced. For example, 3000 keeps it visible
        /// for 30 timer ticks.
        /// </summary>
        private void _ShowTip(string tip, int ms, Brush color)
        {
            if (ms < 0)
                ms = Int32.MaxValue;
            txtTip.Foreground = color;
            txtTip.Text = tip;
            tipShowTime = ms;
        }
        public delegate void ShowTipDelegate(string tip, int ms, Brush color);
        /// <summary>
        /// Queues _ShowTip on the UI thread with BeginInvoke, so it may be called from any thread.
        /// The tip changes later, not before this returns.
        /// </summary>
        private void ShowTip(string tip, int ms, Brush color)
        {
            this.Dispatcher.BeginInvoke(new ShowTipDelegate(_ShowTip), tip, ms, color);
        }
        /// <summary>
        /// The whole tick is wrapped so that an exception skips the rest of that tick without
        /// stopping the timer.
        /// </summary>
        private void _timer100ms_Tick(object sender, EventArgs e)
        {
            // timer task
            try
            {
                string strTip = "";
                if (tipShowTime > 0)
                {
                    txtTip.Visibility = Visibility.Visible;
                    // Takes off exactly one timer interval, which ties the countdown to the 100 ms
                    // tick.
                    tipShowTime -= 100;
                }
                else
                {
                    txtTip.Visibility = Visibility.Hidden;
                }

                txtDeviceNumInfo.Text = DeviceManager.Instance.DeviceTotal.ToString();
                int selectCount = DeviceManager.Instance.DeviceSelectedCount;
                this.txtSelectedNumInfo.Text = selectCount.ToString();

                // Batch actions need at least one selected device, no running search and an idle
                // worker.
                btnBatchModifyIP.IsEnabled = (selectCount > 0) && !DeviceManager.Instance.IsSearch && !_bgWorker.IsBusy;
                btnBatchUpgrade.IsEnabled = (selectCount > 0) && !DeviceManager.Instance.IsSearch && !_bgWorker.IsBusy;

                // The refresh button doubles as a Stop button while a search runs; its click
                // handler follows the same IsSearch test.
                if (DeviceManager.Instance.IsSearch)
                {
                    btnRefresh.Content = LocalizationManager.Instance.GetTranslatorText("Stop");
                    strTip = LocalizationManager.Instance.GetTranslatorText("Searching...");
                }
                else
                {
                    btnRefresh.Content = LocalizationManager.Instance.GetTranslatorText("Refresh");
                }

                // Assigned after the search tip, so a running operation's text replaces
                // "Searching...".
                if (_bgWorker.IsBusy)
                {
                    btnRefresh.IsEnabled = false;
                    string optInfo = _bgWorkerOptName;
                    if(_bgWorkerOptName == "batchModifyIP")
                    {
                        optInfo = "Batch modify IP...";
                    }
                    else if (_bgWorkerOptName == "batchUpgrade")
                    {
                        optInfo = "Batch upgrade...";
                    }
                    else if(_bgWorkerOptName == "queryDeviceModel")
                    {
                        optInfo = "Query device model...";
                    }
                    // An unknown operation name is passed to the translator as it stands.
                    strTip = LocalizationManager.Instance.GetTranslatorText(optInfo);
                }
                else
                {
                    btnRefresh.IsEnabled = true;
                }

                // Not synced during a search, so the check box does not flicker while devices keep
                // arriving.
                if (!DeviceManager.Instance.IsSearch)
                {
                    chkSelectAll.IsChecked = DeviceManager.Instance.IsAllSelected;
                }
                btnConfig.IsEnabled = !DeviceManager.Instance.IsSearch && !_bgWorker.IsBusy;
                chkSelectAll.IsEnabled = !DeviceManager.Instance.IsSearch && !_bgWorker.IsBusy;
                btnFilter.IsEnabled = !DeviceManager.Instance.IsSearch && !_bgWorker.IsBusy;
                // Called on every tick with -1, so the tip always shows the latest state and an
                // empty text leaves it blank.
                ShowTip(strTip, -1, Brushes.Blue);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows a wait message naming the running operation and returns true when the worker is
        /// busy; callers return at once in that case.
        /// </summary>
        private bool IsBgWorkerBusy()
        {
            if (_bgWorker.IsBusy)
            {
                string optInfo = _bgWorkerOptName;
                if (_bgWorkerOptName == "batchModifyIP")
                {
                    optInfo = "Batch modify IP, please wait a moment.";
                }
                else if (_bgWorkerOptName == "batchUpgrade")
                {
                    optInfo = "Batch Upgrade, please wait a moment.";
                }
                else if(_bgWorkerOptName == "queryDeviceModel")
                {
                    optInfo = "Query device model, please wait a moment.";
                }
                MsgBox.Show(LocalizationManager.Instance.GetTranslatorText(optInfo), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                return true;
            }
            return false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws if the left button is no longer pressed; that case is ignored.
                this.DragMove();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Builds the about text from assembly metadata and shows it with the main icon.
        /// </summary>
        private void btnHelpWin_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string strVersionStr = "";
            strVersionStr = AssemblyMgr.Title + "\n";
            strVersionStr += "Version : " + AssemblyMgr.Version + " " + AssemblyMgr.CompileDate + "\n";
            strVersionStr += AssemblyMgr.Copyright + "\n";
            MsgBox.Show(strVersionStr, LocalizationManager.Instance.GetTranslatorText("Version"), false, "/DeviceManager;component/Images/main.ico", this);
        }

        private void btnMinWin_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void btnCloseWin_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Stops a running search or starts a new one. A new search first clears the filter text
        /// box.
        /// </summary>
        private void btnRefresh_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (DeviceManager.Instance.IsSearch)
            {
                DeviceManager.Instance.stopSearch();
            }
            else
            {
                txtFilterText.Text = "";
                DeviceManager.Instance.startSearch();
            }

        }
        /// <summary>
        /// Modal, so the main window is blocked until the discovery settings window closes.
        /// </summary>
        private void btnConfig_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ConfigDeviceDiscoverWindow wnd = new ConfigDeviceDiscoverWindow();
            wnd.Owner = this;
            wnd.ShowDialog();
        }

        /// <summary>
        /// Collects shared settings in the ModifyIP dialog and hands them to DoWork. The MAC set
        /// here is replaced for each device, and the password stays plain until DoWork encrypts it
        /// per device. Its guard is the timer turning the button off, not IsBgWorkerBusy.
        /// </summary>
        private void btnBatchModifyIP_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Device devReset = new Device(0, "");
            Device devOut = null;
            string strPassword = "";
            bool bOnlyModifyHttpPort = false;
            bool bAutoIncIP = false;
            if (global::DeviceManager.Forms.ModifyIPWindow.Show(devReset, out devOut, out strPassword, out bOnlyModifyHttpPort, out bAutoIncIP, this) == false)
                return;
            DevConfig cfg = new DevConfig();
            cfg.strMac = devOut.MAC;
            cfg.strUserName = "admin";
            cfg.strPassword = strPassword;
            cfg.strIP = devOut.IP;
            cfg.strIPMask = devOut.SubnetMask;
            cfg.strGateway = devOut.Gateway;
            cfg.bDhcpEnable = devOut.DhcpEnable;
            cfg.httpPort = devOut.HttpPort;
            cfg.bOnlyModifyHttpPort = bOnlyModifyHttpPort;
            cfg.bAutoIncIP = bAutoIncIP;

            BgParam param = new BgParam();
            param.optName = "batchModifyIP";
            param.arg1 = cfg;
            _bgWorker.RunWorkerAsync(param);
        }

        /// <summary>
        /// Starts a batch upgrade for the selected devices after checking that no two share an IP.
        /// The pairwise test stops at the first match; for example, with IPs A, B, A it finds A at
        /// positions 0 and 2.
        /// </summary>
        private void btnBatchUpgrade_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            List<Device> listSelectedDevice = DeviceManager.Instance.getSelectedDevices();
            if((listSelectedDevice == null) || (!(listSelectedDevice.Count > 0)))
                return;

            bool bSameIP = false;
            for (int index = 0; index < listSelectedDevice.Count - 1; index++)
            {
                for(int index2 = index + 1; index2 < listSelectedDevice.Count; index2++)
                {
                    if(listSelectedDevice[index].IP == listSelectedDevice[index2].IP)
                    {
                        bSameIP = true;
                        break;
                    }
                }
                if (bSameIP)
                    break;
            }

            if (bSameIP)
            {
                MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("The selected items contain the same IP address."), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                return;
            }

            byte [] arrFirmWare;
            string strPassword;

            // Returns if the file dialog is cancelled or gives no firmware bytes.
            if (global::DeviceManager.Forms.SelectFileWindow.Show(out arrFirmWare, out strPassword, this) == false || arrFirmWare == null)
                return;

            BgParam param = new BgParam();
            param.optName = "batchUpgrade";
            param.arg1 = listSelectedDevice;
            param.arg2 = arrFirmWare;
            param.arg3 = strPassword;
            _bgWorker.RunWorkerAsync(param);
        }
        /// <summary>
        /// Applies the filter text, clears every selection and then re-syncs the list.
        /// </summary>
        private void btnFilter_Click(object sender, RoutedEventArgs e)
        {
            DeviceManager.Instance.TextFilter = txtFilterText.Text;

            DeviceManager.Instance.SelectDevice("All", false);
            DeviceManager.Instance.SyncDeviceToUI();
        }

        /// <summary>
        /// Handles the per-row buttons, told apart by Name. Each button's Content holds the key
        /// passed to getDevice.
        /// </summary>
        private void btnOption_Click(object sender, RoutedEventArgs e)
        {
            ImageButtonEx imgBtn = (ImageButtonEx)sender;
            if (imgBtn.Name == "btnModifyIP")
            {
                if (DeviceManager.Instance.IsSearch)
                {
                    MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Searching for device, please wait a moment."), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                    return;
                }
                if (IsBgWorkerBusy()) return;

                Device devSel = DeviceManager.Instance.getDevice(imgBtn.Content.ToString());
                Device devReset = null;
                // The current IP is captured before the dialog, because devReset holds the edited
                // values and this IP is the target address.
                string strOldIP = (devSel != null) ? devSel.IP : "";
                string strPassword = "";
                if (devSel == null)
                {
                    MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Device doesn't exist, Please search again."), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                }
                else
                {
                    bool bOnlyModifyHttpPort = false;
                    bool bAutoIncIP = false;
                    // On confirm, devReset holds the edited settings and strPassword the plain
                    // password.
                    if (global::DeviceManager.Forms.ModifyIPWindow.Show(devSel, out devReset, out strPassword, out bOnlyModifyHttpPort, out bAutoIncIP, this) == false)
                        return;

                    string strErrorMsg = "";
                    DevConfig cfg = new DevConfig();
                    cfg.strMac = devReset.MAC;
                    cfg.strUserName = "admin";
                    cfg.strPassword = strPassword;
                    cfg.strIP = devReset.IP;
                    cfg.strIPMask = devReset.SubnetMask;
                    cfg.strGateway = devReset.Gateway;
                    cfg.bDhcpEnable = devReset.DhcpEnable;
                    cfg.httpPort = devReset.HttpPort;
                    cfg.bOnlyModifyHttpPort = bOnlyModifyHttpPort;

                    string strAuthID = "Login to " + devReset.SerialNo;
                    // Same password handling as the batch path, but the config call here runs on
                    // the UI thread and blocks it until it returns.
                    if (devReset.DeviceClass.ToLower() == "nvr")
                    {
                        cfg.strPassword = DeviceManager.GetSuperencipherment(cfg.strPassword);
                    }

                    cfg.strPassword = DeviceManager.EncryptAuthorization(cfg.strUserName, cfg.strPassword, strAuthID);

                    // Unicast devices are addressed at their old IP; otherwise an empty string is
                    // passed, as in the batch path.
                    strOldIP = devReset.IsUnicast ? strOldIP : "";

                    if (DeviceManager.Instance.SetConfig(cfg, out strErrorMsg, strOldIP))
                    {
                        MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Config Success"), LocalizationManager.Instance.GetTranslatorText("Information"), false, "/DeviceManager;component/Images/ok.png", this);
                        // Starts a new search after success so the list shows the new addressing.
                        if (DeviceManager.Instance.IsSearch == false)
                        {
                            txtFilterText.Text = "";
                            DeviceManager.Instance.startSearch();
                        }
                    }
                    else
                    {
                        // The device's error text also goes through the translator, so known
                        // messages appear in the current language.
                        string strTip = LocalizationManager.Instance.GetTranslatorText("Config Fail") + ", " + LocalizationManager.Instance.GetTranslatorText(strErrorMsg);
                        MsgBox.Show(strTip, LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                    }
                }
            }
            else if (imgBtn.Name == "btnResetPassword")
            {
                // Same guards as Modify IP: no search running and the worker idle.
                if (DeviceManager.Instance.IsSearch)
                {
                    MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Searching for device, please wait a moment."), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                    return;
                }
                if (IsBgWorkerBusy()) return;

                Device devSel = DeviceManager.Instance.getDevice(imgBtn.Content.ToString());
                Device devReset = null;
                string strPassword = "";
                if (devSel == null)
                {
                    MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Device doesn't exist, Please search again."), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                }
                else if (global::DeviceManager.Forms.ResetPasswordWindow.Show(devSel, out devReset, out strPassword, this) == false)
                    return;

            }
            else if (imgBtn.Name == "btnConfig")
            {
                return;
            }
        }

        /// <summary>
        /// Tooltips are set when the pointer enters, so they use the current language and the
        /// device's latest status.
        /// </summary>
        private void btnModifyIP_MouseEnter(object sender, MouseEventArgs e)
        {
            ImageButtonEx imgBtn = (ImageButtonEx)sender;
            if (imgBtn.Name == "btnModifyIP")
            {
                imgBtn.ToolTip = LocalizationManager.Instance.GetTranslatorText("Modify IP");
            }
            else if (imgBtn.Name == "btnResetPassword")
            {
                imgBtn.ToolTip = LocalizationManager.Instance.GetTranslatorText("Reset Password");
            }
            else if (imgBtn.Name == "btnShowOKInfo")
            {
                Device devSel = DeviceManager.Instance.getDevice(imgBtn.Content.ToString());
                imgBtn.ToolTip = LocalizationManager.Instance.GetTranslatorText(devSel.OptMessage);
            }
            else if(imgBtn.Name == "btnShowErrorInfo")
            {
                Device devSel = DeviceManager.Instance.getDevice(imgBtn.Content.ToString());
                string strErrorPrefix = "";
                // Progress 0 is read as an IP-change failure and anything else as an upgrade
                // failure. Upgrade failures are always stored with progress 100, while IP-change
                // failures are stored with no progress argument.
                if (devSel.OptProgress == 0)
                {
                    strErrorPrefix = "Config Fail";
                }
                else
                {
                    strErrorPrefix = "Upgrade fail";
                }
                imgBtn.ToolTip = LocalizationManager.Instance.GetTranslatorText(strErrorPrefix) + ", " + LocalizationManager.Instance.GetTranslatorText(devSel.OptMessage);

            }
        }

        /// <summary>
        /// On a double click, acts on the list's selected item rather than on the clicked text
        /// block's own data.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TextBlock txtBlk = (TextBlock)sender;
            if (e.ClickCount == 2)
            {
                try
                {
                    if ((listBoxDevice == null) || (listBoxDevice.SelectedIndex < 0))
                    {
                        return;
                    }
                    Device devSel = (Device)listBoxDevice.SelectedItem;
                    if (txtBlk.Name == "lblIP")
                    {
                        if (devSel.HttpPort == 80)
                        {
                            System.Diagnostics.Process.Start("http://" + devSel.IP);
                        }
                        else
                        {
                            System.Diagnostics.Process.Start("http://" + devSel.IP + ":" + devSel.HttpPort.ToString());
                        }
                    }
                    else if (txtBlk.Name == "lblDeviceType")
                    {
                        // The model query is enabled only by the IsQueryModel startup argument.
                        if (AssemblyMgr.StartArguments.IsQueryModel == false)
                            return;

                        // Same guards as the row buttons before any dialog opens.
                        if (DeviceManager.Instance.IsSearch)
                        {
                            MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Searching for device, please wait a moment."), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                            return;
                        }

                        if (IsBgWorkerBusy()) return;

                        string strPassword;
                        if (global::DeviceManager.Forms.PasswordWindow.Show(LocalizationManager.Instance.GetTranslatorText("Query device model"), out strPassword, this) == false)
                            return;

                        BgParam param = new BgParam();
                        param.optName = "queryDeviceModel";
                        param.arg1 = devSel;
                        param.arg2 = strPassword;
                        _bgWorker.RunWorkerAsync(param);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Opens the selected device's web page, with the same URL rule as the IP label.
        /// </summary>
        private void listBoxDevice_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ListView listView = (ListView)sender;
                if ((listView == null) || (listView.SelectedIndex < 0))
                {
                    return;
                }
                Device devSel = (Device)listView.SelectedItem;
                if (devSel.HttpPort == 80)
                {
                    System.Diagnostics.Process.Start("http://" + devSel.IP);
                }
                else
                {
                    System.Diagnostics.Process.Start("http://" + devSel.IP + ":" + devSel.HttpPort.ToString());
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// When Click fires, WPF has already toggled IsChecked, so bOriSelected is the newly
        /// requested state. The box is put back and the real state comes from SelectDevice followed
        /// by SyncDeviceToUI. If the search or the worker blocks the change, the click simply has
        /// no effect. ToolTip holds the device key.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chkBox = (CheckBox)sender;
            if (!chkBox.IsChecked.HasValue)
                return;

            bool bOriSelected = chkBox.IsChecked.Value;

            chkBox.IsChecked = !bOriSelected;

            if (DeviceManager.Instance.IsSearch)
            {
                MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Searching for device, please wait a moment."), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                return;
            }

            if (IsBgWorkerBusy()) return;

            DeviceManager.Instance.SelectDevice(chkBox.ToolTip.ToString(), bOriSelected);
            DeviceManager.Instance.SyncDeviceToUI();
        }

        /// <summary>
        /// Same toggle-then-revert pattern, applied with the keyword "Filter". There is no busy
        /// check here; the timer disables this box during searches and operations.
        /// </summary>
        private void chkSelectAll_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chkBox = (CheckBox)sender;
            if (!chkBox.IsChecked.HasValue)
                return;

            bool bOriSelected = chkBox.IsChecked.Value;

            chkBox.IsChecked = !bOriSelected;

            DeviceManager.Instance.SelectDevice("Filter", bOriSelected);
            DeviceManager.Instance.SyncDeviceToUI();
        }

        /// <summary>
        /// Sorts by the clicked column and keeps only one sort description. Ascending is 0 and
        /// Descending is 1, so (d + 1) % 2 flips the direction: the first click sorts ascending and
        /// the next one descending. Columns without DisplayMemberBinding do not sort.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is GridViewColumnHeader)
            {
                if((DeviceManager.Instance.IsSearch || DeviceManager.Instance.DeviceTotal <= 0) || _bgWorker.IsBusy)
                    return;
                GridViewColumn column = (e.OriginalSource as GridViewColumnHeader).Column;
                if ((column != null) && (column.DisplayMemberBinding != null))
                {
                    string strBindingPath = ((column.DisplayMemberBinding as System.Windows.Data.Binding).Path).Path;
                    SortDescriptionCollection sdc = listBoxDevice.Items.SortDescriptions;

                    ListSortDirection lsd = ListSortDirection.Ascending;
                    if (sdc.Count > 0)
                    {
                        lsd = (ListSortDirection)(((int)sdc[0].Direction + 1) % 2);
                        sdc.Clear();
                    }
                    sdc.Add(new SortDescription(strBindingPath, lsd));
                }
            }
        }

        /// <summary>
        /// Walks two levels up the visual tree to the row's ContentPresenter, whose Content is the
        /// Device. Changing the row template's nesting breaks this cast.
        /// </summary>
        private void ProgressBar_MouseEnter(object sender, MouseEventArgs e)
        {
            ProgressBar progressBar = (ProgressBar)sender;
            DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(progressBar);
            DependencyObject pparent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            Device dev = (Device)((ContentPresenter)(pparent)).Content;
            progressBar.ToolTip = LocalizationManager.Instance.GetTranslatorText(dev.OptMessage);
        }

        /// <summary>
        /// Runs on the UI thread and replaces the whole list source with the new device list.
        /// </summary>
        private void _DeviceUpdate(List<IDevice> listDevice)
        {
            listBoxDevice.ItemsSource = listDevice;
        }
        public delegate void UpdateProcessDelegate(int value);
        /// <summary>
        /// Queues the list swap on the UI thread; it happens after this call returns.
        /// </summary>
        private void DeviceUpdate(List<IDevice> listDevice)
        {
            this.Dispatcher.BeginInvoke(new DeviceManager.DeviceUpdateEventHandler(_DeviceUpdate), listDevice);
        }

        /// <summary>
        /// Unbinds the list so it shows nothing until the next DeviceUpdate supplies a new list.
        /// </summary>
        private void _DeviceReadyUpdate()
        {
            listBoxDevice.ItemsSource = null;
        }
        private void DeviceReadyUpdate()
        {
            this.Dispatcher.BeginInvoke(new DeviceManager.DeviceReadyUpdateEventHandler(_DeviceReadyUpdate));
        }

        /// <summary>
        /// Subscribed in the constructor. It only forwards, and the Dispatcher hop happens in
        /// DeviceReadyUpdate.
        /// </summary>
        private void DeviceReadyUpdateEventHandler()
        {
            DeviceReadyUpdate();
        }
        /// <summary>
        /// Subscribed in the constructor. It forwards the new list to DeviceUpdate, which posts it
        /// to the UI thread.
        /// </summary>
        private void DeviceUpdateEventHandler(List<IDevice> listDevice)
        {
            DeviceUpdate(listDevice);
        }
    }
}
