/*
 * Wraps a Windows Filtering Platform engine handle so the runtime closes it with FwpmEngineClose0
 * on dispose or finalization.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

#pragma warning disable CS8981, SA1300

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
    internal class FwpmEngineClose0SafeHandle : global::System.Runtime.InteropServices.SafeHandle
    {
        private static readonly nint INVALID_HANDLE_VALUE = new(-1);

        internal FwpmEngineClose0SafeHandle()
            : base(INVALID_HANDLE_VALUE, true)
        {
        }

        /// <summary>
        /// When ownsHandle is false, the runtime never releases the handle, so the caller keeps
        /// responsibility for closing it.
        /// </summary>
        internal FwpmEngineClose0SafeHandle(nint preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            this.SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Both -1 and 0 count as invalid, so ReleaseHandle is skipped for either value.
        /// </summary>
        public override bool IsInvalid => this.handle.ToInt64() is -1 or 0;

        protected override bool ReleaseHandle()
        {
            // Reports success only when the close call returns zero.
            return PInvoke.FwpmEngineClose0((FWPM_ENGINE_HANDLE)this.handle) == 0;
        }
    }
}
