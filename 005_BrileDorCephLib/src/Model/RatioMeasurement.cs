/*
 * Two measurements derived from other measurements, both computing Value on each read. Whenever a
 * source measurement raises any PropertyChanged, they announce their own Value as changed.
 */
using BrileDor.Tools;

namespace BrileDor.CephLib.Model
{
    public class RatioMeasurement: CommonBase, IMeasurement
    {
        public RatioMeasurement(IMeasurement mea1, IMeasurement mea2, float mean, float sd)
        {
            Mean = mean;
            SD = sd;
            this.mea1 = mea1;
            this.mea1.PropertyChanged += OnValueChanged;
            this.mea2 = mea2;
            this.mea2.PropertyChanged += OnValueChanged;
        }
        private IMeasurement mea1;
        private IMeasurement mea2;

        private void OnValueChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("Value");
        }

        #region IMeasurement Members

        public string Unit
        {
            get { return "%"; }
        }

        public double Value
        {
            // Example: 45 over 90 gives 50 (%). If mea2.Value is 0 the result is infinity or NaN,
            // not an exception.
            get { return 100 * mea1.Value / mea2.Value; }
        }

        public float Mean { get; }
        public float SD { get; }

        #endregion
    }

    public class RelativeValueMeasurement: CommonBase, IMeasurement
    {
        public RelativeValueMeasurement(IMeasurement mea1, IMeasurement mea2, float mean, float sd)
        {
            Mean = mean;
            SD = sd;
            this.mea1 = mea1;
            this.mea1.PropertyChanged += OnValueChanged;
            this.mea2 = mea2;
            this.mea2.PropertyChanged += OnValueChanged;
        }
        private IMeasurement mea1;
        private IMeasurement mea2;

        private void OnValueChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("Value");
        }

        #region IMeasurement Members

        public double Value
        {
            // Example: 82 minus 80 gives 2, in the unit of the first measurement.
            get { return mea1.Value - mea2.Value; }
        }

        public string Unit
        {
            get { return mea1.Unit; }
        }

        public float Mean { get; }
        public float SD { get; }

        #endregion
    }
}
