/*
 * Modal message dialog used across the toolkit. Each static Show overload builds a new window,
 * keeps it in _msgBox and calls the instance ShowDialog overload. That overload sets the owner,
 * translated button texts, title, message, icon and alignment, then shows the window modally. The
 * static calls return true only when the dialog ends with DialogResult true, which the OK button
 * sets; the close button gives false, and so does any other way of closing.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Toolkit.DeviceManager
{
	/// <summary>
	/// MsgBox.xaml 的交互逻辑
	/// </summary>
	public partial class MsgBox : Window
	{
		private static MsgBox _msgBox;
		/// <summary>
		/// 显示消息提示框(自定义Title)
		/// </summary>
		/// <param name="text">消息内容</param>
		/// <param name="title">消息的标题</param>
		/// <param name="bWarnImage">显示感叹号图片</param>
		/// <param name="owner">消息框的父窗口</param>
		public static bool Show(String text, string title, bool bWarnImage, Window owner)
		{
			_msgBox = new MsgBox();
			return _msgBox.ShowDialog(text, title, bWarnImage, false,null, owner) == true;
		}
		public static bool Show(String text, string title, bool bWarnImage, bool bAlignmentCenter, Window owner)
		{
			_msgBox = new MsgBox();
			return _msgBox.ShowDialog(text, title, bWarnImage, bAlignmentCenter,null, owner) == true;
		}
		/// <summary>
		/// 显示消息提示框
		/// </summary>
		/// <param name="text">消息内容</param>
		/// <param name="owner">消息框的父窗口</param>
		public static bool Show(String text, Window owner)
		{
			// The title is a fixed string used as is, not passed through the translator, and the
			// warning icon is shown.
			_msgBox = new MsgBox();
			return _msgBox.ShowDialog(text, "信息", true, false, null, owner) == true;
		}
		public static bool Show(string text, string title, bool bAlignmentCenter, string imgPath, Window owner)
		{
			_msgBox = new MsgBox();
			// The icon is made visible here, and imgPath, when given, replaces its picture.
			return _msgBox.ShowDialog(text, title, true, bAlignmentCenter, imgPath, owner) == true;
		}

		public MsgBox()
		{
			InitializeComponent();
		}

		/////////////////////////////////////////////////////////////////////////////
		public bool? ShowDialog(string text, string title, bool bWarnImage, bool bAlignmentCenter, string imgPath, Window owner)
		{
			if (owner != null)
				this.Owner = owner;
			this.btnCloseWin.ToolTip = LocalizationManager.Instance.GetTranslatorText("Close");
			this.btnOK.Content = LocalizationManager.Instance.GetTranslatorText("Confirm");
			this.btnCancel.Content = LocalizationManager.Instance.GetTranslatorText("Cancel");

			this.txtTitle.Text = title;
			this.txtMsg.Text = text;
			// Hidden, unlike Collapsed, still keeps the icon's space in the layout, so the text
			// does not shift.
			if (bWarnImage)
				this.imgWarn.Visibility = Visibility.Visible;
			else
				this.imgWarn.Visibility = Visibility.Hidden;

			if (bAlignmentCenter)
				this.txtMsg.TextAlignment = TextAlignment.Center;
			else
				this.txtMsg.TextAlignment = TextAlignment.Left;

			if (!string.IsNullOrEmpty(imgPath))
				this.imgWarn.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));

			return this.ShowDialog();
		}
		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove throws when the left button is no longer pressed; swallowing the exception
			// makes a quick click harmless.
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
		private void btnOK_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.DialogResult = true;
		}
	}
}
