using System.Collections.Generic;

namespace SPAA05.Shared.Protocol
{
    /// <summary>
    /// One line of a protocol, as it goes on the wire.
    /// </summary>
    public abstract class DataLine
    {
        public abstract List<byte> Serialize(bool escape = true);

        public abstract bool Parse(List<byte> data);
    }
}
