/*
 * Event data carrying the byte array of a changed value, stored as given.
 */
using System;


namespace IXNOLIO.AMA.NativeTransport.GATT
{
    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }
}
