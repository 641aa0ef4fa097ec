/*
 * Shows a patient's photo set in nine MyImage slots, with clinic, doctor and patient labels and
 * seven guide lines over the grid. LoadImage resets every slot and then fills those named in a
 * key-to-path dictionary. The SizeChanged handler lays out four short vertical lines and three
 * horizontal ones; two of the horizontal lines are placed from MyData's HU_Ratio and HB_Ratio.
 * Preview mouse-down and mouse-up on line5 and line6 toggle flags that the MouseMove handler uses
 * to drag those lines. Slot events edit or delete a photo, or toggle a backdrop border.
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
    /// Gallery423.xaml 的互動邏輯
    /// </summary>
    public partial class Gallery423 : UserControl
    {
        /// <summary>
        /// Set by line5's mouse-down and cleared by its mouse-up; while true, each mouse move over
        /// the gallery puts line5 at the pointer's Y.
        /// </summary>
        private bool bMoveLine5;
        /// <summary>
        /// line6's drag flag, handled in the same way as bMoveLine5.
        /// </summary>
        private bool bMoveLine6;

        /// <summary>
        /// Builds the XAML tree but leaves the labels unset; being private, it forces callers to
        /// supply clinic, doctor and patient through the other constructor.
        /// </summary>
        private Gallery423()
        {
            InitializeComponent();
        }

        public Gallery423(string clinic,string doctor, string patient)
        {
            InitializeComponent();
            lb_Clinic.Content = clinic;
            lb_Doctor.Content = doctor;
            lb_Patient.Content = patient;
        }

        /// <summary>
        /// A true value from the slot shows the bd_ShowImageBk border, and false hides it without
        /// collapsing its layout space.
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

        /// <summary>
        /// A null dictionary returns at once and keeps the current images. Otherwise all nine slots
        /// are first set to the cross_512.png resource, so any slot whose key is missing shows the
        /// cross. Each recognised key then loads its path, and keys outside the nine cases are
        /// skipped. Example: { "fs": path } fills only myfs.
        /// </summary>
        public void LoadImage(Dictionary<string, string> picList)
        {
            if (picList == null)
                return;

            this.myff.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
            this.myffs.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
            this.myfs.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
            this.myfp.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
            this.myou.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
            this.myol.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
            this.myir.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
            this.myic.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
            this.myil.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));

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

                    case "fs":
                        this.myfs.SetImage(str.Value);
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
        /// Computes positions from the event's new size. With 800 x 1100, line1 to line4 all get x
        /// = 800 / 4 / 2 = 100 and run from y = 0 to 1100 / 11 * 4 = 400, so unlike the horizontal
        /// lines they cover only the top 4/11 of the control.
        /// </summary>
        private void UserControl_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            double ActualWidth = e.NewSize.Width;
            double ActualHeight = e.NewSize.Height;

            this.line1.X1 = this.line2.X1 = this.line3.X1 = this.line4.X1 = ActualWidth / 4 / 2; 
            this.line1.X2 = this.line2.X2 = this.line3.X2 = this.line4.X2 = ActualWidth / 4 / 2;
            this.line1.Y1 = this.line2.Y1 = this.line3.Y1 = this.line4.Y1 = 0;
            this.line1.Y2 = this.line2.Y2 = this.line3.Y2 = this.line4.Y2 = ActualHeight / 11 * 4;

            this.line5.X1 = 0;
            this.line5.X2 = ActualWidth;
            // Places the line at 4/11 of the height times HU_Ratio; with height 1100 and HU_Ratio
            // 0.75, y = 400 * 0.75 = 300. A resize discards any dragged position.
            line5.Y1 = line5.Y2 = ActualHeight / 11 * 4 * MyData.GetInstance().HU_Ratio;

            // Uses the same formula with HB_Ratio; Y1 copies Y2 so the line stays level.
            this.line6.Y2 = ActualHeight / 11 * 4 * MyData.GetInstance().HB_Ratio;
            line6.Y1 = line6.Y2;
            line6.X1 = 0;
            line6.X2 = ActualWidth;

            line7.X1 = 0;
            line7.X2 = ActualWidth;
            // Sits at 3/22 of the height, for example 1100 / 11 * 3 / 2 = 150. It has no ratio and
            // no drag handlers in this class.
            line7.Y1 = ActualHeight / 11 * 3 / 2;
            line7.Y2 = line7.Y1;
        }

        /// <summary>
        /// Hides with Hidden rather than Collapsed, so all seven lines keep their coordinates and
        /// layout space while invisible.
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
                this.line7.Visibility = Visibility.Visible;
            }
            else
            {
                this.line1.Visibility = Visibility.Hidden;
                this.line2.Visibility = Visibility.Hidden;
                this.line3.Visibility = Visibility.Hidden;
                this.line4.Visibility = Visibility.Hidden;
                this.line5.Visibility = Visibility.Hidden;
                this.line6.Visibility = Visibility.Hidden;
                this.line7.Visibility = Visibility.Hidden;
            }
        }

        private void Line5_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            bMoveLine5 = true;
        }

        private void Line5_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            bMoveLine5 = false;
        }

        private void Line6_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            bMoveLine6 = true;
        }

        private void Line6_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            bMoveLine6 = false;
        }

        /// <summary>
        /// Y is taken relative to myff, so dragged lines follow that slot's coordinates. If both
        /// flags are set, both lines jump to the same Y.
        /// </summary>
        private void Gallery423_OnMouseMove(object sender, MouseEventArgs e)
        {
            double mouseY = e.GetPosition(this.myff).Y;

            if (bMoveLine5)
            {
                line5.Y1 = line5.Y2 = mouseY;
            }

            if (bMoveLine6)
            {
                line6.Y1 = line6.Y2 = mouseY;
            }
        }

        #region image manipulation

        /// <summary>
        /// Opens the editor on the photo path from the event, owned by MyData's window. Only a true
        /// dialog result replaces the sender slot's image; any other result leaves it. The dialog's
        /// image reference and the dialog variable are cleared before GC.Collect, so the forced
        /// collection does not find them still held here.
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
        /// Removes the file named by the event from disk, then shows the cross_512.png resource in
        /// the slot that raised the event.
        /// </summary>
        private void MyImage_OnDeleteImageClick(object sender, StringEventArgs e)
        {
            MyImage myimg = sender as MyImage;
            File.Delete(e.Value);
            myimg.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png"));
        }

        #endregion
    }
}
