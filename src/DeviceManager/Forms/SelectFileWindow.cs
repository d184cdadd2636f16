/*
 * Modal dialog for a batch firmware upgrade that collects a firmware image and an administrator
 * password. Opening a .bin file runs it through ImageMaker.Create with ImageType.All. The returned
 * bytes go into ImgBuffer; when Create returns null, the file display is cleared and a warning is
 * shown. A 100 ms DispatcherTimer enables OK only while the password is non-whitespace and an
 * image is loaded, and counts lockCount down. Right after a file is chosen, lockCount is set to 2,
 * so OK and close ignore clicks for about the next two ticks. Show returns the image, the password
 * and whether the dialog ended with true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Threading;

using Toolkit.DeviceManager;
using Toolkit.UpgradeTool;

namespace DeviceManager.Forms
{
    /// <summary>
    /// SelectFileWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SelectFileWindow : Window
    {
        public static bool Show(out byte[] img, out string pwd, Window Owner)
        {
            SelectFileWindow dlg = new SelectFileWindow();
            if (Owner != null) dlg.Owner = Owner;
            bool? valDlgResult = dlg.ShowDialog();
            // img and pwd are filled whatever the result, so img can hold a loaded image even when
            // the user closed the dialog.
            img = dlg.ImgBuffer;
            pwd = dlg.Password;
            return (valDlgResult == true);
        }

        #region 属性
        /// <summary>
        /// Null until a file passes ImageMaker.Create; a later failed open sets it back to null.
        /// </summary>
        public byte[] ImgBuffer = null;
        DispatcherTimer _timer100ms;
        public string Password = "";

        private int lockCount = 0;
        #endregion

        #region 构造析构函数

        public SelectFileWindow()
        {
            InitializeComponent();

            _timer100ms = new DispatcherTimer();
            _timer100ms.Interval = new TimeSpan(0, 0, 0, 0, 100);
            _timer100ms.Tick += new EventHandler(_timer100ms_Tick);
            _timer100ms.Start();
            // A running DispatcherTimer keeps the window alive, so it stops with the window.
            this.Closed += new EventHandler(delegate { _timer100ms.Stop(); });
        }
        #endregion

        #region lstView热链接事件

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            btnCloseWin.ToolTip = LocalizationManager.Instance.GetTranslatorText("Close");

            this.txtTitle.Text = LocalizationManager.Instance.GetTranslatorText("Batch Upgrade");
            this.lblFirmwareFile.Text = LocalizationManager.Instance.GetTranslatorText("Firmware:") + " ";
            this.lblAdminPwd.Text = LocalizationManager.Instance.GetTranslatorText("Administrator password") + ": ";
            this.btnOpen.Content = LocalizationManager.Instance.GetTranslatorText("Open");
            this.btnOK.Content = LocalizationManager.Instance.GetTranslatorText("Confirm");
            this.btnOK.IsEnabled = false;
        }

        private void _timer100ms_Tick(object sender, EventArgs e)
        {
            // Recomputed on every tick, so it overrides the value set in the Open handler. A valid
            // image with an empty password box leaves OK disabled from the next tick on.
            this.btnOK.IsEnabled = (!string.IsNullOrWhiteSpace(txtPassword.Password)) && (ImgBuffer != null);
            if (lockCount > 0)
            {
                lockCount--;
            }
        }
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
            if (lockCount > 0)
            {
                return;
            }
            this.DialogResult = false;
        }

        private void btnOK_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (lockCount > 0)
            {
                return;
            }
            // Stored before the check, so a whitespace-only entry reaches the caller with a false
            // result.
            this.Password = this.txtPassword.Password;
            if (string.IsNullOrWhiteSpace(this.txtPassword.Password))
            {
                MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Password is empty"), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                this.DialogResult = false;
                return;
            }
            this.DialogResult = true;
        }

        private void btnOpen_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            string strFirmware = LocalizationManager.Instance.GetTranslatorText("Firmware:");
            // Colons are stripped from the translated label, so "Firmware:" yields the filter
            // "Firmware|*.bin".
            strFirmware = strFirmware.Replace(":", "");
            dialog.Filter = strFirmware + "|*.bin";
            dialog.FilterIndex = 0;
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            string strFileName = dialog.FileName;
            // Create returns null for a missing file, a short read, an unrecognised header or an
            // image longer than its 33554432-byte limit.
            ImgBuffer = ImageMaker.Create(ImageType.All, strFileName);

            this.btnOK.IsEnabled = (ImgBuffer != null);
            if (ImgBuffer == null)
            {
                txtFirmwareFile.Text = "";
                btnOpen.ToolTip = null;
                MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Firmware format error."), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
            }
            else
            {
                txtFirmwareFile.Text = strFileName;
                btnOpen.ToolTip = strFileName;
            }
            lockCount = 2; //2 * 100ms = 200ms, 禁止限制操作
        }
        #endregion
    }
}
