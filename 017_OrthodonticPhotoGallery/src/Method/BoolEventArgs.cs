/*
 * Event arguments carrying one bool, set when constructed.
 */
using System;

namespace OrthodonticPhotoGallery.Method
{
    public class BoolEventArgs : EventArgs
    {
        public bool Value { get; private set; }

        public BoolEventArgs(bool value)
        {
            Value = value;
        }
    }
}
