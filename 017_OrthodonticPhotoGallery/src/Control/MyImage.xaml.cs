/*
 * Shows one photo loaded from a file path, can enlarge it in a popup, and raises events so a
 * parent can react to show/hide, edit and delete. SetImage(string) stores the path and displays
 * the file. SetImage(WriteableBitmap) saves a JPEG over that stored path and reloads it, so
 * SetImage(string) must be called first. Both loads read the whole file into memory, so the file
 * is not left open and can be overwritten later.
 */
using OrthodonticPhotoGallery.Method;
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace OrthodonticPhotoGallery.Control
{
    /// <summary>
    /// Interaction logic for MyImage.xaml
    /// </summary>
    public partial class MyImage : UserControl
    {
        /// <summary>
        /// Stays empty until SetImage(string) runs; until then, edit and delete pass an empty
        /// string.
        /// </summary>
        string imageLocation = string.Empty;

        public event EventHandler<BoolEventArgs> ShowImageClick;
        /// <summary>
        /// The argument carries the popup's open state: true after showing it, false after closing
        /// it.
        /// </summary>
        protected virtual void OnShowImageClick(BoolEventArgs e)
        {
            if (ShowImageClick != null)
            {
                ShowImageClick(this, e);
            }
        }

        public event EventHandler<StringEventArgs> EditImageClick;
        protected virtual void OnEditImageClick(StringEventArgs e)
        {
            if (EditImageClick != null)
            {
                EditImageClick(this, e);
            }
        }

        public event EventHandler<StringEventArgs> DeleteImageClick;
        protected virtual void OnDeleteImageClick(StringEventArgs e)
        {
            if (DeleteImageClick != null)
            {
                DeleteImageClick(this, e);
            }
        }

        public MyImage()
        {
            InitializeComponent();
        }

        private void btn_ShowImage_Click(object sender, RoutedEventArgs e)
        {
            popup_ShowImage.IsOpen = true;
            OnShowImageClick(new BoolEventArgs(popup_ShowImage.IsOpen));
        }

        private void bd_CloseImage_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            popup_ShowImage.IsOpen = false;
            OnShowImageClick(new BoolEventArgs(popup_ShowImage.IsOpen));
        }

        private void menuItem_EditImage_Click(object sender, RoutedEventArgs e)
        {
            OnEditImageClick(new StringEventArgs(imageLocation));
        }

        private void menuItem_DeleteImage_Click(object sender, RoutedEventArgs e)
        {
            OnDeleteImageClick(new StringEventArgs(imageLocation));
        }


        public void SetImage(string location)
        {
            imageLocation = location;
            // If the file is missing, the path is still stored but the image currently shown stays
            // unchanged.
            if (File.Exists(imageLocation))
            {
                BitmapImage bitmap = new BitmapImage();
                using (FileStream fs = new FileStream(location, FileMode.Open, FileAccess.Read))
                {
                    bitmap.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the using block can close
                    // the file right after without blanking the image.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = fs;
                    bitmap.EndInit();
                }
                img_Source.Source = bitmap;
             
            }
        }

        /// <summary>
        /// Precondition: a stored path must exist, because with an empty path nothing is written
        /// and opening the empty path then throws.
        /// </summary>
        public void SetImage(WriteableBitmap imgSource, string field = null)
        {
            // The file is reloaded from disk, so the control shows the JPEG-encoded result rather
            // than the source bitmap.
            createJpegFile(imageLocation, imgSource);
            BitmapImage bitmap = new BitmapImage();
            using (FileStream fs = new FileStream(imageLocation, FileMode.Open, FileAccess.Read))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = fs;
                bitmap.EndInit();
            }
            img_Source.Source = bitmap;
        }



        private void createJpegFile(string filename, BitmapSource image5)
        {
            if (filename != string.Empty)
            {
                // FileMode.Create replaces any existing file at this path.
                using (FileStream stream5 = new FileStream(filename, FileMode.Create))
                {
                    JpegBitmapEncoder encoder5 = new JpegBitmapEncoder();
                    encoder5.Frames.Add(BitmapFrame.Create(image5));
                    encoder5.Save(stream5);
                }
            }
        }
    }
}
