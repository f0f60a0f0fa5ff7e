using System;
using System.Runtime.InteropServices;
using static NativeLanneDex.NativeMethods;

namespace NativeLanneDex
{
    // Native half of WFPFilter: the FWPM_FILTER0 for the engine.
    public unsafe struct CWFPFilter
    {
        public FWPM_FILTER0 filter;

        public static CWFPFilter* New(Guid layerKey, UInt32 actionType, UInt32 weight)
        {
            CWFPFilter* p = (CWFPFilter*)Marshal.AllocHGlobal(sizeof(CWFPFilter));
            *p = new CWFPFilter
            {
                filter = { layerKey = layerKey, action = { type = actionType }, weight = { type = FWP_UINT8, value = (IntPtr)weight } }
            };
            return p;
        }

        public static void FilterCleanup(CWFPFilter* p)
        {
        }

        public static void delete(CWFPFilter* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }
    }
}
