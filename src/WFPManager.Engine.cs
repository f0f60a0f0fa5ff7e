/*
 * The managed manager owns a native CWFPManager and forwards the engine and filter calls to it. A
 * filter enters the tracked list only after its native struct is built and the engine accepts it.
 * It leaves the list on removal whatever the native result.
 */
using System;
using System.Collections.Generic;
using NativeLanneDex;

namespace LanneDex
{
    public unsafe partial class WFPManager
    {
        public WFPManager(String sessionName, String providerName, String subLayerName)
        {
            _managedFilters = new List<WFPFilter>();
            _pCWFPManager = CWFPManager.New(sessionName, providerName, subLayerName);
        }

        public int InstallEngine()
        {
            int result = (int)CWFPManager.InstallEngine(_pCWFPManager);
            // Once any install has succeeded the flag stays true; a later failed install cannot
            // clear it.
            _bEnginedInstalled = _bEnginedInstalled || result == 0;
            return result;
        }

        public int UninstallEngine()
        {
            // The flag is cleared before the native call, so it reads false even when uninstalling
            // fails.
            _bEnginedInstalled = false;
            return (int)CWFPManager.UninstallEngine(_pCWFPManager);
        }

        public int AddFilter(WFPFilter filter)
        {
            // If building the native filter fails, for example with 2 for a missing application,
            // the engine is never called and the filter is not tracked.
            int result = (int)filter.CreateNativeFilter();
            result = result != 0 ? result : (int)CWFPManager.AddFilter(_pCWFPManager, filter.WFPFilterWrapperPointer);
            if (result == 0)
            {
                _managedFilters.Add(filter);
            }
            return result;
        }

        public int RemoveFilter(WFPFilter filter)
        {
            // The filter leaves the list even when the native delete fails.
            _managedFilters.Remove(filter);
            return (int)CWFPManager.RemoveFilter(_pCWFPManager, filter.WFPFilterWrapperPointer);
        }
    }
}
