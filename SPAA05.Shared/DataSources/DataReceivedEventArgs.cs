/*
 * Event data that holds the bytes DataSource raises; the array is stored as given, not copied.
 */
using System;

namespace SPAA05.Shared.DataSources
{
    public class DataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; private set; }

        public DataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }
    }
}
