/*
 * Two-step dialog for resetting a device password with a key. On Export,
 * DeviceManager.GetEncryptString turns the device MAC, plus its IP when the device is unicast,
 * into a request string, which is written to a timestamped XML file in a folder the user picks. On
 * Import, the first line of a chosen file fills the key box; the user can also type the key. OK
 * passes the key to DeviceManager.ResetPassword and closes with a true result only when that call
 * succeeds. The window works on a clone of the given Device, and the static Show returns that
 * clone as devOut.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Threading;
using System.Runtime.InteropServices;

using Toolkit.DeviceManager;
using Toolkit.UpgradeTool;

namespace DeviceManager.Forms
{
    /// <summary>
    /// ResetPasswordWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ResetPasswordWindow : Window
    {
        /// <summary>
        /// Returns true only after OK completes a successful reset; the close and Cancel buttons
        /// give false. devOut is the window's clone, not the dev argument, and pwd is read from the
        /// Password field.
        /// </summary>
        public static bool Show(Device dev, out Device devOut, out string pwd, Window Owner)
        {
            ResetPasswordWindow dlg = new ResetPasswordWindow(dev);
            if (Owner != null) dlg.Owner = Owner;
            bool? valDlgResult = dlg.ShowDialog();
            devOut = dlg.DeviceInst;
            pwd = dlg.Password;
            return (valDlgResult == true);
        }

        #region 属性
        public Device DeviceInst = null;
        public string Password = "";
        #endregion

        #region 构造析构函数

        public ResetPasswordWindow(Device dev)
        {
            InitializeComponent();

            // Every handler reads MAC, IP, IsUnicast and SerialNo from this clone rather than from
            // dev.
            DeviceInst = dev.Clone();

            btnExport.Focus();
        }
        #endregion

        #region lstView热链接事件

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            btnCloseWin.ToolTip = LocalizationManager.Instance.GetTranslatorText("Close");
            this.txtTitle.Text = LocalizationManager.Instance.GetTranslatorText("Reset Password");
            this.btnOK.Content = LocalizationManager.Instance.GetTranslatorText("Confirm");
            this.btnCancel.Content = LocalizationManager.Instance.GetTranslatorText("Cancel");
            this.btnExport.Content = LocalizationManager.Instance.GetTranslatorText("Export");
            this.btnImport.Content = LocalizationManager.Instance.GetTranslatorText("Import");
            this.lblStep1.Text = LocalizationManager.Instance.GetTranslatorText("Step 1: Click Export to download the key request file(XML file). Send the XML file to our technical engineers.");
            this.lblStep2.Text = LocalizationManager.Instance.GetTranslatorText("Step 2: Input the key or import the key file received from the technical engineer to reset the password for the device.");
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
            this.DialogResult = false;
        }

        private void btnExport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.RootFolder = System.Environment.SpecialFolder.Desktop;
            dialog.ShowNewFolderButton = true;
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            string strFolder = dialog.SelectedPath;
            string strReason = "";
            // Devices that are not unicast pass an empty string instead of their IP; the OK
            // handler applies the same rule before ResetPassword.
            string ip = DeviceInst.IsUnicast ? DeviceInst.IP : "";
            string strContent = Toolkit.DeviceManager.DeviceManager.Instance.GetEncryptString(DeviceInst.MAC, out strReason, ip);
            // An empty result means failure. strReason is then passed through the translator and
            // shown after the translated "Export Fail".
            if (string.IsNullOrEmpty(strContent))
            {
                string str = LocalizationManager.Instance.GetTranslatorText("Export Fail") + "，" + LocalizationManager.Instance.GetTranslatorText(strReason);
                MsgBox.Show(str, LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                return;
            }
            // The name is the serial with each ':' turned into '_', a dash, the local time to the
            // minute as yyyyMMddHHmm, and ".xml". For serial "AB:CD" this gives "AB_CD-", twelve
            // digits, then ".xml". Two exports of one device in the same minute get the same name,
            // and StreamWriter(path) overwrites the earlier file.
            string strFile = DeviceInst.SerialNo.Replace(":", "_") + "-" + DateTime.Now.ToString("yyyyMMddHHmm") + ".xml";
            // Joined with '/', which Windows path handling accepts in the same way as '\'.
            strFile = strFolder + "/" + strFile;
            StreamWriter writer = null;
            try
            {
                // Any failure opening or writing the file goes to the catch below and is reported
                // as a save failure. The finally closes the writer whether or not the write
                // worked.
                writer = new StreamWriter(strFile);
                writer.WriteLine(strContent);
                writer.Flush();
                MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Export Success"), LocalizationManager.Instance.GetTranslatorText("Information"), false, "/DeviceManager;component/Images/ok.png", this);
            }
            catch (Exception)
            {
                string str = LocalizationManager.Instance.GetTranslatorText("Export Fail") + "，" + LocalizationManager.Instance.GetTranslatorText("Save File Fail");
                MsgBox.Show(str, LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        private void btnImport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFile = new System.Windows.Forms.OpenFileDialog();
            openFile.Filter = "所有文件|*.*";
            openFile.FilterIndex = 0;
            if (openFile.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(openFile.FileName);
                // Only the first line is read. An empty file (null) or a line longer than 128
                // characters leaves txtKey unchanged and shows no message.
                string strKey = reader.ReadLine();
                if (strKey !=null && strKey.Length <=128)
                {
                    txtKey.Text = strKey;
                }
            }
            catch (Exception)
            {
                // Reached when the chosen file cannot be opened or read.
                MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Import Fail"), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        private void btnOK_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only an empty box is rejected; whitespace-only text is passed to ResetPassword as
            // typed.
            if (string.IsNullOrEmpty(txtKey.Text))
            {
                MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Please enter the key"), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                return;
            }

            string strReason = "";
            string ip = DeviceInst.IsUnicast ? DeviceInst.IP : "";
            // On failure, strReason carries a translation key that explains the reason.
            if (!Toolkit.DeviceManager.DeviceManager.Instance.ResetPassword(DeviceInst.MAC, txtKey.Text, "", "Default", out strReason, ip))
            {
                string str = LocalizationManager.Instance.GetTranslatorText("Reset password fail") + "，" + LocalizationManager.Instance.GetTranslatorText(strReason);
                MsgBox.Show(str, LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                return;
            }
            // On success the message box is shown first, then setting DialogResult closes the
            // window with true.
            MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Reset password Success"), LocalizationManager.Instance.GetTranslatorText("Information"), false, "/DeviceManager;component/Images/ok.png", this);

            this.DialogResult = true;
        }

        private void btnCancel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }
        #endregion
    }
}
