/*
 * Builds a Windows Filtering Platform filter that permits UDP traffic to or from one remote port.
 * The action is always Permit with no flags. Key, layer, display data and weight go straight to
 * the base filter. GetConditions turns the stored port into the match conditions.
 */
using System.Net.Sockets;
using static Vanara.PInvoke.FwpUClnt;

namespace TordaRen.Service.NetworkFiltering.Models.Filters
{
    internal sealed class PermitRemoteUdpPortFilter(Guid key, Guid layerKey, 
        DisplayData displayData, byte weight, ushort port) : Filter(key, layerKey, 
        displayData, FilterAction.Permit, FilterFlags.None, weight)
    {
        private readonly ushort _port = port;

        public override FWPM_FILTER_CONDITION0[] GetConditions()
        {
            var protocolItem = new FWPM_FILTER_CONDITION0
            {
                conditionValue = new FWP_CONDITION_VALUE0
                {
                    type = FWP_DATA_TYPE.FWP_UINT8,
                    uint8 = (byte)ProtocolType.Udp
                },
                fieldKey = FWPM_CONDITION_IP_PROTOCOL,
                matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL
            };
            var remotePortItem = new FWPM_FILTER_CONDITION0
            {
                conditionValue = new FWP_CONDITION_VALUE0
                {
                    type = FWP_DATA_TYPE.FWP_UINT16,
                    uint16 = _port,
                },
                fieldKey = FWPM_CONDITION_IP_REMOTE_PORT,
                matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL
            };

            // The engine ANDs conditions on different fields, so traffic matches only if it is UDP
            // and uses this remote port.
            return [protocolItem, remotePortItem];
        }
    }
}
