/*
 * Builds a native filter that matches one local port on the base class's layer, action and weight.
 * Dispose(true) frees the interface name buffer and the native filter, nulling both, and then runs
 * the base Dispose, which skips the already-null native pointer.
 */
using System;
using System.Runtime.InteropServices;
using NativeLanneDex;

namespace LanneDex
{
    public class WFPPortFilter : WFPFilter
    {
        private Int32 sourcePort;

        public Int32 SourcePort
        {
            set { this.sourcePort = value; }
            get { return this.sourcePort; }
        }

        private IntPtr sourceInterfaceName;

        protected IntPtr pSourceInterfaceName
        {
            set { this.sourceInterfaceName = value; }
            get { return this.sourceInterfaceName; }
        }

        internal override unsafe UInt32 CreateNativeFilter()
        {
            base.CreateNativeFilter();
            // SourcePort is cut to 16 bits, so 65536 becomes 0 and 70000 becomes 4464; 0 is
            // returned whatever this call reports.
            CWFPFilter.AddCondition(_pCWFPFilter, NativeMethods.FWPM_CONDITION_IP_LOCAL_PORT, NativeMethods.FWP_UINT16, (IntPtr)(UInt16)sourcePort);
            return 0;
        }

        private unsafe void ReleaseResources()
        {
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
                // The finally block makes the base Dispose run even if native cleanup throws.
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
