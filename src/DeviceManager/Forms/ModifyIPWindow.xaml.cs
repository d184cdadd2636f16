/*
 * Edits one device's network settings in a modal dialog. The constructor works on a clone and
 * fills the fields from the device, and Window_Loaded translates the labels. Confirm validates the
 * input, writes it into the clone and the public fields, and closes the dialog. The static Show
 * then reads those fields back once ShowDialog returns.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Input;

using Toolkit.DeviceManager;

namespace DeviceManager.Forms
{
    /// <summary>
    /// ModifyIPWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ModifyIPWindow : Window
    {
        /// <summary>
        /// Shows the dialog modally and returns true only on Confirm; devOut is the dialog's own
        /// clone carrying the edited values, so the caller's Device is never modified here.
        /// </summary>
        public static bool Show(Device dev, out Device devOut, out string pwd, out bool bOnlyModifyHttpPort, out bool bAutoIncIP, Window owner)
        {
            ModifyIPWindow dlg = new ModifyIPWindow(dev);
            if (owner != null) dlg.Owner = owner;
            // ShowDialog blocks until a handler sets DialogResult, which also closes the window.
            bool? valDlgResult = dlg.ShowDialog();
            // The outputs are read on Cancel too. Only Confirm writes them, so after a cancel the
            // clone is unchanged, Password is empty and both flags are false.
            devOut = dlg.DeviceInst;
            pwd = dlg.Password;
            bOnlyModifyHttpPort = dlg.OnlyModifyHttpPort;
            bAutoIncIP = dlg.AutoIncIP;
            return (valDlgResult == true);
        }

        #region 属性
        public Device DeviceInst = null;
        public string Password = "";
        public bool OnlyModifyHttpPort = false;
        public bool AutoIncIP = false;
        #endregion

        #region 构造析构函数

        public ModifyIPWindow(Device dev)
        {
            InitializeComponent();

            DeviceInst = dev.Clone();

            chkDhcp.IsChecked = dev.DhcpEnable;
            txtIP.Text = dev.IP;
            txtSubnetMask.Text = dev.SubnetMask;
            txtGateway.Text = dev.Gateway;
            // An empty device (the batch) starts from the default HTTP port.
            txtHttpPort.Text = (dev.HttpPort > 0 ? dev.HttpPort : 80).ToString();
            // Auto increment applies to a batch only, which passes a device without MAC.
            chkAutoIncIP.Visibility = string.IsNullOrEmpty(dev.MAC) ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region lstView热链接事件

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            btnCloseWin.ToolTip = LocalizationManager.Instance.GetTranslatorText("Close");
            this.txtTitle.Text = LocalizationManager.Instance.GetTranslatorText("Modify IP");
            this.chkDhcp.Content = LocalizationManager.Instance.GetTranslatorText("DHCP");
            this.lblIP.Text = LocalizationManager.Instance.GetTranslatorText("IP Address");
            this.lblSubnetMask.Text = LocalizationManager.Instance.GetTranslatorText("Subnet Mask");
            this.lblGateway.Text = LocalizationManager.Instance.GetTranslatorText("Gateway");
            this.lblHttpPort.Text = LocalizationManager.Instance.GetTranslatorText("HTTP Port");
            this.chkOnlyModifyHttpPort.Content = LocalizationManager.Instance.GetTranslatorText("Only modify HTTP port");
            this.chkAutoIncIP.Content = LocalizationManager.Instance.GetTranslatorText("Auto increment IP");
            this.lblAdminPwd.Text = LocalizationManager.Instance.GetTranslatorText("Administrator password") + ": ";
            this.btnOK.Content = LocalizationManager.Instance.GetTranslatorText("Confirm");
            this.btnCancel.Content = LocalizationManager.Instance.GetTranslatorText("Cancel");

            // The password is the one field that Confirm requires in every mode.
            this.txtPassword.Focus();
        }

        /// <summary>
        /// Lets the window be dragged from any spot. DragMove throws InvalidOperationException when
        /// the left button is no longer down, so that error is ignored.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch
            {
            }
        }
        private void btnCloseWin_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Setting DialogResult closes the dialog, and Show then returns false.
            this.DialogResult = false;
        }

        /// <summary>
        /// The addresses are checked only when they are sent: not with DHCP on, nor when only the
        /// HTTP port changes.
        /// </summary>
        private void btnOK_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bool bDhcp = chkDhcp.IsChecked == true;
            bool bOnlyPort = chkOnlyModifyHttpPort.IsChecked == true;
            bool bCheckAddress = !bDhcp && !bOnlyPort;
            int nPort = 0;
            string strError = "";
            // The chain stops at the first failure, so only one message is shown. For example,
            // with DHCP off, an IP of "192.168.1" gives "Invalid IP Address" before the port is
            // looked at. With DHCP on, a port of "0" or "70000" gives "Invalid HTTP Port".
            if (bCheckAddress && !IsIPv4(txtIP.Text))
                strError = "Invalid IP Address";
            else if (bCheckAddress && !IsIPv4(txtSubnetMask.Text))
                strError = "Invalid Subnet Mask";
            else if (bCheckAddress && !IsIPv4(txtGateway.Text))
                strError = "Invalid Gateway";
            else if (!int.TryParse(txtHttpPort.Text, out nPort) || nPort <= 0 || nPort > 65535)
                strError = "Invalid HTTP Port";
            else if (string.IsNullOrWhiteSpace(txtPassword.Password))
                strError = "Password is empty";
            // The message text doubles as the translation key. Returning leaves the dialog open so
            // the user can correct the input.
            if (strError != "")
            {
                MsgBox.Show(LocalizationManager.Instance.GetTranslatorText(strError), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                return;
            }

            DeviceInst.DhcpEnable = bDhcp;
            // With DHCP on or only the port chosen, the address fields are still copied as typed,
            // unchecked.
            DeviceInst.IP = txtIP.Text.Trim();
            DeviceInst.SubnetMask = txtSubnetMask.Text.Trim();
            DeviceInst.Gateway = txtGateway.Text.Trim();
            // nPort holds the parsed port here, because when there is no error every test in the
            // chain ran, the TryParse included.
            DeviceInst.HttpPort = nPort;
            this.Password = txtPassword.Password;
            this.OnlyModifyHttpPort = bOnlyPort;
            this.AutoIncIP = chkAutoIncIP.IsChecked == true;
            this.DialogResult = true;
        }

        private void btnCancel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Four dotted numbers 0-255.
        /// </summary>
        private static bool IsIPv4(string strText)
        {
            IPAddress addr;
            return IPAddress.TryParse(strText.Trim(), out addr) && strText.Trim().Split('.').Length == 4;
        }
        #endregion
    }
}
