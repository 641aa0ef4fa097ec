namespace BrileDor.Ceph.ViewModel
{
    /// <summary>A measurement of the chosen method, listed by name.</summary>
    public class ViewMeasurementClass
    {
        public string Name { get; set; }
    }
}
