/*
 * Three immutable event argument types, each carrying one value given at construction: a bool, a
 * string or a double.
 */
using System;

namespace Orthodontic_Archiving.Methods
{
    public class BoolEventArgs : EventArgs
    {
        public BoolEventArgs(bool value) { Value = value; }
        public bool Value { get; }
    }

    public class StringEventArgs : EventArgs
    {
        public StringEventArgs(string value) { Value = value; }
        public string Value { get; }
    }

    public class DoubleEventArgs : EventArgs
    {
        public DoubleEventArgs(double value) { Value = value; }
        public double Value { get; }
    }
}
