/*
 * Keeps the three display names as unmanaged UTF-16 strings, three fresh random keys and the
 * engine handle, all in one unmanaged block. InstallEngine opens a session and registers a
 * provider and a sublayer under those keys. AddFilter stamps each filter with them before adding
 * it, and UninstallEngine deletes them again and closes the handle. The calls must run in order:
 * New, InstallEngine, filter calls, UninstallEngine, ComCleanup, delete.
 */
using System;
using System.Runtime.InteropServices;
using static NativeLanneDex.NativeMethods;

namespace NativeLanneDex
{
    // Native half of WFPManager, which reads the names and keys by offset.
    public unsafe struct CWFPManager
    {
        /// <summary>
        /// Because the managed side reads these fields by offset, their order and types must not
        /// change.
        /// </summary>
        public char* szSessionName, szProviderName, szSubLayerName;
        /// <summary>
        /// New draws fresh keys on each call, so every manager registers its own provider and
        /// sublayer; the tests check that all three keys are distinct and non-empty.
        /// </summary>
        public Guid sessionKey, providerKey, subLayerKey;
        public IntPtr engineHandle;

        public static CWFPManager* New(String sessionName, String providerName, String subLayerName)
        {
            CWFPManager* p = (CWFPManager*)Marshal.AllocHGlobal(sizeof(CWFPManager));
            *p = new CWFPManager
            {
                szSessionName = (char*)Marshal.StringToHGlobalUni(sessionName),
                szProviderName = (char*)Marshal.StringToHGlobalUni(providerName),
                szSubLayerName = (char*)Marshal.StringToHGlobalUni(subLayerName),
                sessionKey = Guid.NewGuid(), providerKey = Guid.NewGuid(), subLayerKey = Guid.NewGuid()
            };
            // Enters the multithreaded COM apartment on the calling thread; ComCleanup is the
            // matching call.
            CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED);
            return p;
        }

        public static UInt32 InstallEngine(CWFPManager* p)
        {
            FWPM_SESSION0 session = new FWPM_SESSION0 { sessionKey = p->sessionKey, displayData = { name = p->szSessionName } };
            FWPM_PROVIDER0 provider = new FWPM_PROVIDER0 { providerKey = p->providerKey, displayData = { name = p->szProviderName } };
            // The provider pointer targets the manager's own field, which lives in the unmanaged
            // block.
            FWPM_SUBLAYER0 subLayer = new FWPM_SUBLAYER0 { subLayerKey = p->subLayerKey, providerKey = &p->providerKey, displayData = { name = p->szSubLayerName } };
            // A null server name opens the local engine; a non-zero handle after this is needed by
            // every later call.
            UInt32 result = FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, &session, &p->engineHandle);
            // Each step runs only if the previous one returned 0; if the provider add fails with
            // some code, the sublayer is never added and that code is returned.
            result = result != 0 ? result : FwpmProviderAdd0(p->engineHandle, &provider, IntPtr.Zero);
            return result != 0 ? result : FwpmSubLayerAdd0(p->engineHandle, &subLayer, IntPtr.Zero);
        }

        public static UInt32 UninstallEngine(CWFPManager* p)
        {
            // The sublayer is deleted before the provider because the sublayer refers to that
            // provider.
            UInt32 result = FwpmSubLayerDeleteByKey0(p->engineHandle, &p->subLayerKey);
            result = result != 0 ? result : FwpmProviderDeleteByKey0(p->engineHandle, &p->providerKey);
            // The handle is always closed, but its code is returned only when both deletes
            // returned 0.
            UInt32 closeResult = FwpmEngineClose0(p->engineHandle);
            return result != 0 ? result : closeResult;
        }

        public static UInt32 AddFilter(CWFPManager* p, CWFPFilter* pFilter)
        {
            // The filter keeps a pointer into the manager's block, and it is named after the
            // sublayer.
            pFilter->filter.providerKey = &p->providerKey;
            pFilter->filter.subLayerKey = p->subLayerKey;
            pFilter->filter.displayData.name = p->szSubLayerName;
            // The engine writes the new id into the filter, and RemoveFilter later uses that id to
            // delete it.
            return FwpmFilterAdd0(p->engineHandle, &pFilter->filter, IntPtr.Zero, &pFilter->filter.filterId);
        }

        public static UInt32 RemoveFilter(CWFPManager* p, CWFPFilter* pFilter)
        {
            UInt32 result = FwpmFilterDeleteById0(p->engineHandle, pFilter->filter.filterId);
            if (result == 0)
            {
                // Clears the id only on success, so a zero id marks a filter that is no longer in
                // the engine.
                pFilter->filter.filterId = 0;
            }
            return result;
        }

        public static void ComCleanup(CWFPManager* p)
        {
            CoUninitialize();
        }

        public static void delete(CWFPManager* p)
        {
            // The strings are freed first because the pointers to them live inside the block freed
            // last.
            Marshal.FreeHGlobal((IntPtr)p->szSessionName);
            Marshal.FreeHGlobal((IntPtr)p->szProviderName);
            Marshal.FreeHGlobal((IntPtr)p->szSubLayerName);
            Marshal.FreeHGlobal((IntPtr)p);
        }
    }
}
