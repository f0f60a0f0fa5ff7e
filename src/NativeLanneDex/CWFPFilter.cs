/*
 * Builds one unmanaged block holding a native filter, three condition slots, address-mask storage
 * and the app-id blob pointer. Keeping them in one block lets the filter's inner pointers reach
 * its own fields and stay valid, since unmanaged memory never moves. New fills in the layer,
 * action and weight, and the Add methods then append conditions. FilterCleanup releases the
 * engine-allocated app id, and delete frees the block, so cleanup must come first.
 */
using System;
using System.Runtime.InteropServices;
using static NativeLanneDex.NativeMethods;

namespace NativeLanneDex
{
    // Native half of WFPFilter: the FWPM_FILTER0, its conditions and what they hold.
    public unsafe struct CWFPFilter
    {
        public FWPM_FILTER0 filter;
        /// <summary>
        /// The filter walks these three consecutive fields as an array, so at most three conditions
        /// fit.
        /// </summary>
        public FWPM_FILTER_CONDITION0 condition0, condition1, condition2;
        public FWP_V4_ADDR_AND_MASK addrMask;
        /// <summary>
        /// Stays null unless AddAppIdCondition succeeds, because New zeroes the block.
        /// </summary>
        public FWP_BYTE_BLOB* appId;

        public static CWFPFilter* New(Guid layerKey, UInt32 actionType, UInt32 weight)
        {
            // AllocHGlobal does not zero memory, so the whole-struct assignment below clears every
            // field, including numFilterConditions and appId.
            CWFPFilter* p = (CWFPFilter*)Marshal.AllocHGlobal(sizeof(CWFPFilter));
            *p = new CWFPFilter
            {
                filter = { layerKey = layerKey, action = { type = actionType }, weight = { type = FWP_UINT8, value = (IntPtr)weight } }
            };
            // Points at the block's own condition0, which is valid only because the struct lives
            // at a fixed unmanaged address.
            p->filter.filterCondition = &p->condition0;
            return p;
        }

        // An FWP_MATCH_EQUAL (0) condition.
        public static void AddCondition(CWFPFilter* p, Guid fieldKey, UInt32 type, IntPtr value)
        {
            // Post-increment writes into the next free slot: the first call fills condition0 and
            // sets the count to 1.
            p->filter.filterCondition[p->filter.numFilterConditions++] = new FWPM_FILTER_CONDITION0
            {
                fieldKey = fieldKey, conditionValue = { type = type, value = value }
            };
        }

        public static void AddAddressAndMaskCondition(CWFPFilter* p, Guid fieldKey, UInt32 addr, UInt32 mask)
        {
            // Storing the pair inside the block keeps the condition's pointer valid, but it also
            // leaves room for one address condition per filter.
            p->addrMask = new FWP_V4_ADDR_AND_MASK { addr = addr, mask = mask };
            AddCondition(p, fieldKey, FWP_V4_ADDR_MASK, (IntPtr)(&p->addrMask));
        }

        public static UInt32 AddAppIdCondition(CWFPFilter* p, char* applicationPath)
        {
            // On success the API allocates a blob and writes its address into appId, and the
            // condition then points at that blob.
            UInt32 result = FwpmGetAppIdFromFileName0(applicationPath, &p->appId);
            if (result == 0)
            {
                AddCondition(p, FWPM_CONDITION_ALE_APP_ID, FWP_BYTE_BLOB_TYPE, (IntPtr)p->appId);
            }
            return result;
        }

        public static void FilterCleanup(CWFPFilter* p)
        {
            // Passes the field's address so that the API can release the blob through the pointer
            // it points to.
            FwpmFreeMemory0((void**)&p->appId);
        }

        public static void delete(CWFPFilter* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }
    }
}
