/*
 * Event arguments carrying one string, set when constructed.
 */
using System;

namespace OrthodonticPhotoGallery.Method
{
    public class StringEventArgs : EventArgs
    {
        public string Value { get; private set; }

        public StringEventArgs(string value)
        {
            Value = value;
        }
    }
}
