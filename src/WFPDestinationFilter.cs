/*
 * Builds a native filter that matches an IPv4 remote address range and, optionally, a remote port.
 * By default it moves the filter from the base ALE layer to the inbound or outbound transport
 * layer; setting ApplicationLayer keeps the ALE layer that the base class picked. The address and
 * mask are read only inside CreateNativeFilter, so they must be set before it is called. Disposal
 * frees the native filter before the base class runs.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using NativeLanneDex;
using static NativeLanneDex.NativeMethods;

namespace LanneDex
{
    public class WFPDestinationFilter : WFPFilter
    {
        private IPAddress destinationIPAddress;
        private IPAddress destinationNetmaskIPAddress;
        private Int32 destinationPort;
        private Boolean applicationLayer;

        public IPAddress DestinationIPAddress
        {
            set { this.destinationIPAddress = value; }
            get { return this.destinationIPAddress; }
        }

        public IPAddress DestinationNetmaskIPAddress
        {
            set { this.destinationNetmaskIPAddress = value; }
            get { return this.destinationNetmaskIPAddress; }
        }

        public Int32 DestinationPort
        {
            set { this.destinationPort = value; }
            get { return this.destinationPort; }
        }

        public Boolean ApplicationLayer
        {
            set { this.applicationLayer = value; }
            get { return this.applicationLayer; }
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
            if (!applicationLayer)
            {
                // The base layer choice is overwritten, and FilterInbound still decides the
                // direction.
                _pCWFPFilter->filter.layerKey = FilterInbound ? FWPM_LAYER_INBOUND_TRANSPORT_V4 : FWPM_LAYER_OUTBOUND_TRANSPORT_V4;
            }
            CWFPFilter.AddAddressAndMaskCondition(_pCWFPFilter, FWPM_CONDITION_IP_REMOTE_ADDRESS,
                BinaryPrimitives.ReadUInt32BigEndian(destinationIPAddress.GetAddressBytes()),
                BinaryPrimitives.ReadUInt32BigEndian(destinationNetmaskIPAddress.GetAddressBytes()));
            // A port of 0 adds no port condition, so every remote port in the range matches; other
            // values are cut to 16 bits.
            if (destinationPort != 0)
            {
                CWFPFilter.AddCondition(_pCWFPFilter, FWPM_CONDITION_IP_REMOTE_PORT, FWP_UINT16, (IntPtr)(UInt16)destinationPort);
            }
            return 0;
        }

        private unsafe void ReleaseResources()
        {
            // The interface name buffer is freed and its handle cleared before the native filter.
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
