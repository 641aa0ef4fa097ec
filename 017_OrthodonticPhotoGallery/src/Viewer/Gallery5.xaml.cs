/*
 * Shows a header with clinic, doctor and patient names above five photo slots (myou, myol, myir,
 * myic, myil) that can be overlaid with a horizontal and a vertical guide line. LoadImage resets
 * every slot to the placeholder image, then fills the slots whose keys appear in the given
 * dictionary. Each slot raises events that this control handles: showing or hiding a background
 * border, opening the editor dialog and putting its result back into the slot, or deleting the
 * image file and restoring the placeholder. Resizing the control moves the guide lines, and
 * SetGuideLineVisible switches them on or off.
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
    /// Gallery5.xaml 的互動邏輯
    /// </summary>
    public partial class Gallery5 : UserControl
    {
        /// <summary>
        /// Private, so callers outside the class must use the three-argument constructor, which
        /// also fills the header labels.
        /// </summary>
        private Gallery5()
        {
            InitializeComponent();
        }

        public Gallery5(String clinic, String doctor, String patient)
        {
            InitializeComponent();
            lb_Clinic.Content = clinic;
            lb_Doctor.Content = doctor;
            lb_Patient.Content = patient;
        }

        private void MyImage_OnShowImageClick(object sender, BoolEventArgs e)
        {
            // The border is Collapsed when hidden, so it takes no layout space.
            if (e.Value == true)
            { bd_ShowImageBk.Visibility = Visibility.Visible; }
            else
            { bd_ShowImageBk.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// A null dictionary returns before the reset, so the slots keep whatever they showed
        /// before, while an empty dictionary leaves all five slots on the placeholder.
        /// </summary>
        public void LoadImage(Dictionary<String, String> picList)
        {
            //-----------若為空值則離開-----------
            if (picList == null) { return; }

            //-----------轉換影像-----------
            myou.img_Source.Source = new BitmapImage(new Uri(@"pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); //將其設回空白圖片
            // Every slot is reset first so a slot whose key is missing from the new dictionary
            // does not keep the previous image.
            myol.img_Source.Source = new BitmapImage(new Uri(@"pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); //將其設回空白圖片
            myir.img_Source.Source = new BitmapImage(new Uri(@"pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); //將其設回空白圖片
            myic.img_Source.Source = new BitmapImage(new Uri(@"pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); //將其設回空白圖片
            myil.img_Source.Source = new BitmapImage(new Uri(@"pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); //將其設回空白圖片

            // Keys are matched by exact, case-sensitive comparison, and any key other than the
            // five listed is ignored.
            foreach (KeyValuePair<String, String> pic in picList)
            {
                if (pic.Key == "ou") { myou.SetImage(pic.Value); }
                else if (pic.Key == "ol") { myol.SetImage(pic.Value); }
                else if (pic.Key == "ir") { myir.SetImage(pic.Value); }
                else if (pic.Key == "ic") { myic.SetImage(pic.Value); }
                else if (pic.Key == "il") { myil.SetImage(pic.Value); }
            }
        }

        private void Gallery5_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            double width = e.NewSize.Width, height = e.NewSize.Height;

            //-----------設置水平輔助線-----------
            line1.X1 = 0;
            line1.X2 = width;
            // The horizontal line sits at three twenty-second parts of the height; for a height of
            // 550 that is 550 / 11 = 50, times 3 = 150, halved = 75.
            line1.Y1 = line1.Y2 = height / 11 * 3 / 2;

            //-----------設置垂直輔助線-----------
            line2.X1 = line2.X2 = width / 3 / 2;
            // The vertical line set above sits at one sixth of the width, for example 100 for a
            // width of 600, and spans the full height.
            line2.Y1 = 0;
            line2.Y2 = height;
        }

        public void SetGuideLineVisible(Boolean isVisible)
        {
            if (isVisible == false)
            {
                // Hidden, unlike Collapsed, keeps the lines' layout space, so showing them again
                // does not shift other content.
                line2.Visibility = line1.Visibility = Visibility.Hidden;
            }
            else
            {
                line2.Visibility = line1.Visibility = Visibility.Visible;
            }
        }

        private void MyImage_OnEditImageClick(object sender, StringEventArgs e)
        {
            //-----------傳送參數進編修視窗-----------
            MyImage btn = sender as MyImage;
            // The editor dialog is given the path carried by the event, and the edited result is
            // later written back into the slot that raised it.
            Dialog.dlg_Editor dlg = new Dialog.dlg_Editor(e.Value);
            {
                dlg.Owner = MyData.GetInstance().Window;
                // Only a true dialog result updates the slot; cancelling leaves the current image
                // unchanged.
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
            // The file is deleted before the slot is reset, so if File.Delete throws, the slot
            // still shows the old image.
            File.Delete(e.Value);
            btn.img_Source.Source = new BitmapImage(new Uri(@"pack://application:,,,/OrthodonticPhotoGallery;component/Image/cross_512.png")); //將其設回空白圖片
       }
    }
}
