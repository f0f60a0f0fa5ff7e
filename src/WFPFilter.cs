/*
 * Holds the settings that every filter type shares and creates the native filter object from them.
 * Subclasses call CreateNativeFilter first and then add conditions to _pCWFPFilter. Direction,
 * action and weight must therefore be set before that call. Dispose deletes the native object and
 * nulls the pointer.
 */
using System;
using NativeLanneDex;
using static NativeLanneDex.NativeMethods;

namespace LanneDex
{
    public enum FilterAction
    {
        Allow = 0,
        Deny
    }

    public class WFPFilter : IDisposable
    {
        private FilterAction action;
        private UInt32 weight;
        private Boolean filterInbound;

        protected unsafe CWFPFilter* _pCWFPFilter = null;

        public WFPFilter()
        {
            // A new filter blocks, with weight 8, in the outbound direction until these values are
            // changed.
            this.action = FilterAction.Deny;
            this.weight = 8;
        }

        private unsafe void ReleaseResources()
        {
            if (_pCWFPFilter != null)
            {
                CWFPFilter.FilterCleanup(_pCWFPFilter);
                CWFPFilter.delete(_pCWFPFilter);
            }
            _pCWFPFilter = null;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                // cleanup unmanaged resources
                ReleaseResources();
            }
        }

        /// <summary>
        /// Dispose(false) releases nothing here; the native filter is freed on the true path.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal virtual unsafe UInt32 CreateNativeFilter()
        {
            // Inbound picks the receive-accept ALE layer and outbound the connect layer; any
            // action other than Allow maps to block.
            _pCWFPFilter = CWFPFilter.New(
                filterInbound ? FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 : FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                action == FilterAction.Allow ? FWP_ACTION_PERMIT : FWP_ACTION_BLOCK,
                weight);
            return 0;
        }

        public FilterAction Action
        {
            set { this.action = value; }
            get { return this.action; }
        }

        public UInt32 Weight
        {
            set { this.weight = value; }
            get { return this.weight; }
        }

        public Boolean FilterInbound
        {
            set { this.filterInbound = value; }
            get { return this.filterInbound; }
        }

        /// <summary>
        /// The pointer is null before CreateNativeFilter and after Dispose.
        /// </summary>
        public unsafe CWFPFilter* WFPFilterWrapperPointer
        {
            get { return this._pCWFPFilter; }
        }
    }
}
