/*
 * Dialog that edits the device search settings. On load it labels its controls through
 * LocalizationManager and fills them from the shared ConfigDeviceDiscover settings. On confirm it
 * reads the controls back, checks the IP count and passes the settings to
 * ConfigDeviceDiscover.Instance.SetConfig. The dialog closes with DialogResult true only when that
 * save succeeds; otherwise a message box shows the translated error and the dialog stays open. The
 * close and cancel buttons end it with false and save nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Interop;

namespace Toolkit.DeviceManager
{
	/// <summary>
	/// ConfigDeviceDiscoverWindow.xaml 的交互逻辑
	/// </summary>
	public partial class ConfigDeviceDiscoverWindow : Window
	{
		public ConfigDeviceDiscoverWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			btnCloseWin.ToolTip = LocalizationManager.Instance.GetTranslatorText("Close");

			txtTitle.Text = LocalizationManager.Instance.GetTranslatorText("Search configuration");
			btnOK.Content = LocalizationManager.Instance.GetTranslatorText("Confirm");//不能使用translate的content：只要语言改变，这里会被覆盖
			btnCancel.Content = LocalizationManager.Instance.GetTranslatorText("Cancel");
			chkMulticast.Content = LocalizationManager.Instance.GetTranslatorText("Multicast");
			chkUnicast.Content = LocalizationManager.Instance.GetTranslatorText("IP domain");
			lblStartIP.Text = LocalizationManager.Instance.GetTranslatorText("Start IP");
			lblIPNum.Text = LocalizationManager.Instance.GetTranslatorText("Number of IP");

			// Runs after the labels are set. If GetConfig fails, the controls keep the values
			// declared in XAML.
			UpdateParam();
		}
		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove throws when the left button is no longer pressed, so the exception is
			// swallowed and a quick click does nothing.
			try
			{
				DragMove();//减少程序代码量，只能用于拖动窗口。激活窗口    
			}
			catch { }
		}
		private void btnCloseWin_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.DialogResult = false;
		}
		private void btnOK_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			string strErr = "";
			// The error text is a lookup key and is translated before display. On failure
			// DialogResult is not set, so the dialog stays open for correction.
			if (!ConfigParam(out strErr))
			{
				MsgBox.Show(LocalizationManager.Instance.GetTranslatorText(strErr), LocalizationManager.Instance.GetTranslatorText("Information"), true, this);
				return;
			}
			this.DialogResult = true;
		}
		private void btnCancel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			this.DialogResult = false;
		}

		/// <summary>
		/// Returns true even when no stored settings could be read.
		/// </summary>
		bool UpdateParam()
		{
			ConfigDeviceDiscover.Param param;
			if (ConfigDeviceDiscover.Instance.GetConfig(out param))
			{
				this.chkMulticast.IsChecked = param.bMulticast;
				this.chkUnicast.IsChecked = param.bUnicast;

				this.txtIPAddr.Text = param.strIPStart;
				this.txtIPNum.Text = param.nIPNum.ToString();
			}

			return true;
		}
		bool ConfigParam(out string msg)
		{
			msg = "";
			ConfigDeviceDiscover.Param param;
			param = new ConfigDeviceDiscover.Param();

			// IsChecked is nullable, so comparing with true turns both unchecked and indeterminate
			// into false.
			param.bMulticast = this.chkMulticast.IsChecked == true;
			param.bUnicast = this.chkUnicast.IsChecked == true;
			param.strIPStart = this.txtIPAddr.Text;
			// The count must parse as a whole number: "10" passes, while "10a" or an empty box
			// fails before anything is saved.
			if (!int.TryParse(this.txtIPNum.Text, out param.nIPNum))
			{
				msg = "Invalid Number of IP";
				return false;
			}

			// SetConfig fills msg itself, so its own rejection text reaches the message box.
			if (!ConfigDeviceDiscover.Instance.SetConfig(param, out msg))
				return false;

			return true;
		}
	}
}
