/*
 * Builds a native filter that matches traffic from one application, named by ApplicationPath, on
 * the base class's layer, action and weight. CreateNativeFilter marshals the path to an unmanaged
 * UTF-16 buffer. Dispose(true) frees that buffer and the native filter, and then hands over to the
 * base class.
 */
using System;
using System.Runtime.InteropServices;
using NativeLanneDex;

namespace LanneDex
{
    public class WFPApplicationFilter : WFPFilter
    {
        private String applicationPath;

        private IntPtr appPath;

        public String ApplicationPath
        {
            set { this.applicationPath = value; }
            get { return this.applicationPath; }
        }

        private IntPtr pApplicationPath
        {
            set { this.appPath = value; }
            get { return this.appPath; }
        }

        internal override unsafe UInt32 CreateNativeFilter()
        {
            base.CreateNativeFilter();
            // ApplicationPath must be set before this call, since StringToHGlobalUni returns
            // IntPtr.Zero for a null string; the returned status comes from the app-ID condition
            // alone.
            pApplicationPath = Marshal.StringToHGlobalUni(applicationPath);
            return CWFPFilter.AddAppIdCondition(_pCWFPFilter, (char*)pApplicationPath);
        }

        private unsafe void ReleaseResources()
        {
            // The path buffer is freed and its handle cleared, so a repeat Dispose frees nothing.
            Marshal.FreeHGlobal(appPath);
            appPath = IntPtr.Zero;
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
