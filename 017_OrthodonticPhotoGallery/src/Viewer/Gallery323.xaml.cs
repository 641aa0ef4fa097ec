/*
 * Shows a patient's photo set in eight MyImage slots, with clinic, doctor and patient labels and
 * six guide lines drawn over the grid. LoadImage fills the slots from a key-to-path dictionary.
 * The SizeChanged handler places the guide lines from the new size and from the HU_Ratio and
 * HB_Ratio values read from MyData. Preview mouse handlers on line4 and line5 set flags that the
 * MouseMove handler reads to drag those lines up and down. Slot events open the editor dialog,
 * delete a photo file, or toggle a backdrop border.
 */
using OrthodonticPhotoGallery.Method;
using OrthodonticPhotoGallery.Control;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using OrthodonticPhotoGallery.Dialog;

namespace OrthodonticPhotoGallery.Viewer
{
    /// <summary>
    /// Gallery323.xaml 的互動邏輯
    /// </summary>
    public partial class Gallery323 : UserControl
    {
        /// <summary>
        /// Set by line4's mouse-down and cleared by its mouse-up; while true, each mouse move over
        /// the gallery moves line4 to the pointer's Y.
        /// </summary>
        private bool bMoveLine4;
        /// <summary>
        /// line5's drag flag, set and cleared in the same way as bMoveLine4.
        /// </summary>
        private bool bMoveLine5;

        /// <summary>
        /// Builds the XAML tree without filling the three labels; it is private, so outside code
        /// must use the constructor that takes clinic, doctor and patient.
        /// </summary>
        private Gallery323()
        {
            InitializeComponent();
        }

        public Gallery323(string clinic, string doctor, string patient)
        {
            InitializeComponent();
            lb_Clinic.Content = clinic;
            lb_Doctor.Content = doctor;
            lb_Patient.Content = patient;
        }

        /// <summary>
        /// First resets all eight slots to the cross_512.png resource, then loads a photo for each
        /// recognised key. Slots whose key is absent keep the cross, and unknown keys are ignored.
        /// A null dictionary returns before the reset, so the current images stay. Example: { "ff":
        /// path1, "ic": path2 } fills two slots and leaves six showing the cross.
        /// </summary>
        public void LoadImage(Dictionary<string, string> picList)
        {
            if (picList == null)
                return;

            this.myff.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); ;
            this.myffs.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); ;
            this.myfp.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); ;
            this.myou.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); ;
            this.myol.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); ;
            this.myir.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); ;
            this.myic.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); ;
            this.myil.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); ;

            foreach (KeyValuePair<string, string> str in picList)
            {
                switch (str.Key)
                {
                    case "ff":
                        this.myff.SetImage(str.Value);
                        break;

                    case "ffs":
                        this.myffs.SetImage(str.Value);
                        break;

                    case "fp":
                        this.myfp.SetImage(str.Value);
                        break;

                    case "ou":
                        this.myou.SetImage(str.Value);
                        break;

                    case "ol":
                        this.myol.SetImage(str.Value);
                        break;

                    case "ir":
                        this.myir.SetImage(str.Value);
                        break;

                    case "ic":
                        this.myic.SetImage(str.Value);
                        break;

                    case "il":
                        this.myil.SetImage(str.Value);
                        break;
                }
            }

        }

        /// <summary>
        /// Uses the new size from the event. Example with a 900 x 1100 control: line1 to line3 all
        /// get x = 900 / 3 / 2 = 150 and run from 0 to 1100, and line6 gets y = 1100 / 11 * 3 / 2 =
        /// 150.
        /// </summary>
        private void UserControl_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            double ActualWidth = e.NewSize.Width;
            double ActualHeight = e.NewSize.Height;

            this.line1.X1 = this.line2.X1 = this.line3.X1 = ActualWidth / 3 / 2;
            this.line1.X2 = this.line2.X2 = this.line3.X2 = ActualWidth / 3 / 2;
            this.line1.Y1 = this.line2.Y1 = this.line3.Y1 = 0;
            this.line1.Y2 = this.line2.Y2 = this.line3.Y2 = ActualHeight;

            this.line4.X1 = 0;
            this.line4.X2 = ActualWidth;
            // Places the line at 4/11 of the height scaled by HU_Ratio. With height 1100 and
            // HU_Ratio 0.5, y = 400 * 0.5 = 200. Every resize overwrites any position the user
            // dragged the line to.
            line4.Y1 = line4.Y2 = ActualHeight / 11 * 4 * MyData.GetInstance().HU_Ratio;

            // Uses the same formula with HB_Ratio. Y2 is computed first and copied to Y1 so the
            // line stays horizontal.
            this.line5.Y2 = ActualHeight / 11 * 4 * MyData.GetInstance().HB_Ratio;
            line5.Y1 = line5.Y2;
            line5.X1 = 0;
            line5.X2 = ActualWidth;

            line6.X1 = 0;
            line6.X2 = ActualWidth;
            line6.Y1 = ActualHeight / 11 * 3 / 2;
            line6.Y2 = line6.Y1;
        }

        /// <summary>
        /// Uses Hidden rather than Collapsed, so the lines keep their layout space and reappear at
        /// their current coordinates.
        /// </summary>
        public void SetGuideLineVisible(bool isVisible)
        {
            if (isVisible)
            {
                this.line1.Visibility = Visibility.Visible;
                this.line2.Visibility = Visibility.Visible;
                this.line3.Visibility = Visibility.Visible;
                this.line4.Visibility = Visibility.Visible;
                this.line5.Visibility = Visibility.Visible;
                this.line6.Visibility = Visibility.Visible;
            }
            else
            {
                this.line1.Visibility = Visibility.Hidden;
                this.line2.Visibility = Visibility.Hidden;
                this.line3.Visibility = Visibility.Hidden;
                this.line4.Visibility = Visibility.Hidden;
                this.line5.Visibility = Visibility.Hidden;
                this.line6.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The slot's bool decides the bd_ShowImageBk border: true shows it, false hides it.
        /// </summary>
        private void MyImage_OnShowImageClick(object sender, BoolEventArgs e)
        {
            if (e.Value)
            {
                bd_ShowImageBk.Visibility = Visibility.Visible;
            }
            else
            {
                bd_ShowImageBk.Visibility = Visibility.Hidden;
            }
        }

        #region image manipulation

        /// <summary>
        /// Opens the editor on the photo path carried by the event, owned by the window stored in
        /// MyData. Only an OK result puts the dialog's DisplayedImage into the sender slot; a
        /// cancel leaves the slot unchanged. The dialog's reference is cleared before GC.Collect,
        /// so the dialog no longer holds the bitmap when the collection is forced.
        /// </summary>
        private void MyImage_OnEditImageClick(object sender, StringEventArgs e)
        {
            MyImage myimg = sender as MyImage;

            dlg_Editor dlg = new dlg_Editor(e.Value);
            dlg.Owner = MyData.GetInstance().Window;

            if (dlg.ShowDialog() == true)
            {
                myimg.SetImage(dlg.DisplayedImage, null);
                dlg.DisplayedImage = null;
                dlg = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// Deletes the file at the event's path from disk, then shows the cross_512.png image in
        /// the slot that raised the event.
        /// </summary>
        private void MyImage_OnDeleteImageClick(object sender, StringEventArgs e)
        {
            MyImage myimg = sender as MyImage;
            File.Delete(e.Value);
            myimg.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
        }

        #endregion

        private void Line4_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            bMoveLine4 = true;
        }

        private void Line4_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            bMoveLine4 = false;
        }

        private void Line5_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            bMoveLine5 = true;
        }

        private void Line5_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            bMoveLine5 = false;
        }

        /// <summary>
        /// Measures Y relative to myff, so a dragged line takes that slot's vertical coordinate.
        /// When neither flag is set, a mouse move changes nothing.
        /// </summary>
        private void Gallery323_OnMouseMove(object sender, MouseEventArgs e)
        {
            double mouseY = e.GetPosition(this.myff).Y;

            if (bMoveLine4)
            {
                line4.Y1 = line4.Y2 = mouseY;
            }

            if (bMoveLine5)
            {
                line5.Y1 = line5.Y2 = mouseY;
            }
        }
    }
}
