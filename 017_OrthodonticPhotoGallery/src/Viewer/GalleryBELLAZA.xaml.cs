/*
 * Shows a patient's photo set in fifteen MyImage slots, with guide lines drawn over it. The
 * three-string constructor fills the clinic, doctor and patient labels. LoadImage resets every
 * slot to a placeholder cross and then fills the slots whose key is in the dictionary. SizeChanged
 * places six guide lines from the control's size and two ratios read from the MyData singleton,
 * and the mouse handlers then let line4 and line5 be dragged vertically. A slot's edit request
 * replaces its picture with the editor's result, and its delete request removes the file and falls
 * back to the placeholder.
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
    /// GalleryBELLAZA.xaml 的互動邏輯
    /// </summary>
    public partial class GalleryBELLAZA : UserControl
    {
        #region Initial
        public GalleryBELLAZA()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// The labels only exist once InitializeComponent has loaded the XAML, so it must be called
        /// first.
        /// </summary>
        public GalleryBELLAZA(string clinic, string doctor, string patient)
        {
            this.InitializeComponent();
            lb_Clinic.Content = clinic;
            lb_Doctor.Content = doctor;
            lb_Patient.Content = patient;
        }
        #endregion
        #region Method
        /// <summary>
        /// A null dictionary returns before anything is reset, so the slots keep their current
        /// pictures. An empty dictionary leaves all fifteen slots on the placeholder. Keys must
        /// match exactly, and any key not listed in the switch is skipped without an error.
        /// </summary>
        public void LoadImage(Dictionary<string, string> picList)
        {
            if (picList == null)
                return;

            // Resetting first keeps a photo from an earlier call out of a slot whose key is absent
            // now.
            myff.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myffs.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myfsr.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myfpr.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myfpl.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myfsl.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myou.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myol.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myir.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myic.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myil.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myeu1.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myed1.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myeu2.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
            myed2.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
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
                    // Here key fs fills myfsr and key fp fills myfpr, so the key does not match
                    // the control name.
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
                    // The last four keys put the number before the letter, as in e1u, while the
                    // controls put it after, as in myeu1. Renaming either side means changing
                    // both.
                    case "e1u":
                        myeu1.SetImage(pic.Value);
                        break;
                    case "e1d":
                        myed1.SetImage(pic.Value);
                        break;
                    case "e2u":
                        myeu2.SetImage(pic.Value);
                        break;
                    case "e2d":
                        myed2.SetImage(pic.Value);
                        break;
                }
            }
        }
        /// <summary>
        /// Recomputed on every resize, which also puts line4 and line5 back at their ratio heights
        /// and discards any drag.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = e.NewSize.Width, h = e.NewSize.Height;
            // line1 to line3 share one x at a sixth of the width and run the full height. For
            // example, w = 900 and h = 770 give x = 900 / 3 / 2 = 150 and a span from 0 to 770.
            line1.X1 = line2.X1 = line3.X1 = w / 3 / 2;
            line1.X2 = line2.X2 = line3.X2 = w / 3 / 2;
            line1.Y1 = line2.Y1 = line3.Y1 = 0;
            line1.Y2 = line2.Y2 = line3.Y2 = h;

            line4.X1 = line5.X1 = 0;
            line4.X2 = line5.X2 = w;
            // line4 and line5 cross the full width at 4/11 of the height, scaled by HU_Ratio and
            // HB_Ratio. With h = 770 that base is 280, so a ratio of 0.75 puts the line at 210.
            line4.Y1 = h / 11 * 4 * MyData.GetInstance().HU_Ratio;
            line4.Y2 = h / 11 * 4 * MyData.GetInstance().HU_Ratio;
            line5.Y1 = h / 11 * 4 * MyData.GetInstance().HB_Ratio;
            line5.Y2 = h / 11 * 4 * MyData.GetInstance().HB_Ratio;

            line6.X1 = 0;
            line6.X2 = w;
            // line6 sits at 3/22 of the height, which is 770 / 11 / 2 * 3 = 105 for h = 770.
            line6.Y1 = h / 11 / 2 * 3;
            line6.Y2 = h / 11 / 2 * 3;
        }

        /// <summary>
        /// Drag flags set while the button is held on line4 or line5 and read by the mouse-move
        /// handler. Each flag is cleared only by the preview mouse-up of its own line.
        /// </summary>
        private bool bMoveLine4 = false;
        private bool bMoveLine5 = false;
        private void GalleryBELLAZA_OnMouseMove(object sender, MouseEventArgs e)
        {
            // Y is measured relative to myff, not this control, and applied to both ends so the
            // dragged line stays horizontal. If both flags are set, both lines jump to the same
            // height.
            double y = e.GetPosition(myff).Y;
            if (bMoveLine4)
            {
                line4.Y1 = line4.Y2 = y;
            }
            if (bMoveLine5)
            {
                line5.Y1 = line5.Y2 = y;
            }
        }
        /// <summary>
        /// True shows the backdrop border and false collapses it, so it takes up no layout space
        /// while hidden.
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
        /// <summary>
        /// The editor opens modally, owned by the MyData window. The slot changes only when the
        /// dialog returns true.
        /// </summary>
        private void MyImage_OnEditImageClick(object sender, StringEventArgs e)
        {
            var image = sender as MyImage;
            var winEditing = new dlg_Editor(e.Value)
            {
                Owner = MyData.GetInstance().Window
            };
            if (winEditing.ShowDialog() == true)
            {
                image.SetImage(winEditing.DisplayedImage);
                // The references held here are cleared before the forced collection, so the dialog
                // is no longer held by this handler.
                winEditing.DisplayedImage = null;
                winEditing = null;
                GC.Collect();
            }
        }
        private void MyImage_OnDeleteImageClick(object sender, StringEventArgs e)
        {
            var image = sender as MyImage;
            // The slot's file is deleted from disk immediately and the slot then shows the
            // placeholder. File.Delete does nothing when the file is already absent, but throws if
            // the file is locked or access is denied.
            File.Delete(e.Value);
            image.img_Source.Source = new BitmapImage(new Uri("pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png", UriKind.RelativeOrAbsolute));
        }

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
        #endregion
    }
}
