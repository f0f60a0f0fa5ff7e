/*
 * Owns a native manager object and the filters installed through it, and exposes fields read
 * straight from that object's memory. On disposal it first removes every tracked filter and
 * uninstalls the engine, if the engine was installed, and then frees the native manager. The batch
 * methods apply AddFilter or RemoveFilter to each item and report the first nonzero status.
 */
using System;
using System.Collections.Generic;
using NativeLanneDex;

namespace LanneDex
{
    public partial class WFPManager : IDisposable
    {
        private Boolean IsDisposed = false;

        private unsafe CWFPManager* _pCWFPManager = null;

        private unsafe void ReleaseResources()
        {
            // Tracked filters are removed before UninstallEngine runs; with no engine installed,
            // both steps are skipped.
            if (_bEnginedInstalled)
            {
                // RemoveFilter stops tracking each filter, so the loop walks a copy.
                foreach (WFPFilter filter in _managedFilters.ToArray())
                {
                    RemoveFilter(filter);
                }
                UninstallEngine();
            }

            if (_pCWFPManager != null)
            {
                CWFPManager.ComCleanup(_pCWFPManager);
                CWFPManager.delete(_pCWFPManager);
            }
            // Clearing the pointer makes a second Dispose skip the native cleanup.
            _pCWFPManager = null;
            IsDisposed = true;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                // release unmanaged resources
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _bEnginedInstalled;
        private List<WFPFilter> _managedFilters;

        /// <summary>
        /// Filters are added one by one, all of them; the return value is the first failure, or 0.
        /// </summary>
        public int AddFilters(List<WFPFilter> filters)
        {
            int result = 0;
            foreach (WFPFilter filter in filters)
            {
                int filterResult = AddFilter(filter);
                // For statuses 0, 5 and 7, the result stays 0 after the first filter, becomes 5
                // after the second and stays 5 after the third.
                result = result != 0 ? result : filterResult;
            }

            return result;
        }

        public int RemoveFilters(List<WFPFilter> filters)
        {
            int result = 0;
            // As in AddFilters, a failed removal does not stop the loop, so later filters are
            // still removed.
            foreach (WFPFilter filter in filters)
            {
                int filterResult = RemoveFilter(filter);
                result = result != 0 ? result : filterResult;
            }

            return result;
        }

        public unsafe String szSessionName
        {
            get
            {
                // The native object starts with three UTF-16 string pointers, for the session,
                // provider and sub-layer names. Each getter reads one of them and copies it to a
                // managed string, so _pCWFPManager must be non-null.
                return new String(*(char**)_pCWFPManager);
            }
        }

        public unsafe String szProviderName
        {
            get
            {
                return new String(*(char**)((byte*)_pCWFPManager + 1 * sizeof(IntPtr)));
            }
        }

        public unsafe String szSubLayerName
        {
            get
            {
                return new String(*(char**)((byte*)_pCWFPManager + 2 * sizeof(IntPtr)));
            }
        }

        public unsafe Guid SessionGuid
        {
            get
            {
                // The GUIDs follow the three pointers. In a 64-bit process they are read at byte
                // offsets 24, 40 and 56, and in a 32-bit process at 12, 28 and 44.
                return *(Guid*)((byte*)_pCWFPManager + 3 * sizeof(IntPtr));
            }
        }

        public unsafe Guid ProviderGuid
        {
            get
            {
                return *(Guid*)((byte*)_pCWFPManager + 3 * sizeof(IntPtr) + sizeof(Guid));
            }
        }

        public unsafe Guid SubLayerGuid
        {
            get
            {
                return *(Guid*)((byte*)_pCWFPManager + 3 * sizeof(IntPtr) + 2 * sizeof(Guid));
            }
        }
    }
}
