// Stand-in for the vendor's MylapsSDK (not served by any registry): the enums X2Connection uses.
namespace MylapsSDK.MylapsSDKLibrary
{
    public enum MDP_NOTIFY_TYPE
    {
        NOTIFY_ADD,
        NOTIFY_LIST,
        NOTIFY_CHANGE
    }

    public enum CONNECTIONSTATE
    {
        NoConnection,
        Connecting,
        Connected,
        Disconnected,
        Unreachable,
        AutoReconnect,
        ConnectFailed
    }

    public enum MTAOBJECTDATA
    {
        DECODERS,
        LOOPS,
        COMPETITORS,
        SEGMENTS,
        SECTORS,
        SEQUENCESEGMENTS,
        STATUSDESCRIPTIONS,
        TRACKLOOPS,
        TRACKSOLUTIONS,
        TRANSPONDERS
    }

    public enum MTAEVENTDATA
    {
        DECODER_STATUS,
        LOOPTRIGGER,
        PASSINGS,
        STATUSDESCRIPTIONS
    }
}
