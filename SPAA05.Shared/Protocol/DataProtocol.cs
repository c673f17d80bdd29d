/*
 * Subclasses turn received bytes into lines. Attach subscribes to the source's DataReceived and
 * sends every chunk to AddToBuffer, which works on the shared _buffer. Dispatch and the On methods
 * report parsed lines through LineReceived and rejected bytes through BogusReceived. Write
 * serializes with escape left at true and sends the result to the attached source, so Attach has
 * to come before any Write.
 */
using System;
using System.Collections.Generic;
using SPAA05.Shared.DataSources;

namespace SPAA05.Shared.Protocol
{
    /// <summary>
    /// Buffers what an attached source receives, cuts it into lines of type T and writes lines to
    /// that source.
    /// </summary>
    public abstract class DataProtocol<T> where T : DataLine
    {
        protected readonly List<byte> _buffer = new List<byte>();
        private DataSource _source;

        public event EventHandler<T> LineReceived;
        public event EventHandler<List<byte>> BogusReceived;

        protected abstract void AddToBuffer(DataSource source, DataReceivedEventArgs e);

        protected abstract bool Dispatch(IEnumerable<byte> data);

        protected virtual void OnLineReceived(T line)
        {
            var handler = LineReceived;
            if (handler != null)
                handler(this, line);
        }

        protected virtual void OnBogusReceived(List<byte> data)
        {
            var handler = BogusReceived;
            if (handler != null)
                handler(this, data);
        }

        public void Attach(DataSource source)
        {
            _source = source;
            _source.DataReceived += (sender, e) => AddToBuffer(source, e);
        }

        public void Write(T line)
        {
            _source.Write(line.Serialize().ToArray());
        }
    }
}
