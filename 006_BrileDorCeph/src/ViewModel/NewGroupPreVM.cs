/*
 * Plain holder for one settable group-name string, with no logic of its own.
 */
namespace BrileDor.Ceph.ViewModel
{
    public class NewGroupPreVM
    {
        public string GroupName { get; set; }

        public NewGroupPreVM()
        {
        }
    }
}
