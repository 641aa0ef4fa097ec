/*
 * Plain settings holder for scan device values, returned per clinic by IConnectToDB.GetClinicData.
 * PixelSpacing defaults to 1.0, ClinicName to an empty string, and FDD, FOD and Magnification to
 * 0. Nothing here raises notifications.
 */
namespace BrileDor.CephLib.Model
{
    public class ScanDeviceParameters
    {
        public ScanDeviceParameters()
        {
        }

        private double pixelSpacing = 1.0;
        public double PixelSpacing
        {
            get
            {
                return pixelSpacing;
            }
            set
            {
                pixelSpacing = value;
            }
        }

        private string clinicName = string.Empty;
        public string ClinicName
        {
            get
            {
                return clinicName;
            }
            set
            {
                clinicName = value;
            }
        }

        public int FDD { get; set; }
        public int FOD { get; set; }
        public double Magnification { get; set; }
    }
}
