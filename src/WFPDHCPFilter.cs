using System;
using System.Runtime.InteropServices;
using NativeLanneDex;

namespace LanneDex
{
    /// <summary>
    /// Adds no match fields of its own; only the interface name buffer sits beside the native
    /// filter.
    /// </summary>
    public class WFPDHCPFilter : WFPFilter
    {
        private IntPtr sourceInterfaceName;

        protected IntPtr pSourceInterfaceName
        {
            set { this.sourceInterfaceName = value; }
            get { return this.sourceInterfaceName; }
        }

        private unsafe void ReleaseResources()
        {
            // Freeing a zero handle is allowed, so a never-set interface name is fine here.
            Marshal.FreeHGlobal(sourceInterfaceName);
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
                // Base Dispose(true) runs even if the release above throws.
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
