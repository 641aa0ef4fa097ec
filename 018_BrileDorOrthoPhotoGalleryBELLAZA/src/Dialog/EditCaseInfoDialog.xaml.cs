/*
 * Shows a case's ID, patient names, gender, first visit date, birthday and description in an edit
 * window, copying them from a CaseXML only once, at construction. Clicking either date box opens a
 * modal date picker and writes its result back as text. IsRenewCase tells the caller, after the
 * window closes, whether the confirm button was used.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrileDor.OrthoPhotoGalleryBELLAZA.DataAccess;

namespace BrileDor.OrthoPhotoGalleryBELLAZA.Dialog
{
    /// <summary>
    /// Interaction logic for EditCaseInfoDialog.xaml
    /// </summary>
    public partial class EditCaseInfoDialog : Window
    {
        /// <summary>
        /// Only the confirm handler sets this true; callers read it after ShowDialog returns.
        /// </summary>
        public bool IsRenewCase { get; private set; }

        public EditCaseInfoDialog(CaseXML cXML)
        {
            InitializeComponent();

            this.idTB.Text = cXML.ID;
            this.fnTB.Text = cXML.Patient.FirstName;
            this.lnTB.Text = cXML.Patient.LastName;
            // Only the exact strings "Male" and "Female" select a button; any other value,
            // including empty, leaves both unchecked.
            if (cXML.Patient.Gender == "Male")
            {
                this.mCB.IsChecked = true;
                this.fCB.IsChecked = false;
            } else if(cXML.Patient.Gender == "Female")
            {
                this.mCB.IsChecked = false;
                this.fCB.IsChecked = true;
            } else
            {
                this.mCB.IsChecked = false;
                this.fCB.IsChecked = false;
            }

            this.fvTB.Text = cXML.FirstVisitDate;
            this.bTB.Text = cXML.Patient.Birthday;
            this.descTB.Text = cXML.Description;

            // Closing through the title bar leaves this false, so it counts as cancel.
            this.IsRenewCase = false;
        }

        private void onFVDateMouseDown(object sender, MouseButtonEventArgs e)
        {
            DateSelectDialog _dsd = new DateSelectDialog();
            _dsd.Owner = this;
            _dsd.ShowDialog();

            // SelectedDate is read however the picker closed; 5 March 2021 becomes "2021-03-05".
            this.fvTB.Text = _dsd.SelectedDate.ToString("yyyy-MM-dd");
        }

        private void onBDDateMouseDown(object sender, MouseButtonEventArgs e)
        {
            DateSelectDialog _dsd = new DateSelectDialog();
            _dsd.Owner = this;
            _dsd.ShowDialog();

            // Birthday is filled the same way as the first visit date.
            this.bTB.Text = _dsd.SelectedDate.ToString("yyyy-MM-dd");
        }

        private void onCancelCliced(object sender, RoutedEventArgs e)
        {
            this.IsRenewCase = false;
            this.Close();
        }

        private void onComfirmCliced(object sender, RoutedEventArgs e)
        {
            this.IsRenewCase = true;
            this.Close();
        }
    }
}
