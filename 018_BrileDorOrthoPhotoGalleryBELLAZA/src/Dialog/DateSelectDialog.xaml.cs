/*
 * Modal date picker whose SelectedDate follows the calendar and whose OK button closes it with a
 * true dialog result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BrileDor.OrthoPhotoGalleryBELLAZA.Dialog
{
    /// <summary>
    /// Date picked on the calendar; today until one is picked.
    /// </summary>
    public partial class DateSelectDialog : Window
    {
        public DateTime SelectedDate { get; private set; } = DateTime.Today;

        public DateSelectDialog()
        {
            InitializeComponent();
        }

        private void onSelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives null, which resets SelectedDate to today instead of
            // keeping the last pick.
            SelectedDate = calendar.SelectedDate ?? DateTime.Today;
        }

        private void onOKClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
