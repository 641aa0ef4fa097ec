/*
 * Runs a modal photo editor in which a user draws a crop guide, crops, rotates, mirrors, stretches
 * contrast, changes brightness and finally rescales an image. Every operation reads DisplayedImage
 * and assigns a new bitmap back to it, while OriginalImage keeps an untouched copy for the restore
 * button and for the orientation check on save. Mouse handlers place five overlay rectangles that
 * move and resize together, and btn_Cut_Click turns their canvas position into a pixel crop. The
 * guide-line ratios live in the MyData singleton, so the range slider and setHuHb share them with
 * the rest of the program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Bitmap = System.Drawing.Bitmap;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using AForge.Imaging.Filters;
using OrthodonticPhotoGallery.Method;
using System.Windows.Media.Effects;
using Xceed.Wpf.Toolkit;

namespace OrthodonticPhotoGallery.Dialog
{
    /// <summary>
    /// dlg_Editor.xaml 的互動邏輯
    /// </summary>
    public partial class dlg_Editor : Window
    {
        /// <summary>
        /// Kept apart from DisplayedImage so btn_Original_Click can restore it and btn_Save_Click
        /// can judge the image's orientation from it.
        /// </summary>
        private WriteableBitmap OriginalImage;

        /// <summary>
        /// Running total of brightness already applied to DisplayedImage, used so each slider move
        /// applies only the difference.
        /// </summary>
        private int prev_brightness;
        /// <summary>
        /// 顯示的圖像
        /// </summary>
        [Category("dlg_Editor"), Description("顯示的圖像")]
        public WriteableBitmap DisplayedImage
        {
            // A dependency property, so XAML bindings refresh whenever an operation assigns a new
            // bitmap.
            get { return (WriteableBitmap)GetValue(DisplayedImageProperty); }
            set { SetValue(DisplayedImageProperty, value); }
        }

        public static readonly DependencyProperty DisplayedImageProperty =
            DependencyProperty.Register("DisplayedImage", typeof(WriteableBitmap), typeof(dlg_Editor), new PropertyMetadata(null));

        /// <summary>
        /// 圖像比率(寬度/高度)
        /// </summary>
        public double Ratio { get; set; }

        /// <summary>
        /// 原檔名(用於復原圖檔)
        /// </summary>
        private string orgFileName = String.Empty;

        /// <summary>
        /// CrossHair X 
        /// </summary>
        private Rectangle rect = new Rectangle();

        /// <summary>
        /// CrossHair X 縱軸
        /// </summary>
        private Rectangle rect_vc = new Rectangle();

        /// <summary>
        /// CrossHair X 橫軸
        /// </summary>
        private Rectangle rect_hc = new Rectangle();

        /// <summary>
        /// CrossHair X Up
        /// </summary>        
        private Rectangle rect_hu = new Rectangle();


        /// <summary>
        /// /// CrossHair X Bottom
        /// </summary>
        private Rectangle rect_hb = new Rectangle();


        public dlg_Editor()
        {
            InitializeComponent();
            Ratio = 1.0;
        }

        /// <summary>
        /// 寬度與高度數值
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public dlg_Editor(double width, double height)
        {
            InitializeComponent();
            // The image box is 500 wide and its height keeps the given aspect; for example 4 by 3
            // gives Ratio 1.333 and a height of 375.
            Ratio = width / height;
            img_source.Width = 500;
            img_source.Height = 500 / Ratio;
        }


        /// <summary>
        /// 圖像路徑與寬度、高度值，用於載入路徑中的圖像
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public dlg_Editor(string filename, double width, double height)
        {
            InitializeComponent();

            Ratio = width / height;
            img_source.Width = 500;
            img_source.Height = 500 / Ratio;

            orgFileName = filename;

            // Both bitmaps are built from the same decoded image, so Original starts out equal to
            // what is shown.
            BitmapImage bitmap = new BitmapImage(new Uri(filename));
            DisplayedImage = new WriteableBitmap(bitmap);
            OriginalImage = new WriteableBitmap(bitmap);
        }

        /// <summary>
        /// 圖像路徑，用於載入路徑中的圖像。比率依照圖像原始比例
        /// </summary>
        /// <param name="filename"></param>
        public dlg_Editor(string filename)
        {
            InitializeComponent();

            BitmapImage bitmap;
            // When the path does not exist, a packaged placeholder image is loaded in its place.
            if (File.Exists(filename))
                bitmap = new BitmapImage(new Uri(filename));
            else
                bitmap = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
            Ratio = bitmap.Width / bitmap.Height;

            // The longer side is fitted to 500; for example a 1000 by 750 image gives a width of
            // 500 and a height of 750 * (500 / 1000) = 375.
            if (bitmap.Width > bitmap.Height)
            {
                img_source.Width = 500;
                img_source.Height = (bitmap.Height) * ((500) / (bitmap.Width));
            }
            else
            {
                img_source.Width = (bitmap.Width) * ((500) / (bitmap.Height));
                img_source.Height = 500;
            }

            DisplayedImage = new WriteableBitmap(bitmap);
            OriginalImage = new WriteableBitmap(bitmap);

        }

        /// <summary>
        /// 圖像與寬度、高度。用於轉移圖像
        /// </summary>
        /// <param name="bmp"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public dlg_Editor(WriteableBitmap bmp, double width, double height)
        {
            InitializeComponent();

            Ratio = width / height;
            img_source.Width = 500;
            img_source.Height = 500 / Ratio;

            DisplayedImage = new WriteableBitmap(bmp);
            OriginalImage = new WriteableBitmap(bmp);
        }

        private void dlg_Editor_OnInitialized(object sender, EventArgs e)
        {
            loadLanguage();
        }

        /// <summary>
        /// 載入語言。語言資源文件OPG-en-US (對應語言資源代號)
        /// </summary>
        private void loadLanguage()
        {
            // Loads the OPG-<culture>.xaml dictionary for the current culture and falls back to
            // en-US if that load throws.
            var ci = MyData.GetInstance().CurrentCultureInfo;
            ResourceDictionary langRd = null;
            try
            {
                langRd =
                    Application.LoadComponent(new Uri("/OrthodonticPhotoGallery;component/Lang/OPG-" + ci.Name + ".xaml", UriKind.Relative)) as ResourceDictionary;
            }
            catch (Exception)
            {
                langRd =
                    Application.LoadComponent(new Uri("/OrthodonticPhotoGallery;component/Lang/OPG-en-US.xaml", UriKind.Relative)) as ResourceDictionary;
            }

            if (langRd != null)
            {
                // Clearing first means only one language dictionary is ever merged into this
                // window.
                if (this.Resources.MergedDictionaries.Count > 0)
                {
                    this.Resources.MergedDictionaries.Clear();
                }

                this.Resources.MergedDictionaries.Add(langRd);
            }
        }

        private void btn_Reload_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = FindResource("textSupImg").ToString() + " |*.jpg;*.png;*.bmp|All files (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            // Only FileName is read, so a single image replaces both the displayed and the
            // original bitmap.
            if (openFileDialog.ShowDialog() == true)
            {
                BitmapImage bitmap = new BitmapImage(new Uri(openFileDialog.FileName));
                DisplayedImage = new WriteableBitmap(bitmap);
                OriginalImage = new WriteableBitmap(bitmap);
                // The new image has no brightness applied yet, so the delta baseline starts over.
                prev_brightness = 0;
            }
        }


        private Point dragAnchor;

        private void canvas_Editor_OnPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Moving the mouse changes nothing unless the left button is held, which makes this a
            // drag that starts from dragAnchor.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                Point p = e.GetPosition(canvas_Editor);

                // Taking the minimum corner and the absolute size lets the drag go in any
                // direction; for an anchor at (100,80) and a mouse at (40,120), left is 40, top is
                // 80, and the size is 60 by 40.
                var left = Math.Min(p.X, dragAnchor.X);
                Canvas.SetLeft(rect, left);
                Canvas.SetLeft(rect_vc, left);
                Canvas.SetLeft(rect_hc, left);
                Canvas.SetLeft(rect_hu, left);
                Canvas.SetLeft(rect_hb, left);
                var top = Math.Min(p.Y, dragAnchor.Y);
                Canvas.SetTop(rect, top);
                Canvas.SetTop(rect_vc, top);
                Canvas.SetTop(rect_hc, top);
                Canvas.SetTop(rect_hu, top);
                Canvas.SetTop(rect_hb, top);

                var w = Math.Abs(p.X - dragAnchor.X);
                var h = Math.Abs(p.Y - dragAnchor.Y);

                rect.Width = w;
                rect.Height = h;

                // rect_vc is half as wide, so its right edge marks the vertical center line of the
                // box; rect_hc is half as tall, so its bottom edge marks the horizontal center.
                rect_vc.Width = w * 0.5;
                rect_vc.Height = h;
                rect_hc.Width = w;
                rect_hc.Height = h * 0.5;

                setHuHb();
            }
        }

        /// <summary>
        /// Sizes the upper and lower guide rectangles as fractions of the box height taken from the
        /// shared ratios; for example a box 200 high with HU_Ratio 0.3 gives rect_hu a height of
        /// 60.
        /// </summary>
        private void setHuHb()
        {
            rect_hu.Width = rect.Width;
            rect_hu.Height = (MyData.GetInstance().HU_Ratio * rect.Height);

            rect_hb.Width = rect.Width;
            rect_hb.Height = (MyData.GetInstance().HB_Ratio * rect.Height);
        }

        /// <summary>
        /// 十字準心座標
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void canvas_Editor_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(canvas_Editor);

            // The press point becomes the fixed corner that the mouse-move handler measures
            // against.
            dragAnchor = p;

            /* Rectangle Border */
            rect.Stroke = Brushes.DeepSkyBlue;
            rect.StrokeThickness = 2;
            rect_vc.Stroke = rect_hc.Stroke = Brushes.OrangeRed;
            rect_vc.StrokeThickness = rect_hc.StrokeThickness = 1;

            rect_hu.Stroke = rect_hb.Stroke = Brushes.Yellow;
            rect_hu.StrokeThickness = rect_hb.StrokeThickness = 1;

            /* Set position */
            Canvas.SetLeft(rect, p.X);
            Canvas.SetTop(rect, p.Y);

            Canvas.SetLeft(rect_vc, p.X);
            Canvas.SetTop(rect_vc, p.Y);

            Canvas.SetLeft(rect_hc, p.X);
            Canvas.SetTop(rect_hc, p.Y);

            Canvas.SetLeft(rect_hu, p.X);
            Canvas.SetTop(rect_hu, p.Y);

            Canvas.SetLeft(rect_hb, p.X);
            Canvas.SetTop(rect_hb, p.Y);

            // The rectangles are added only once and reused afterwards; rect goes in last, so it
            // is drawn above the guide lines.
            if (!canvas_Editor.Children.Contains(rect))
            {
                canvas_Editor.Children.Add(rect_vc);
                canvas_Editor.Children.Add(rect_hc);
                canvas_Editor.Children.Add(rect_hu);
                canvas_Editor.Children.Add(rect_hb);
                canvas_Editor.Children.Add(rect);
            }
        }

        /// <summary>
        /// 剪裁
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Cut_Click(object sender, RoutedEventArgs e)
        {
            double heightRatio;
            double widthRatio;

            // Nothing happens until a box has been drawn with a positive width and height.
            if (!canvas_Editor.Children.Contains(rect) || !(rect.Width > 0) || !(rect.Height > 0))
                return;

            // These convert canvas units into image pixels; for example a 2000-pixel-wide image
            // shown 500 wide gives widthRatio 4, so a box whose left edge is at 50 starts at pixel
            // 200.
            heightRatio = DisplayedImage.PixelHeight / img_source.ActualHeight;
            widthRatio = DisplayedImage.PixelWidth / img_source.ActualWidth;

            var x = Canvas.GetLeft(rect) * widthRatio;
            var y = Canvas.GetTop(rect) * heightRatio;
            var w = rect.Width * widthRatio;
            var h = rect.Height * heightRatio;

            // The values are truncated to whole pixels before the crop.
            DisplayedImage = DisplayedImage.Crop((int)x, (int)y, (int)w, (int)h);
            canvas_Editor.Children.Remove(rect);
            canvas_Editor.Children.Remove(rect_vc);
            canvas_Editor.Children.Remove(rect_hc);
            canvas_Editor.Children.Remove(rect_hu);
            canvas_Editor.Children.Remove(rect_hb);

            // Removing the overlays and resetting the anchor means the next cut needs a fresh
            // drag.
            dragAnchor = new Point();
        }

        private void img_Loaded(object sender, RoutedEventArgs e)
        {
            var image = sender as Image;
            // Whatever the Image element shows once loaded becomes the working bitmap.
            DisplayedImage = new WriteableBitmap(image.Source as BitmapSource);
        }

        /// <summary>
        /// 旋轉-90度
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Rotate_M90_Click(object sender, RoutedEventArgs e)
        {
            DisplayedImage = DisplayedImage.RotateFree(-90, false);
        }

        /// <summary>
        /// 旋轉90度
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Rotate_Click(object sender, RoutedEventArgs e)
        {
            DisplayedImage = DisplayedImage.RotateFree(90, false);
        }

        /// <summary>
        /// 旋轉重複按鍵
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void rpbtn_Rotate_Click(object sender, RoutedEventArgs e)
        {
            // Rotates by the slider's current angle each time the repeat button fires, so holding
            // it keeps adding to the rotation.
            DisplayedImage = DisplayedImage.RotateFree(slider_RotateAngle.Value, false);
        }

        /// <summary>
        /// 依原圖方向縮放：直式寬960，橫式寬1280
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Save_Click(object sender, RoutedEventArgs e)
        {
            // The width target follows OriginalImage's orientation while the height keeps
            // DisplayedImage's own aspect; for example a landscape original now shown at 1600 by
            // 1200 becomes 1280 by 960.
            if (OriginalImage.PixelHeight > OriginalImage.PixelWidth)
                DisplayedImage = DisplayedImage.Resize(960, (int)((960d / DisplayedImage.PixelWidth) * DisplayedImage.PixelHeight), WriteableBitmapExtensions.Interpolation.Bilinear);
            else if (OriginalImage.PixelHeight <= OriginalImage.PixelWidth)
                DisplayedImage = DisplayedImage.Resize(1280, (int)((1280d / DisplayedImage.PixelWidth) * DisplayedImage.PixelHeight), WriteableBitmapExtensions.Interpolation.Bilinear);
            // Setting DialogResult closes the modal dialog and reports success, leaving the
            // rescaled DisplayedImage for the caller to read.
            DialogResult = true;
        }

        private void btn_Original_Click(object sender, RoutedEventArgs e)
        {
            // The stored original bitmap is assigned directly as the displayed image, and the
            // brightness baseline goes back to zero.
            DisplayedImage = OriginalImage;
            prev_brightness = 0;
        }

        private void btn_ContrastStretch_Click(object sender, RoutedEventArgs e)
        {
            int w = DisplayedImage.PixelWidth;
            int h = DisplayedImage.PixelHeight;
            int stride = w * ((DisplayedImage.Format.BitsPerPixel + 7) / 8);
            byte[] source = new byte[h * stride];
            DisplayedImage.CopyPixels(source, stride, 0);

            Bitmap b;

            // The image goes through a System.Drawing.Bitmap round trip so the ImageMethod helpers
            // can process it, and the result is converted back.
            ImageMethod.ContrastStretch(ImageMethod.WriteableBitmapToBitmap(DisplayedImage), out b);
            DisplayedImage = ImageMethod.BitmapToWriteableBitmap(b);
        }

        private void btn_Sharpness_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btn_MirrorX_Click(object sender, RoutedEventArgs e)
        {
            int w = DisplayedImage.PixelWidth;
            int h = DisplayedImage.PixelHeight;
            int stride = w * ((DisplayedImage.Format.BitsPerPixel + 7) / 8);
            byte[] source = new byte[h * stride];
            DisplayedImage.CopyPixels(source, stride, 0);

            Bitmap b;

            // The two boolean flags choose the mirror direction; btn_MirrorY_Click passes them the
            // other way round.
            ImageMethod.Mirror(ImageMethod.WriteableBitmapToBitmap(DisplayedImage), out b, true, false);
            DisplayedImage = ImageMethod.BitmapToWriteableBitmap(b);
        }

        private void btn_MirrorY_Click(object sender, RoutedEventArgs e)
        {
            int w = DisplayedImage.PixelWidth;
            int h = DisplayedImage.PixelHeight;
            int stride = w * ((DisplayedImage.Format.BitsPerPixel + 7) / 8);
            byte[] source = new byte[h * stride];
            DisplayedImage.CopyPixels(source, stride, 0);

            Bitmap b;

            ImageMethod.Mirror(ImageMethod.WriteableBitmapToBitmap(DisplayedImage), out b, false, true);
            DisplayedImage = ImageMethod.BitmapToWriteableBitmap(b);
        }

        private void RangeSlider_Loaded(object sender, RoutedEventArgs e)
        {
            // The slider starts from the ratios stored in the shared MyData instance.
            rs.HigherValue = MyData.GetInstance().HB_Ratio;
            rs.LowerValue = MyData.GetInstance().HU_Ratio;
        }

        private void RangeSlider_LowerValueChanged(object sender, RoutedEventArgs e)
        {
            // Writing back to the singleton and then calling setHuHb keeps the stored ratio and
            // the drawn guide lines in step.
            MyData.GetInstance().HU_Ratio = rs.LowerValue;
            setHuHb();
        }

        private void RangeSlider_HigherValueChanged(object sender, RoutedEventArgs e)
        {
            MyData.GetInstance().HB_Ratio = rs.HigherValue;
            setHuHb();
        }

        /// <summary>
        /// Each click moves all five overlays by one canvas unit together, so the guide lines stay
        /// aligned with the box.
        /// </summary>
        private void rpbtn_ToLeft_Click(object sender, RoutedEventArgs e)
        {
            var oldLeft = Canvas.GetLeft(rect);
            Canvas.SetLeft(rect, oldLeft - 1);

            var oldLeft_vc = Canvas.GetLeft(rect_vc);
            Canvas.SetLeft(rect_vc, oldLeft_vc - 1);

            var oldLeft_hc = Canvas.GetLeft(rect_hc);
            Canvas.SetLeft(rect_hc, oldLeft_hc - 1);

            var oldLeft_hu = Canvas.GetLeft(rect_hu);
            Canvas.SetLeft(rect_hu, oldLeft_hu - 1);

            var oldLeft_hb = Canvas.GetLeft(rect_hb);
            Canvas.SetLeft(rect_hb, oldLeft_hb - 1);
        }

        private void rpbtn_ToRight_Click(object sender, RoutedEventArgs e)
        {
            var oldLeft = Canvas.GetLeft(rect);
            Canvas.SetLeft(rect, oldLeft + 1);

            var oldLeft_vc = Canvas.GetLeft(rect_vc);
            Canvas.SetLeft(rect_vc, oldLeft_vc + 1);

            var oldLeft_hc = Canvas.GetLeft(rect_hc);
            Canvas.SetLeft(rect_hc, oldLeft_hc + 1);

            var oldLeft_hu = Canvas.GetLeft(rect_hu);
            Canvas.SetLeft(rect_hu, oldLeft_hu + 1);

            var oldLeft_hb = Canvas.GetLeft(rect_hb);
            Canvas.SetLeft(rect_hb, oldLeft_hb + 1);
        }

        private void rpbtn_ToUp_Click(object sender, RoutedEventArgs e)
        {
            var oldTop = Canvas.GetTop(rect);
            Canvas.SetTop(rect, oldTop - 1);

            var oldTop_vc = Canvas.GetTop(rect_vc);
            Canvas.SetTop(rect_vc, oldTop_vc - 1);

            var oldTop_hc = Canvas.GetTop(rect_hc);
            Canvas.SetTop(rect_hc, oldTop_hc - 1);

            var oldTop_hu = Canvas.GetTop(rect_hu);
            Canvas.SetTop(rect_hu, oldTop_hu - 1);

            var oldTop_hb = Canvas.GetTop(rect_hb);
            Canvas.SetTop(rect_hb, oldTop_hb - 1);
        }

        private void rpbtn_ToDown_Click(object sender, RoutedEventArgs e)
        {
            var oldTop = Canvas.GetTop(rect);
            Canvas.SetTop(rect, oldTop + 1);

            var oldTop_vc = Canvas.GetTop(rect_vc);
            Canvas.SetTop(rect_vc, oldTop_vc + 1);

            var oldTop_hc = Canvas.GetTop(rect_hc);
            Canvas.SetTop(rect_hc, oldTop_hc + 1);

            var oldTop_hu = Canvas.GetTop(rect_hu);
            Canvas.SetTop(rect_hu, oldTop_hu + 1);

            var oldTop_hb = Canvas.GetTop(rect_hb);
            Canvas.SetTop(rect_hb, oldTop_hb + 1);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Drops the reference to the original bitmap and forces a collection so its pixel
            // memory can be reclaimed when the dialog closes.
            OriginalImage = null;
            GC.Collect();
        }

        /// <summary>
        /// 亮度滑棒
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onBrightnessSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Bitmap srcBitmap;
            srcBitmap = ImageMethod.WriteableBitmapToBitmap(DisplayedImage);

            // The slider value is scaled by 10; for example a value of 2 gives 20, and a later
            // value of 3 gives 30, of which only +10 is applied.
            int brightnessCorrection = Convert.ToInt32(slider_Brightness.Value) * 10;
            // DisplayedImage already carries the earlier adjustments, so only the change since the
            // last move is applied, and prev_brightness records the new total.
            BrightnessCorrection bC = new BrightnessCorrection(brightnessCorrection - prev_brightness);
            prev_brightness = brightnessCorrection;
            bC.ApplyInPlace(srcBitmap);

            DisplayedImage = ImageMethod.BitmapToWriteableBitmap(srcBitmap);
        }
    }
}
