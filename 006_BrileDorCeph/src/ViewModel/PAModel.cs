/*
 * Plain row data for one image entry: a title, a scan-date string and a full file path.
 */
namespace BrileDor.Ceph.ViewModel
{
    public class PAModel
    {
        public string Title { get; set; }
        public string ScanDate { get; set; }
        public string Path { get; set; }
        public PAModel()
        {
        }
    }
}
