/*
 * Modal WPF dialog that asks for an administrator password. The static Show builds the window,
 * sets its title and owner, blocks in ShowDialog, then returns the Password field and whether the
 * dialog ended with a true result. A 100 ms DispatcherTimer sets the OK button's enabled state
 * from the password box and counts lockCount down to zero. While lockCount is positive, the close
 * and OK handlers ignore clicks. Both handlers end the dialog by setting DialogResult, which
 * closes a window shown with ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using System.Windows.Threading;

using Toolkit.DeviceManager;

namespace DeviceManager.Forms
{
    /// <summary>
    /// PasswordWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PasswordWindow : Window
    {
        public static bool Show(string strTitleName, out string pwd, Window Owner)
        {
            PasswordWindow dlg = new PasswordWindow();
            dlg.txtTitle.Text = strTitleName;
            if (Owner != null) dlg.Owner = Owner;
            // pwd is filled even when the result is false or null, so callers must check the
            // return value. It stays "" unless the OK handler stored the box contents.
            bool? valDlgResult = dlg.ShowDialog();
            pwd = dlg.Password;
            return (valDlgResult == true);
        }

        #region 属性
        DispatcherTimer _timer100ms;
        public string Password = "";

        /// <summary>
        /// Ticks left during which the button handlers ignore clicks; each timer tick lowers it by
        /// one, stopping at zero.
        /// </summary>
        private int lockCount = 0;
        #endregion

        #region 构造析构函数

        public PasswordWindow()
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

            this.lblAdminPwd.Text = LocalizationManager.Instance.GetTranslatorText("Administrator password") + ": ";
            this.btnOK.Content = LocalizationManager.Instance.GetTranslatorText("Confirm");
            // Starts disabled; the first timer tick, about 100 ms later, enables it once the box
            // holds a non-whitespace character.
            this.btnOK.IsEnabled = false;

            this.txtPassword.Focus();
        }

        private void _timer100ms_Tick(object sender, EventArgs e)
        {
            this.btnOK.IsEnabled = !string.IsNullOrWhiteSpace(txtPassword.Password);
            if (lockCount > 0)
            {
                lockCount--;
            }
        }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left mouse button is not
                // down; the empty catch keeps that from escaping the handler.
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
            // Stored before the check, so a whitespace-only entry is what the caller receives,
            // together with a false result.
            this.Password = this.txtPassword.Password;
            if (string.IsNullOrWhiteSpace(this.txtPassword.Password))
            {
                MsgBox.Show(LocalizationManager.Instance.GetTranslatorText("Password is empty"), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
                this.DialogResult = false;
                return;
            }
            this.DialogResult = true;
        }
        #endregion
    }
}
