/*
 * Holds a patient's names, birthday and gender as plain strings that default to empty.
 */
namespace BrileDor.OrthoPhotoGalleryBELLAZA.DataAccess
{
    public class PatientInfo
    {
        public string FirstName = string.Empty;
        public string LastName = string.Empty;
        public string Birthday = string.Empty;
        public string Gender = string.Empty;

        public PatientInfo() { }

        public string ToString()
        {
            // Last and first names are joined with no separator.
            return "Name: " + this.LastName + this.FirstName + "\nBirthday: " + this.Birthday + "\nGender: " + this.Gender + "\n";
        }
    }
}
