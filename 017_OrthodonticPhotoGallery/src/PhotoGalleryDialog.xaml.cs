/*
 * Window for one case. It registers itself as the shared dialog owner, maps each photo key to a
 * jpg path in the case folder, and puts six gallery views into tabs. Each tab's Tag keeps that
 * gallery's load delegate and, where the gallery has one, its guide line switch. Selecting a tab
 * reloads that gallery from the shared path map and applies the guide line check box.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OrthodonticPhotoGallery.Dialog;
using OrthodonticPhotoGallery.Method;
using OrthodonticPhotoGallery.Viewer;

namespace OrthodonticPhotoGallery
{
    /// <summary>
    /// Shows one case's photos in every gallery layout. Each photo is the file "key.jpg" in the case
    /// folder; a slot whose file is missing shows the cross and gets its file when edited and saved.
    /// </summary>
    public partial class PhotoGalleryDialog : Window
    {
        public static readonly string[] Keys = { "ff", "ffs", "fs", "fp", "fsl", "fpl", "ou", "ol", "ir", "ic", "il", "e1u", "e1d", "e2u", "e2d", "ceph", "pano" };

        private readonly Dictionary<string, string> picList;

        public PhotoGalleryDialog(string clinic, string doctor, string patient, string caseFolder, string gender, string birthday, string indication, string id)
        {
            InitializeComponent();
            // Registered in the shared singleton so the galleries' dialogs can use this window as
            // owner.
            MyData.GetInstance().Window = this;
            Title = id + " " + patient;
            tb_CaseInfo.Text = string.Join("   ", id, patient, gender, birthday, indication);
            // A path is built for every key whether or not its file exists: key ceph maps to
            // ceph.jpg in the case folder.
            picList = Keys.ToDictionary(k => k, k => Path.Combine(caseFolder, k + ".jpg"));

            var g323 = new Gallery323(clinic, doctor, patient);
            var g423 = new Gallery423(clinic, doctor, patient);
            var g5 = new Gallery5(clinic, doctor, patient);
            var g623 = new Gallery623(clinic, doctor, patient);
            addTab("3-2-3", g323, g323.LoadImage, g323.SetGuideLineVisible);
            addTab("4-2-3", g423, g423.LoadImage, g423.SetGuideLineVisible);
            addTab("5", g5, g5.LoadImage, g5.SetGuideLineVisible);
            addTab("6-2-3", g623, g623.LoadImage, g623.SetGuideLineVisible);
            var bellaza = new GalleryBELLAZA(clinic, doctor, patient);
            // These two galleries have no guide lines, so their switch is null and the ?.Invoke
            // calls skip them.
            addTab("BELLAZA", bellaza, bellaza.LoadImage, null);
            var xray = new GalleryXRay(clinic, doctor, patient);
            addTab("X-Ray", xray, xray.LoadImage, null);
            tc_Gallery.SelectedIndex = 0;
        }

        private class GalleryTab
        {
            public System.Action<Dictionary<string, string>> Load;
            public System.Action<bool> SetGuideLine;
        }

        private void addTab(string header, UIElement gallery, System.Action<Dictionary<string, string>> load, System.Action<bool> setGuideLine)
        {
            tc_Gallery.Items.Add(new TabItem { Header = header, Content = gallery, Tag = new GalleryTab { Load = load, SetGuideLine = setGuideLine } });
        }

        public void SetLanguage(CultureInfo ci)
        {
            MyData.GetInstance().CurrentCultureInfo = ci;
        }

        /// <summary>
        /// The shown layout reloads its photos, so edits made in another layout appear.
        /// </summary>
        private void tc_Gallery_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from controls inside the tabs, so events not raised by
            // this tab control are ignored.
            if (e.OriginalSource != tc_Gallery || !(tc_Gallery.SelectedItem is TabItem tab))
                return;
            var g = (GalleryTab)tab.Tag;
            g.Load(picList);
            g.SetGuideLine?.Invoke(cb_GuideLine.IsChecked == true);
        }

        private void cb_GuideLine_Changed(object sender, RoutedEventArgs e)
        {
            // Only the shown tab is switched; the other tabs pick up the state when they are
            // selected.
            if (tc_Gallery?.SelectedItem is TabItem tab)
                ((GalleryTab)tab.Tag).SetGuideLine?.Invoke(cb_GuideLine.IsChecked == true);
        }

        private void btn_ReportLayout_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new dlg_Report_Layout { Owner = this };
            dlg.ShowDialog();
            // Any layout other than UNKNOWN appends its name to the case line, and each later
            // choice appends again.
            if (dlg.SelectedLayout != dlg_Report_Layout.LayoutFormat.UNKNOWN)
                tb_CaseInfo.Text += "   " + dlg.LayoutName;
        }
    }
}
