using System;

namespace SPAA05.Shared.DataSources
{
    /// <summary>
    /// A source and sink of bytes: what arrives is raised as DataReceived, Write sends bytes out.
    /// </summary>
    public abstract class DataSource
    {
        public event EventHandler<DataReceivedEventArgs> DataReceived;

        public abstract void Write(byte[] data);

        protected virtual void OnDataReceived(byte[] data)
        {
            var handler = DataReceived;
            if (handler != null)
                handler(this, new DataReceivedEventArgs(data));
        }
    }
}
