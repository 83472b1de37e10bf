/*
 * Tags that identify each message subclass; each subclass constructor sets its own.
 */
namespace Vepa.Shared.Networking
{
    public enum PacketType
    {
        VepaRequest,
        VepaResponse,
        ListRequest,
        ListResponse,
    }
}
