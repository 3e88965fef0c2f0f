using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.Ndis;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.Security;
using Windows.Win32.System.Rpc;

#pragma warning disable CS8981, SA1300

namespace Windows.Win32
{
    /// <summary>
    /// fwpuclnt.dll and iphlpapi.dll functions, and the WFP layer and condition keys (fwpmu.h) this project uses.
    /// </summary>
    internal static unsafe partial class PInvoke
    {
        internal static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
        internal static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
        internal static readonly Guid FWPM_LAYER_ALE_BIND_REDIRECT_V4 = new("66978cad-c704-42ac-86ac-7c1a231bd253");
        internal static readonly Guid FWPM_LAYER_ALE_BIND_REDIRECT_V6 = new("bef02c9c-606b-4536-8c26-1c2fc7b631d4");
        internal static readonly Guid FWPM_LAYER_ALE_CONNECT_REDIRECT_V4 = new("c6e63c8c-b784-4562-aa7d-0a67cfcaf9a3");
        internal static readonly Guid FWPM_LAYER_ALE_CONNECT_REDIRECT_V6 = new("587e54a7-8046-42ba-a0aa-b716250fc7fd");
        internal static readonly Guid FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4 = new("af80470a-5596-4c13-9992-539e6fe57967");
        internal static readonly Guid FWPM_LAYER_OUTBOUND_TRANSPORT_V4 = new("09e61aea-d214-46e2-9b21-b26b0b2f28c8");

        internal static readonly Guid FWPM_CONDITION_ALE_APP_ID = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
        internal static readonly Guid FWPM_CONDITION_FLAGS = new("632ce23b-5167-435c-86d7-e903684aa80c");
        internal static readonly Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
        internal static readonly Guid FWPM_CONDITION_IP_PROTOCOL = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
        internal static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
        internal static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");

        [DllImport("fwpuclnt.dll", ExactSpelling = true, EntryPoint = "FwpmEngineOpen0")]
        private static extern uint FwpmEngineOpen0(char* serverName, uint authnService, SEC_WINNT_AUTH_IDENTITY_W* authIdentity, FWPM_SESSION0* session, FWPM_ENGINE_HANDLE* engineHandle);

        internal static uint FwpmEngineOpen0(uint authnService, SEC_WINNT_AUTH_IDENTITY_W* authIdentity, in FWPM_SESSION0 session, out FwpmEngineClose0SafeHandle engineHandle)
        {
            FWPM_ENGINE_HANDLE handle;
            uint result;
            fixed (FWPM_SESSION0* pSession = &session)
            {
                result = FwpmEngineOpen0(null, authnService, authIdentity, pSession, &handle);
            }
            engineHandle = new FwpmEngineClose0SafeHandle((nint)handle.Value);
            return result;
        }

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmEngineClose0(FWPM_ENGINE_HANDLE engineHandle);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmProviderAdd0(SafeHandle engineHandle, in FWPM_PROVIDER0 provider, PSECURITY_DESCRIPTOR sd);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmSubLayerAdd0(SafeHandle engineHandle, in FWPM_SUBLAYER0 subLayer, PSECURITY_DESCRIPTOR sd);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmCalloutAdd0(SafeHandle engineHandle, in FWPM_CALLOUT0 callout, PSECURITY_DESCRIPTOR sd, out uint id);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmProviderContextAdd0(SafeHandle engineHandle, in FWPM_PROVIDER_CONTEXT0 providerContext, PSECURITY_DESCRIPTOR sd, out ulong id);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmProviderContextDeleteByKey0(SafeHandle engineHandle, in Guid key);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmFilterAdd0(SafeHandle engineHandle, in FWPM_FILTER0 filter, PSECURITY_DESCRIPTOR sd, out ulong id);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmFilterDeleteByKey0(SafeHandle engineHandle, in Guid key);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmFilterCreateEnumHandle0(SafeHandle engineHandle, void* enumTemplate, out FWPM_FILTER_ENUM_HANDLE enumHandle);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmFilterEnum0(SafeHandle engineHandle, FWPM_FILTER_ENUM_HANDLE enumHandle, uint numEntriesRequested, out FWPM_FILTER0** entries, out uint numEntriesReturned);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern uint FwpmFilterDestroyEnumHandle0(FWPM_ENGINE_HANDLE engineHandle, FWPM_FILTER_ENUM_HANDLE enumHandle);

        [DllImport("fwpuclnt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern uint FwpmGetAppIdFromFileName0(string fileName, out FWP_BYTE_BLOB* appId);

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        internal static extern void FwpmFreeMemory0(ref void* p);

        [DllImport("IPHLPAPI.dll", ExactSpelling = true)]
        internal static extern WIN32_ERROR ConvertInterfaceIndexToLuid(uint InterfaceIndex, out NET_LUID_LH InterfaceLuid);
    }
}
