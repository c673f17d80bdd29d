// Stand-in for the vendor's MylapsSDK (not served by any registry): the objects X2Connection and
// the tracker read, with only the members they read. Items arrive as JSON from the X2 server.
namespace MylapsSDK.Objects
{
    public class Competitor
    {
        public uint ID { get; set; }
        public uint MainTransponder { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Number { get; set; }
    }

    public class Passing
    {
        public uint LoopID { get; set; }
        public uint TransponderID { get; set; }
    }

    public class Decoder
    {
        public uint ID { get; set; }
    }

    public class Transponder
    {
        public uint ID { get; set; }
    }

    public class SequenceSegment
    {
        public uint ID { get; set; }
    }

    public class Loop
    {
    }

    public class Segment
    {
    }

    public class SystemSetup
    {
    }

    public class TrackSolution
    {
    }

    public class Sector
    {
    }

    public class DecoderStatus
    {
    }

    public class LoopTrigger
    {
    }

    public class AvailableAppliance
    {
    }
}
