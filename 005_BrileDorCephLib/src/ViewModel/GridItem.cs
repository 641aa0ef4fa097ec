/*
 * Holds a named value for one grid row and raises a notification when the value is replaced. The
 * measurement constructor formats the value to one decimal with its unit, so 12.345 and "mm" give
 * "12.3 mm". It then subscribes to the measurement, so the text is rebuilt whenever that
 * measurement reports a change.
 */
using BrileDor.CephLib.Model;

namespace BrileDor.CephLib.ViewModel
{
    public class GridItem : BrileDor.Tools.CommonBase
    {
        public string Name { get; set; }
        object val = null;
        public object Values
        {
            get
            {
                return val;
            }
            set
            {
                if (val != value)
                {
                    val = value;
                    this.NotifyPropertyChanged("Values");
                }
            }
        }

        /// <summary>
        /// Mean and SD are plain properties and raise no notification when set.
        /// </summary>
        public object Mean { get; set; }
        public object SD { get; set; }

        public GridItem(string name, object val)
        {
            this.Name = name;
            this.Values = val;
        }

        public GridItem(string name, IMeasurement lm)
        {
            this.Name = name;
            this.Values = string.Format(string.Format("{0:0.0} {1}", lm.Value, lm.Unit));
            lm.PropertyChanged += this.MeasurementChanged;
        }

        private void MeasurementChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(sender is IMeasurement)
                this.Values = string.Format("{0:0.0} {1}", (sender as IMeasurement).Value ,(sender as IMeasurement).Unit);
            // Raised even when the sender isn't an IMeasurement and Values stayed the same.
            NotifyPropertyChanged("Values");
        }
    }
}
