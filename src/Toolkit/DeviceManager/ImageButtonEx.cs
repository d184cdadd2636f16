/*
 * Extends Button only with an image path and four viewbox rectangles for the normal, hover,
 * pressed and disabled states; this class merely stores them.
 */
using System.Windows;
using System.Windows.Controls;

namespace Toolkit.DeviceManager
{
	/// <summary>
    /// 为了扩展Button的点击事件，交给ImageButtonEx所在容器来处理
    /// </summary>
	public class  ImageButtonEx:Button
    {
        /// <summary>
        /// 背景路径,采用更换ViewBox来显示隐藏图像,ImgPath可以不填
        /// </summary>
        public string ImgPath { set; get; }

        public Rect ViewBoxNormal { set; get; }

        public Rect ViewBoxMouseOver { set; get; }

        public Rect ViewBoxPressed { set; get; }

        public Rect ViewBoxDisable { set; get; }
    }
}
