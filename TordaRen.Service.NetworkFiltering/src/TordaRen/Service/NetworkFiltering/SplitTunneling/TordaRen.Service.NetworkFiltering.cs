/*
 * Holds seven fixed GUID values as static readonly fields, which the Guid constructor parses from
 * brace-wrapped strings during static initialization.
 */
using System;

namespace TordaRen.Service.NetworkFiltering.SplitTunneling
{
    public static class SplitTunnelingCalloutIds
    {
        public static readonly Guid BindRedirectV4 = new("{B6E1C7E3-4A29-48BB-A5E7-2D2FB5E1C3A4}");

        public static readonly Guid BindRedirectV6 = new("{C7F2D8F4-5B3A-4C9C-B6F8-3E3FC6F2D4B5}");

        public static readonly Guid ConnectRedirectV4 = new("{D8E3F9A0-6B5C-4D2E-B7F1-4E5D6C7B8E9F}");

        public static readonly Guid ConnectRedirectV6 = new("{11738764-30C7-4594-9670-795C58244FD0}");

        /// <summary>
        /// Unlike the bind and connect pairs above, this and the two IDs below have only a V4
        /// field.
        /// </summary>
        public static readonly Guid DnsProtectV4 = new("{A1B2C3D4-E5F6-7A8B-C9D0-1E2F3A4B5C6D}");

        public static readonly Guid FlowEstablishedV4 = new("{C3A4B5D6-E7F8-4A9B-B0C1-D2E3F4A5B6C7}");

        public static readonly Guid OutboundTransportV4 = new("{D4B5C6E7-F8A9-4BAC-C1D2-E3F4A5B6C7D8}");
    }
}
