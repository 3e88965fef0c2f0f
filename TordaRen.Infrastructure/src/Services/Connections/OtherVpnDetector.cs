/*
 * Reports whether another VPN looks active by running two checks in parallel on the thread pool
 * and returning true if either finds one. The adapter check keeps adapters of tunnel type or type
 * IfTypePropVirtual that are up and whose Id is not the build's IKEv2 adapter GUID, and passes
 * them to HasActiveRoutes. The dial-up check enumerates connections through rasapi32, growing its
 * buffer once if needed, and looks for device type "vpn".
 */
using TordaRen.Core.Interfaces.Connections;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using TordaRen.Build.Variables;

namespace TordaRen.Infrastructure.Services.Connections
{
    public sealed partial class OtherVpnDetector : IOtherVpnDetector
    {
        private const int IfTypePropVirtual = 53;    
        
        //DllImport to have information about rasapi32.dll
        [DllImport("rasapi32.dll", EntryPoint = "RasEnumConnectionsW", CharSet=CharSet.Unicode)]
        private static extern int RasEnumConnections([In, Out] RASCONN[] lpRasConn, ref int lpCb, ref int lpConnections);
        
        /// <summary>
        /// Both checks always run to completion. The token only reaches Task.Run, so a token
        /// cancelled before either check starts makes the await throw.
        /// </summary>
        public async Task<bool> VpnDetected(CancellationToken ct = default)
        {
            var results = await Task.WhenAll([
                Task.Run(CheckNetworkInterfaces, ct), 
                Task.Run(CheckRasConnections, ct)
            ]);
            return results[0] || results[1];
        }

        private static bool CheckNetworkInterfaces() =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => 
                    x.NetworkInterfaceType is NetworkInterfaceType.Tunnel || 
                    x.NetworkInterfaceType == (NetworkInterfaceType)IfTypePropVirtual)
                .Where(x => x.OperationalStatus == OperationalStatus.Up)
                .Where(x => 
                    !Guid.TryParse(x.Id, out var guid) ||  // adapters without a valid GUID are not IKEv2 — let through
                    guid != BuildConfig.Ikev2AdapterGuid
                )
                .Any(HasActiveRoutes);
        
        private static bool CheckRasConnections()
        {
            // Every RASCONN element must carry its own size in dwSize. cb2 is the buffer size in
            // bytes, passed in and returned, and ret receives the connection count.
            var cb = Marshal.SizeOf<RASCONN>();
            var cb2 = cb;
            var ret = 0;
            var arrRasConn = new RASCONN[1];
            arrRasConn[0].dwSize = cb;
        
            //Get the required length
            var resultCode = RasEnumConnections(arrRasConn, ref cb2, ref ret);
            // On result 603 the code reads cb2 as the byte count required and reallocates. For
            // example, cb2 equal to 3 * cb gives a 3-element array.
            if (resultCode == 603)
            {
                arrRasConn = new RASCONN[cb2 / cb];
                for (var i = 0; i < arrRasConn.Length; ++i) 
                    arrRasConn[i].dwSize = cb;
                // Resets the size to the new buffer's byte count, because the first call overwrote
                // cb2.
                cb2 = arrRasConn.Length * cb;

                resultCode = RasEnumConnections(arrRasConn, ref cb2, ref ret);
            }
            if (resultCode == 0)
            {
                // Only the first ret entries were filled in; the device type is compared
                // case-insensitively.
                return arrRasConn.Take(ret).Any(x => x.szDeviceType.Equals("vpn", StringComparison.OrdinalIgnoreCase));
            }

            // Any other result code, including a failed second call, counts as no VPN.
            return false;
        }
        
        /// <summary>
        /// Pack = 4 and the fixed string sizes set the marshalled layout that the native call
        /// writes into, so field order and sizes must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        private struct RASCONN
        {
            public int dwSize;
            private long _hrasconn;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
            private string _entryName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
            public string szDeviceType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
            private string _deviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            private string _phonebook;
            private int _subEntryId;
            private Guid _guidEntry;
            private int _flags;
            private long _luid;
            private Guid _guidCorrelationId;
        }
    }
}
