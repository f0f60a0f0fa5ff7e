/*
 * Builds a native filter that matches one application's traffic on one local port, on top of the
 * base class's layer, action and weight. CreateNativeFilter copies ApplicationPath into an
 * unmanaged UTF-16 buffer, and the native filter refers to that buffer, so it must stay allocated
 * as long as the filter does. Dispose(true) frees that buffer, the interface name buffer and the
 * native filter, and then lets the base class run.
 */
using System;
using System.Runtime.InteropServices;
using NativeLanneDex;

namespace LanneDex
{
    public class WFPApplicationAndPortFilter : WFPFilter
    {
        private Int32 sourcePort;
        private String applicationPath;
        private IntPtr sourceInterfaceName;
        private IntPtr appPath;

        public Int32 SourcePort
        {
            set { this.sourcePort = value; }
            get { return this.sourcePort; }
        }

        public String ApplicationPath
        {
            set { this.applicationPath = value; }
            get { return this.applicationPath; }
        }

        protected IntPtr pSourceInterfaceName
        {
            set { this.sourceInterfaceName = value; }
            get { return this.sourceInterfaceName; }
        }
        protected IntPtr pApplicationPath
        {
            set { this.appPath = value; }
            get { return this.appPath; }
        }

        internal override unsafe UInt32 CreateNativeFilter()
        {
            base.CreateNativeFilter();
            pApplicationPath = Marshal.StringToHGlobalUni(applicationPath);
            // The port is cut to 16 bits in the default unchecked context, so 70000 becomes 4464.
            CWFPFilter.AddCondition(_pCWFPFilter, NativeMethods.FWPM_CONDITION_IP_LOCAL_PORT, NativeMethods.FWP_UINT16, (IntPtr)(UInt16)sourcePort);
            // Only the app-ID condition's status reaches the caller; the base and port steps
            // report nothing here.
            return CWFPFilter.AddAppIdCondition(_pCWFPFilter, (char*)pApplicationPath);
        }

        private unsafe void ReleaseResources()
        {
            Marshal.FreeHGlobal(sourceInterfaceName);
            sourceInterfaceName = IntPtr.Zero;
            Marshal.FreeHGlobal(appPath);
            appPath = IntPtr.Zero;
            // The pointer is nulled afterwards, so the base Dispose(true) that follows finds null
            // and skips a second delete.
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
