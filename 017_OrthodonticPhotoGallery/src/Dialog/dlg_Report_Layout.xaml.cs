/*
 * Lets the user pick a report layout from a list and, for the agreement layout, enter case
 * details. The OK handler turns the list index into a LayoutFormat, and the caller then reads the
 * result properties.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OrthodonticPhotoGallery.Dialog
{
    /// <summary>
    /// dlg_Report_Layout.xaml 的互動邏輯
    /// </summary>
    public partial class dlg_Report_Layout : Window
    {
        /// <summary>
        /// Values follow the order of the list items, because the OK handler casts the selected
        /// index straight to this enum.
        /// </summary>
        public enum LayoutFormat
        {
            AGREEMENT = 0, // 病友同意書
            INTRA_3 = 1, // 口內照3張
            INTRA_4 = 2, // 口內照4張
            INTRA_5 = 3, // 口內照5張
            EXTRA_1 = 4, // 口外照(正面笑)
            EXTRA_2 = 5, // 口外照(正面平靜)
            EXTRA_3 = 6, // 口外側面(側面笑)
            EXTRA_4 = 7, // 口外側面(側面平靜)
            EXTRA_5 = 8, // 口外照(側面笑)
            EXTRA_6 = 9, // 口外照(側面平靜)
            BELLAZA = 10,
            UNKNOWN = 11
        };

        public dlg_Report_Layout()
        {
            InitializeComponent();

            SelectedLayout = LayoutFormat.UNKNOWN;
            LayoutName = string.Empty;
            caseInfoPanel.Visibility = Visibility.Collapsed;
        }

        public LayoutFormat SelectedLayout { get; private set; }
        public string Doctor { get; private set; }
        public string medicalNo { get; private set; }
        public string MainCC { get; private set; }

        private void onOKButtonClicked(object sender, RoutedEventArgs e)
        {
            // With nothing selected, SelectedLayout stays UNKNOWN and LayoutName stays empty.
            if (formatLB.SelectedIndex != -1)
            {
                // Index 0 gives AGREEMENT, 10 gives BELLAZA.
                SelectedLayout = (LayoutFormat)Enum.ToObject(typeof(LayoutFormat), formatLB.SelectedIndex);
                Console.WriteLine("index: " + formatLB.SelectedIndex + ". content is " + formatLB.SelectedItem);
                Console.WriteLine("Enum is " + SelectedLayout.ToString());

                LayoutName = ((formatLB.SelectedItem as ListBoxItem).Content.ToString());

                // The case fields are copied only for the agreement layout; for other layouts
                // Doctor, medicalNo and MainCC keep their values.
                if (SelectedLayout == LayoutFormat.AGREEMENT)
                {
                    this.medicalNo = mNoTB.Text;
                    this.Doctor = doctorTB.Text;
                    this.MainCC = mainCCTB.Text;
                }
            }

            Close();
        }

        public string LayoutName { get; private set; }

        private void onSelectedChanged(object sender, SelectionChangedEventArgs e)
        {
            // The case panel appears only when the selected item's text contains 告知同意書.
            if (formatLB.SelectedItem.ToString().Contains("告知同意書"))
                this.caseInfoPanel.Visibility = Visibility.Visible;
            else
                this.caseInfoPanel.Visibility = Visibility.Collapsed;
        }
    }
}
