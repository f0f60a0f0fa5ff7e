/*
 * Declares blittable mirrors of the WFP API structs, passed to the native calls by pointer. Their
 * fields follow the native field order under the default sequential layout, so any change in order
 * or size breaks the calls. Native unions are reduced to one pointer-sized slot, or to two UInt64
 * fields. The class at the end holds the type, action and RPC constants, the layer and condition
 * keys, and the fwpuclnt and ole32 entry points, which return 0 on success.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeLanneDex
{
    public unsafe struct FWPM_DISPLAY_DATA0
    {
        /// <summary>
        /// Description is never set, so it stays null after the zeroing in New.
        /// </summary>
        public char* name, description;
    }

    public unsafe struct FWP_BYTE_BLOB
    {
        public UInt32 size;
        public Byte* data;
    }

    // Also FWP_CONDITION_VALUE0.
    public struct FWP_VALUE0
    {
        /// <summary>
        /// The type decides how value is read: for the integer types it holds the number itself,
        /// and for FWP_BYTE_BLOB_TYPE and FWP_V4_ADDR_MASK it holds a pointer.
        /// </summary>
        public UInt32 type;
        public IntPtr value;
    }

    public struct FWP_V4_ADDR_AND_MASK
    {
        public UInt32 addr, mask;
    }

    public struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        /// <summary>
        /// Left at 0 everywhere, which means FWP_MATCH_EQUAL.
        /// </summary>
        public UInt32 matchType;
        public FWP_VALUE0 conditionValue;
    }

    public unsafe struct FWPM_SESSION0
    {
        public Guid sessionKey;
        public FWPM_DISPLAY_DATA0 displayData;
        /// <summary>
        /// Flags stay 0, so the session is not dynamic and the provider and sublayer remain after
        /// the handle closes unless they are deleted.
        /// </summary>
        public UInt32 flags, txnWaitTimeoutInMSec, processId;
        public IntPtr sid;
        public char* username;
        /// <summary>
        /// Int32 mirrors the native BOOL.
        /// </summary>
        public Int32 kernelMode;
    }

    public unsafe struct FWPM_PROVIDER0
    {
        public Guid providerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public UInt32 flags;
        public FWP_BYTE_BLOB providerData;
        public char* serviceName;
    }

    public unsafe struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public UInt32 flags;
        public Guid* providerKey;
        public FWP_BYTE_BLOB providerData;
        /// <summary>
        /// Left at 0 by the zero-initialising constructor.
        /// </summary>
        public UInt16 weight;
    }

    public struct FWPM_ACTION0
    {
        public UInt32 type;
        public Guid filterType;
    }

    public unsafe struct FWPM_FILTER0
    {
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public UInt32 flags;
        public Guid* providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey, subLayerKey;
        public FWP_VALUE0 weight;
        public UInt32 numFilterConditions;
        public FWPM_FILTER_CONDITION0* filterCondition;
        public FWPM_ACTION0 action;
        /// <summary>
        /// Two UInt64 fields keep the union and the fields after it at their native offsets.
        /// </summary>
        public UInt64 rawContext, providerContextKeyEnd; // the providerContextKey union
        public Guid* reserved;
        /// <summary>
        /// Written by FwpmFilterAdd0 and read by FwpmFilterDeleteById0.
        /// </summary>
        public UInt64 filterId;
        public FWP_VALUE0 effectiveWeight;
    }

    public static unsafe class NativeMethods
    {
        /// <summary>
        /// The values passed to FwpmEngineOpen0 and CoInitializeEx.
        /// </summary>
        public const UInt32 RPC_C_AUTHN_WINNT = 10, COINIT_MULTITHREADED = 0;
        /// <summary>
        /// The value types that appear in FWP_VALUE0.type.
        /// </summary>
        public const UInt32 FWP_UINT8 = 1, FWP_UINT16 = 2, FWP_BYTE_BLOB_TYPE = 12, FWP_V4_ADDR_MASK = 0x100;
        public const UInt32 FWP_ACTION_BLOCK = 0x1001, FWP_ACTION_PERMIT = 0x1002;

        /// <summary>
        /// Guids cannot be const, so the layer and condition keys are static readonly fields.
        /// </summary>
        public static readonly Guid
            FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82"),
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 = new("e1cd9fe7-f4b5-4273-96c0-592e487b8650"),
            FWPM_LAYER_OUTBOUND_TRANSPORT_V4 = new("09e61aea-d214-46e2-9b21-b26b0b2f28c8"),
            FWPM_LAYER_INBOUND_TRANSPORT_V4 = new("5926dfc8-e3cf-4426-a283-dc393f5d0f9d"),
            FWPM_CONDITION_IP_REMOTE_ADDRESS = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045"),
            FWPM_CONDITION_IP_REMOTE_PORT = new("c35a604d-d22b-4e1a-91b4-68f674ee674b"),
            FWPM_CONDITION_IP_LOCAL_PORT = new("0c1ba1af-5765-453f-af22-a8f791ac775b"),
            FWPM_CONDITION_IP_PROTOCOL = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7"),
            FWPM_CONDITION_ALE_APP_ID = new("d78e1e87-8644-4ea5-9437-d809ecefc971");

        /// <summary>
        /// Every fwpuclnt call returns a Win32 status code in which 0 means success.
        /// </summary>
        [DllImport("fwpuclnt")]
        public static extern UInt32 FwpmEngineOpen0(char* serverName, UInt32 authnService, IntPtr authIdentity, FWPM_SESSION0* session, IntPtr* engine);
        [DllImport("fwpuclnt")]
        public static extern UInt32 FwpmEngineClose0(IntPtr engine);
        [DllImport("fwpuclnt")]
        public static extern UInt32 FwpmProviderAdd0(IntPtr engine, FWPM_PROVIDER0* provider, IntPtr sd);
        [DllImport("fwpuclnt")]
        public static extern UInt32 FwpmProviderDeleteByKey0(IntPtr engine, Guid* key);
        [DllImport("fwpuclnt")]
        public static extern UInt32 FwpmSubLayerAdd0(IntPtr engine, FWPM_SUBLAYER0* subLayer, IntPtr sd);
        [DllImport("fwpuclnt")]
        public static extern UInt32 FwpmSubLayerDeleteByKey0(IntPtr engine, Guid* key);
        [DllImport("fwpuclnt")]
        public static extern UInt32 FwpmFilterAdd0(IntPtr engine, FWPM_FILTER0* filter, IntPtr sd, UInt64* id);
        [DllImport("fwpuclnt")]
        public static extern UInt32 FwpmFilterDeleteById0(IntPtr engine, UInt64 id);
        /// <summary>
        /// The blob written here must be released with FwpmFreeMemory0.
        /// </summary>
        [DllImport("fwpuclnt")]
        public static extern UInt32 FwpmGetAppIdFromFileName0(char* fileName, FWP_BYTE_BLOB** appId);
        [DllImport("fwpuclnt")]
        public static extern void FwpmFreeMemory0(void** p);
        /// <summary>
        /// Returns an HRESULT, so the type is signed.
        /// </summary>
        [DllImport("ole32")]
        public static extern Int32 CoInitializeEx(IntPtr reserved, UInt32 coInit);
        [DllImport("ole32")]
        public static extern void CoUninitialize();
    }
}
