/*
 * Shows one patient's photo set as a grid of MyImage slots, with guide lines drawn over it. The
 * three-string constructor fills the clinic, doctor and patient labels. LoadImage first resets
 * every slot to a placeholder cross and then fills the slots whose key appears in the given
 * dictionary. SizeChanged places all seven guide lines from the control's size and from two ratios
 * read from the MyData singleton. After that, the mouse handlers let line5 and line6 be dragged up
 * and down, and a slot's edit or delete request either swaps in the editor's result or removes the
 * file and shows the placeholder.
 */
using OrthodonticPhotoGallery.Control;
using OrthodonticPhotoGallery.Dialog;
using OrthodonticPhotoGallery.Method;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace OrthodonticPhotoGallery.Viewer
{
    /// <summary>
    /// Gallery623.xaml 的互動邏輯
    /// </summary>
    public partial class Gallery623 : UserControl
    {
        #region Initial
        public Gallery623()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// InitializeComponent must run before the labels are touched, because the lb_ fields are
        /// only set once the XAML has been loaded.
        /// </summary>
        public Gallery623(string clinic, string doctor, string patient)
        {
            this.InitializeComponent();
            lb_Clinic.Content = clinic;
            lb_Doctor.Content = doctor;
            lb_Patient.Content = patient;
        }
        #endregion

        #region Event
        /// <summary>
        /// True shows the backdrop border and false collapses it, so it takes no layout space while
        /// it is hidden.
        /// </summary>
        private void MyImage_OnShowImageClick(object sender, BoolEventArgs e)
        {
            if (e.Value)
            {
                bd_ShowImageBk.Visibility = Visibility.Visible;
            }
            else
            {
                bd_ShowImageBk.Visibility = Visibility.Collapsed;
            }
        }
        #endregion
        #region Method
        /// <summary>
        /// A null dictionary returns before anything is reset, so the slots keep what they already
        /// show. An empty dictionary leaves all eleven slots on the placeholder. Keys are matched
        /// exactly and case-sensitively, and any key outside the switch is ignored.
        /// </summary>
        public void LoadImage(Dictionary<string, string> picList)
        {
            if (picList == null)
                return;

            // Every slot is reset first so that a photo from an earlier call does not stay in a
            // slot whose key is missing this time.
            myff.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myffs.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myfsr.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myfpr.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myfsl.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myfpl.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myou.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myol.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myir.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myic.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myil.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            foreach (KeyValuePair<string, string> pic in picList)
            {
                switch (pic.Key)
                {
                    case "ff":
                        myff.SetImage(pic.Value);
                        break;
                    case "ffs":
                        myffs.SetImage(pic.Value);
                        break;
                    // Key fs fills myfsr and key fp fills myfpr, so here the key and the control
                    // name differ.
                    case "fs":
                        myfsr.SetImage(pic.Value);
                        break;
                    case "fp":
                        myfpr.SetImage(pic.Value);
                        break;
                    case "fsl":
                        myfsl.SetImage(pic.Value);
                        break;
                    case "fpl":
                        myfpl.SetImage(pic.Value);
                        break;
                    case "ou":
                        myou.SetImage(pic.Value);
                        break;
                    case "ol":
                        myol.SetImage(pic.Value);
                        break;
                    case "ir":
                        myir.SetImage(pic.Value);
                        break;
                    case "ic":
                        myic.SetImage(pic.Value);
                        break;
                    case "il":
                        myil.SetImage(pic.Value);
                        break;
                }
            }
        }
        /// <summary>
        /// Runs on every resize and sets line5 and line6 back to their ratio heights, so any
        /// position the user dragged them to is lost.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = e.NewSize.Width, h = e.NewSize.Height;
            // line1 through line4 share one x at a twelfth of the width and run from the top to
            // 4/11 of the height. For example, w = 1200 and h = 1100 give x = 1200 / 6 / 2 = 100
            // and a span from 0 to 1100 / 11 * 4 = 400.
            line1.X1 = line2.X1 = line3.X1 = line4.X1 = w / 6 / 2;
            line1.X2 = line2.X2 = line3.X2 = line4.X2 = w / 6 / 2;
            line1.Y1 = line2.Y1 = line3.Y1 = line4.Y1 = 0;
            line1.Y2 = line2.Y2 = line3.Y2 = line4.Y2 = h / 11 * 4;

            line5.X1 = line6.X1 = 0;
            line5.X2 = line6.X2 = w;
            // line5 and line6 span the full width at that same 4/11 height, scaled by HU_Ratio and
            // HB_Ratio. With h = 1100 and a ratio of 0.5, the line sits at 400 * 0.5 = 200.
            line5.Y1 = h / 11 * 4 * MyData.GetInstance().HU_Ratio;
            line5.Y2 = h / 11 * 4 * MyData.GetInstance().HU_Ratio;
            line6.Y1 = h / 11 * 4 * MyData.GetInstance().HB_Ratio;
            line6.Y2 = h / 11 * 4 * MyData.GetInstance().HB_Ratio;

            line7.X1 = 0;
            line7.X2 = w;
            // line7 sits at 3/22 of the height, which is 1100 / 11 / 2 * 3 = 150 for h = 1100.
            line7.Y1 = h / 11 / 2 * 3;
            line7.Y2 = h / 11 / 2 * 3;
        }
        /// <summary>
        /// All seven lines switch together. Hidden keeps their layout space and coordinates, so
        /// showing them again needs no resize.
        /// </summary>
        public void SetGuideLineVisible(bool isVisible)
        {
            if (!isVisible)
            {
                line1.Visibility = line2.Visibility = line3.Visibility = line4.Visibility = line5.Visibility = line6.Visibility = line7.Visibility = Visibility.Hidden;
            }
            else
            {
                line1.Visibility = line2.Visibility = line3.Visibility = line4.Visibility = line5.Visibility = line6.Visibility = line7.Visibility = Visibility.Visible;
            }
        }
        #endregion

        /// <summary>
        /// Drag flags for line5 and line6. Each is set by that line's preview mouse-down, cleared
        /// by its preview mouse-up, and read by the mouse-move handler.
        /// </summary>
        private bool bMoveLine5 = false;
        private bool bMoveLine6 = false;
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

        private void Gallery623_OnMouseMove(object sender, MouseEventArgs e)
        {
            // The pointer's Y is measured relative to myff rather than this control. It is written
            // to both ends so the line stays horizontal, and if both flags are set, both lines
            // move to the same height.
            double y = e.GetPosition(myff).Y;
            if (bMoveLine5)
            {
                line5.Y1 = line5.Y2 = y;
            }
            if (bMoveLine6)
            {
                line6.Y1 = line6.Y2 = y;
            }
        }

        private void MyImage_OnEditImageClick(object sender, StringEventArgs e)
        {
            // The editor is modal and owned by the MyData window. A result other than true leaves
            // the slot unchanged.
            var image = sender as MyImage;
            var winEditing = new dlg_Editor(e.Value)
            {
                Owner = MyData.GetInstance().Window
            };
            if (winEditing.ShowDialog() == true)
            {
                image.SetImage(winEditing.DisplayedImage);
                // The references held here are dropped before the forced collection, so the dialog
                // itself is no longer held by this handler.
                winEditing.DisplayedImage = null;
                winEditing = null;
                GC.Collect();
            }
        }
        private void MyImage_OnDeleteImageClick(object sender, StringEventArgs e)
        {
            var image = sender as MyImage;
            // The file at the slot's path is removed from disk at once, and the slot then shows
            // the placeholder. File.Delete does nothing if the file is already gone, but throws if
            // the file is in use or access is denied.
            File.Delete(e.Value);
            image.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
        }

    }
}
