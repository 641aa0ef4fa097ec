/*
 * Shows the same clinic, doctor and patient header as the photo gallery, but with two image slots,
 * myceph and mypano, and no guide lines. LoadImage resets both slots to the placeholder and then
 * fills them from the "ceph" and "pano" keys. The slot events are handled the same way: the
 * background border is toggled, an image is edited through the editor dialog and written back, or
 * its file is deleted and the placeholder restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using OrthodonticPhotoGallery.Control;
using OrthodonticPhotoGallery.Method;

namespace OrthodonticPhotoGallery.Viewer
{
    /// <summary>
    /// GalleryXRay.xaml 的互動邏輯
    /// </summary>
    public partial class GalleryXRay : UserControl
    {
        /// <summary>
        /// Private, so callers outside the class must use the constructor that also sets the header
        /// labels.
        /// </summary>
        private GalleryXRay()
        {
            InitializeComponent();
        }

        public GalleryXRay(String clinic, String doctor, String patient)
        {
            InitializeComponent();
            lb_Clinic.Content = clinic;
            lb_Doctor.Content = doctor;
            lb_Patient.Content = patient;
        }

        private void MyImage_OnShowImageClick(object sender, BoolEventArgs e)
        {
            if (e.Value == true)
            { bd_ShowImageBk.Visibility = Visibility.Visible; }
            else
            { bd_ShowImageBk.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Null input returns before the reset, which leaves the current images in place.
        /// </summary>
        public void LoadImage(Dictionary<String, String> picList)
        {
            //-----------若為空值則離開-----------
            if (picList == null) { return; }

            //-----------轉換影像-----------
            myceph.img_Source.Source = new BitmapImage(new Uri(@"pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); //將其設回空白圖片
            mypano.img_Source.Source = new BitmapImage(new Uri(@"pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); //將其設回空白圖片
            // Keys other than "ceph" and "pano" are ignored, so any slot without a matching key
            // stays on the placeholder.
            foreach (KeyValuePair<String, String> pic in picList)
            {
                if (pic.Key == "ceph") { myceph.SetImage(pic.Value); }
                else if (pic.Key == "pano") { mypano.SetImage(pic.Value); }
            }
        }

        private void MyImage_OnEditImageClick(object sender, StringEventArgs e)
        {
            //-----------傳送參數進編修視窗-----------
            MyImage btn = sender as MyImage;
            Dialog.dlg_Editor dlg = new Dialog.dlg_Editor(e.Value);
            {
                dlg.Owner = MyData.GetInstance().Window;
                // The slot is replaced only when the dialog closes with a true result.
                if (dlg.ShowDialog() == true) //確認
                {
                    btn.SetImage(dlg.DisplayedImage);
                    dlg.DisplayedImage = null;  //將要顯示的物件設為null (防止離開此物件時要放掉記憶體, 產生有圖片但是沒物件使用的狀況)
                    dlg = null; //將物件設為null (防止離開此物件時要放掉記憶體, 產生有圖片但是沒物件使用的狀況)
                    GC.Collect();   //清空暫存 (每次執行將暫存的無用物件清出)
                }
            }
        }

        private void MyImage_OnDeleteImageClick(object sender, StringEventArgs e)
        {
            MyImage btn = sender as MyImage;
            // If the delete throws, the placeholder line is never reached and the slot keeps its
            // image.
            File.Delete(e.Value);
            btn.img_Source.Source = new BitmapImage(new Uri(@"pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); //將其設回空白圖片
        }
    }
}
