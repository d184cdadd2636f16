/*
 * Draws a button-like control entirely through its Background, cutting one frame out of a
 * horizontal image strip with an ImageBrush viewbox. Two strips are held, and ImageSel picks which
 * one supplies the frames. The handlers pick a frame by state: 0 normal, 1 hovered or just
 * released, 2 pressed and 3 disabled. Each change builds a fresh brush from the selected strip.
 * When IsClip is true the frame is a pixel rectangle from ClipOffset and ClipSourceSize, otherwise
 * it is a fifth of the image width. Setting ImageSel, ImageSource or ImageSource1 always redraws
 * frame 0, while the handlers skip redrawing when the selected strip is null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Toolkit.DeviceManager
{
    //分离式的按钮   有些是先有背景图再有按钮的    这个可以解决此问题
    public partial class ImageButton : UserControl
    {
        /// <summary>
        /// Strip shown while ImageSel is zero or negative.
        /// </summary>
        private ImageSource _ImageSource = null;
        /// <summary>
        /// Strip shown while ImageSel is positive; it is cut into frames the same way as the first.
        /// </summary>
        private ImageSource _ImageSource1 = null;

        /// <summary>
        /// Any value above zero picks _ImageSource1, so 1 and 7 behave alike, and -1 behaves like
        /// 0.
        /// </summary>
        private int _ImageSel = 0;

        /// <summary>
        /// 图片裁剪坐标
        /// </summary>
        public Point ClipOffset { get; set; }
        /// <summary>
        /// 裁剪图片大小
        /// </summary>
        public Size ClipSourceSize { get; set; }

        /// <summary>
        /// 根据索引转换裁剪矩形大小
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private Rect GetViewbox(double index)
        {
            // Frames sit side by side in one row, so only X moves with the index; e.g. ClipOffset
            // (10,20), ClipSourceSize 40x30 and index 2 give Rect(90,20,40,30) in pixels.
            return new Rect(ClipOffset.X + index * ClipSourceSize.Width, ClipOffset.Y, ClipSourceSize.Width,
                ClipSourceSize.Height);
        }
        /// <summary>
        /// 是否裁剪图片
        /// </summary>
        public bool IsClip { get { return ClipSourceSize.Width > 0.5 && ClipSourceSize.Height > 0.5; } }

        /// <summary>
        /// 图像选择
        /// </summary>
        public int ImageSel
        {
            get
            {
                return _ImageSel;
            }
            set
            {
                // The new value is stored first so that the strip test just below reads it.
                _ImageSel = value;
                ImageBrush b;

                if (_ImageSel > 0)
                    b = new ImageBrush(_ImageSource1);
                else
                    b = new ImageBrush(_ImageSource);

                // Fill stretches the single cut-out frame over the whole control, whatever its
                // aspect ratio.
                b.Stretch = Stretch.Fill;
                // Absolute units make the viewbox pixel coordinates for GetViewbox; relative units
                // make it fractions of the image, where a width of 1/5.0 is one frame of a
                // five-frame strip.
                b.ViewboxUnits = IsClip ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
                // Frame 0 is drawn here whatever the enabled or hover state; state frames come
                // only from the event handlers below.
                if (IsClip)
                    b.Viewbox = GetViewbox(0);
                else
                    b.Viewbox = new Rect(0, 0, 1 / 5.0, 1);

                this.Background = b;
            }
        }

        /// <summary>
        /// 设置图片资源      5个
        /// </summary>
        public ImageSource ImageSource
        {
            get
            {
                return _ImageSource;
            }
            set
            {
                _ImageSource = value;
                ImageBrush b;

                // The brush uses whichever strip ImageSel selects, so assigning this strip while
                // ImageSel is positive leaves _ImageSource1 on screen.
                if (_ImageSel > 0)
                    b = new ImageBrush(_ImageSource1);
                else
                    b = new ImageBrush(_ImageSource);

                b.Stretch = Stretch.Fill;
                b.ViewboxUnits = IsClip ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
                if (IsClip)
                    b.Viewbox = GetViewbox(0);
                else
                    b.Viewbox = new Rect(0, 0, 1 / 5.0, 1);

                this.Background = b;
            }
        }

        /// <summary>
        /// 设置图片资源      1个
        /// </summary>
        public ImageSource ImageSource1
        {
            get
            {
                return _ImageSource1;
            }
            set
            {
                _ImageSource1 = value;

                ImageBrush b;

                // With ImageSel at zero or below, assigning this strip changes nothing visible
                // until ImageSel turns positive.
                if (_ImageSel > 0)
                    b = new ImageBrush(_ImageSource1);
                else
                    b = new ImageBrush(_ImageSource);

                b.Stretch = Stretch.Fill;
                b.ViewboxUnits = IsClip ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
                if (IsClip)
                    b.Viewbox = GetViewbox(0);
                else
                    b.Viewbox = new Rect(0, 0, 1 / 5.0, 1);

                this.Background = b;
            }
        }
        
        public ImageButton()
        {
            // Loads the XAML part; the Background brushes are built later by the setters and
            // handlers.
            InitializeComponent();

            InitializeComponentStyle();
        }
        /// <summary>
        /// 根据风格初始化图片
        /// </summary>
        private void InitializeComponentStyle()
        {
        }

        /// <summary>
        /// Unlike the setters, this picks the frame from IsEnabled, and it does nothing when the
        /// selected strip is null, leaving any earlier Background in place.
        /// </summary>
        private void ImageButton_Load(object sender, EventArgs e)
        {
            var sel = _ImageSel > 0 ? _ImageSource1 : _ImageSource;
            if (sel != null)
            {
                ImageBrush b = new ImageBrush(sel);
                b.Stretch = Stretch.Fill;
                b.ViewboxUnits = IsClip ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
                // A button disabled in markup shows the disabled frame 3 from the start.
                if (IsClip)
                    b.Viewbox = GetViewbox(this.IsEnabled ? 0 : 3);
                else
                    b.Viewbox = new Rect(this.IsEnabled ? 0 : 3 / 5.0, 0, 1 / 5.0, 1);

                this.Background = b;
            }
        }

        /// <summary>
        /// Switches between frame 0 and frame 3 on each enabled change, replacing whatever hover or
        /// press frame was shown.
        /// </summary>
        private void UserControl_IsEnabledChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var sel = _ImageSel > 0 ? _ImageSource1 : _ImageSource;
            if (sel == null)
                return;

            ImageBrush b = new ImageBrush(sel);
            b.Stretch = Stretch.Fill;
            b.ViewboxUnits = IsClip ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
            if (this.IsEnabled)
            {
                if (IsClip)
                    b.Viewbox = GetViewbox(0);
                else
                    b.Viewbox = new Rect(0, 0, 1 / 5.0, 1);
            }
            else
            {
                // In relative units frame 3 starts at 3/5.0 = 0.6 of the image width.
                if (IsClip)
                    b.Viewbox = GetViewbox(3);
                else
                    b.Viewbox = new Rect(3 / 5.0, 0, 1 / 5.0, 1);
            }

            this.Background = b;

        }

        /// <summary>
        /// Hover shows frame 1, but only while enabled, so a disabled button keeps its frame 3.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            var sel = _ImageSel > 0 ? _ImageSource1 : _ImageSource;

            if (sel != null && this.IsEnabled)
            {
                ImageBrush b = new ImageBrush(sel);
                b.Stretch = Stretch.Fill;
                b.ViewboxUnits = IsClip ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
                if (IsClip)
                    b.Viewbox = GetViewbox(1);
                else
                    b.Viewbox = new Rect(1 / 5.0, 0, 1 / 5.0, 1);
                this.Background = b;
            }

            e.Handled = true;

        }

        /// <summary>
        /// Going back to frame 0 on leave also ends a press frame when the pointer is dragged off
        /// while the button is held.
        /// </summary>
        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            var sel = _ImageSel > 0 ? _ImageSource1 : _ImageSource;

            if (sel != null && this.IsEnabled)
            {
                ImageBrush b = new ImageBrush(sel);
                b.Stretch = Stretch.Fill;
                b.ViewboxUnits = IsClip ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
                if (IsClip)
                    b.Viewbox = GetViewbox(0);
                else
                    b.Viewbox = new Rect(0, 0, 1 / 5.0, 1);
                this.Background = b;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Pressed state is frame 2, starting at 2/5.0 = 0.4 of the width in relative units.
        /// </summary>
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var sel = _ImageSel > 0 ? _ImageSource1 : _ImageSource;

            if (sel != null && this.IsEnabled)
            {
                ImageBrush b = new ImageBrush(sel);
                b.Stretch = Stretch.Fill;
                b.ViewboxUnits = IsClip ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
                if (IsClip)
                    b.Viewbox = GetViewbox(2);
                else
                    b.Viewbox = new Rect(2 / 5.0, 0, 1 / 5.0, 1);
                this.Background = b;
            }

            e.Handled = true;

        }

        /// <summary>
        /// Release goes to hover frame 1, not frame 0, because the pointer is still over the
        /// control when the button comes up.
        /// </summary>
        private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var sel = _ImageSel > 0 ? _ImageSource1 : _ImageSource;
            if (sel == null)
                return;

            // Unlike the other mouse handlers, this one returns early on a null strip and never
            // sets e.Handled.
            if (this.IsEnabled)
            {
                ImageBrush b = new ImageBrush(sel);
                b.Stretch = Stretch.Fill;
                b.ViewboxUnits = IsClip ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
                if (IsClip)
                    b.Viewbox = GetViewbox(1);
                else
                    b.Viewbox = new Rect(1 / 5.0, 0, 1 / 5.0, 1);
                this.Background = b;
            }
        }

        /// <summary>
        /// Double clicks are marked handled and leave the frame as the down and up handlers set it.
        /// </summary>
        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

    }
}
