/*
 * The states of a connection; Disconnected, as value 0, is the default.
 */
namespace SPAA05.Shared.DataSources
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }
}
