/*
 * Builds a native filter for DHCP client exchanges by adding protocol and port conditions to the
 * base filter, which keeps the base direction, action and weight. Dispose(true) frees the
 * interface name buffer and the native filter, then lets the base class run, which finds the
 * pointer already null.
 */
using System;
using System.Runtime.InteropServices;
using NativeLanneDex;
using static NativeLanneDex.NativeMethods;

namespace LanneDex
{
    public class WFPDHCPFilter : WFPFilter
    {
        private IntPtr sourceInterfaceName;

        protected IntPtr pSourceInterfaceName
        {
            set { this.sourceInterfaceName = value; }
            get { return this.sourceInterfaceName; }
        }

        // DHCP client traffic: UDP from port 68 to port 67.
        internal override unsafe UInt32 CreateNativeFilter()
        {
            base.CreateNativeFilter();
            CWFPFilter.AddCondition(_pCWFPFilter, FWPM_CONDITION_IP_PROTOCOL, FWP_UINT8, (IntPtr)17);
            CWFPFilter.AddCondition(_pCWFPFilter, FWPM_CONDITION_IP_LOCAL_PORT, FWP_UINT16, (IntPtr)68);
            CWFPFilter.AddCondition(_pCWFPFilter, FWPM_CONDITION_IP_REMOTE_PORT, FWP_UINT16, (IntPtr)67);
            // Zero is returned whatever the condition calls did, so callers see success once the
            // base filter exists.
            return 0;
        }

        private unsafe void ReleaseResources()
        {
            // FreeHGlobal does nothing for IntPtr.Zero, so this step is harmless when no interface
            // name was ever assigned.
            Marshal.FreeHGlobal(sourceInterfaceName);
            sourceInterfaceName = IntPtr.Zero;
            if (_pCWFPFilter != null)
            {
                CWFPFilter.FilterCleanup(_pCWFPFilter);
                CWFPFilter.delete(_pCWFPFilter);
            }
            _pCWFPFilter = null;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool bDisposing)
        {
            if (!bDisposing)
            {
                base.Dispose(false);
            }
            else
            {
                try
                {
                    ReleaseResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
        }
    }
}
