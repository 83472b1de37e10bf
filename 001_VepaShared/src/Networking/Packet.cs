/*
 * Message classes for two request/response exchanges: listing the available versions, and fetching
 * the PDF record for one version. Each subclass constructor sets Type to match its class, so a
 * receiver can tell messages apart by that tag.
 */
using System;
using System.Collections.Generic;

namespace Vepa.Shared.Networking
{
    public class Packet
    {
        public PacketType Type;

        public Packet() { }
    }

    public class ListRequest : Packet
    {
        public ListRequest()
        {
            Type = PacketType.ListRequest;
        }
    }

    public class ListResponse : Packet
    {
        public VepaInfo[] List;
        public ListResponse()
        {
            Type = PacketType.ListResponse;
        }
    }

    public class VepaResponse : Packet
    {
        public VepaPDF Vepa;

        public VepaResponse()
        {
            Type = PacketType.VepaResponse;
        }
    }

    public class VepaRequest : Packet
    {
        public int Version;

        public VepaRequest()
        {
            Type = PacketType.VepaRequest;
        }
    }
}
