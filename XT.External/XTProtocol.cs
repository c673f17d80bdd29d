/*
 * Splits received bytes into frames at each separator byte and parses each non-empty frame into a
 * line, raising the line event or the bogus event.
 */
using System.Collections.Generic;
using System.Linq;
using SPAA05.Shared.DataSources;
using SPAA05.Shared.Protocol;
using XT.Shared;

namespace XT.External
{
    internal class XTProtocol : DataProtocol<XTLine> { 
        public const byte Separator = 0x01;

        /// <summary>
        /// The buffer keeps its bytes between calls, so a frame split across two receives is
        /// joined.
        /// </summary>
        protected override void AddToBuffer(DataSource o, DataReceivedEventArgs e)
        {
            foreach (byte b in e.Data)
            {
                    if (b == Separator)
                    {
                        Dispatch(_buffer);
                        _buffer.Clear();
                    }
                    else
                    {
                        _buffer.Add(b);
                    }
            }
        }

        protected override bool Dispatch(IEnumerable<byte> data)
        {
            var byteSet = data as IList<byte> ?? data.ToList();
            // Two separators in a row, as in the leading byte of a serialized line, give an empty
            // frame, which is skipped.
            if (!byteSet.Any()) return false;
            var line = XTLine.ParseLine(byteSet.ToList());
            if (line != null)
                OnLineReceived(line);
            else
                OnBogusReceived(byteSet.ToList());
            return true;
        }
    }
}
