/*
 * Covers the manager's life cycle and error codes, and checks each rule kind's native form. Each
 * check reads the FWPM_FILTER0 straight from the filter's native block after adding it.
 * AssertAdded flattens the layer, action, weight and each condition key and value into one list,
 * which is compared with the expected values in order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using LanneDex;
using NativeLanneDex;
using Xunit;
using static NativeLanneDex.NativeMethods;

// The WFP stand-in's tables are shared, so the tests stay in one class.
public unsafe class WFPManagerTests
{
    /// <summary>
    /// Every test that calls this opens a session and registers its provider and sublayer.
    /// </summary>
    private static WFPManager Install()
    {
        WFPManager manager = new WFPManager("Session", "Provider", "SubLayer");
        Assert.Equal(0, manager.InstallEngine());
        return manager;
    }

    // Adds the rule, then checks what reached the engine.
    private static void AssertAdded(WFPFilter filter, params Object[] expected)
    {
        using WFPManager manager = Install();
        Assert.Equal(0, manager.AddFilter(filter));
        FWPM_FILTER0* f = &filter.WFPFilterWrapperPointer->filter;
        Assert.NotEqual(0UL, f->filterId);
        // The weight is cast to Int32 so that it compares equal to int literals such as 8.
        List<Object> engine = new List<Object> { f->layerKey, f->action.type, f->weight.type, (Int32)f->weight.value };
        for (int i = 0; i < f->numFilterConditions; i++)
        {
            FWP_VALUE0 v = f->filterCondition[i].conditionValue;
            // A blob is read as a UTF-16 string and an address mask as its struct, compared by
            // value; any other value is read as an integer.
            engine.AddRange(new Object[] { f->filterCondition[i].fieldKey, v.type == FWP_BYTE_BLOB_TYPE ? new String((char*)((FWP_BYTE_BLOB*)v.value)->data)
                : v.type == FWP_V4_ADDR_MASK ? *(FWP_V4_ADDR_AND_MASK*)v.value : (Int32)v.value });
        }
        Assert.Equal(expected, engine);
    }

    [Fact]
    public void SessionAddsAndRemovesDenyAllRulesAndDisposeRemovesTheTrackedOnesAndUninstallsOnce()
    {
        using WFPFilter tracked = new WFPFilter();
        WFPFilter removed = new WFPFilter();
        WFPManager manager = Install();
        Assert.Equal(("Session", "Provider", "SubLayer"), (manager.szSessionName, manager.szProviderName, manager.szSubLayerName));
        // The count is 4 only if the three keys differ from each other and from Guid.Empty.
        Assert.Equal(4, new HashSet<Guid> { Guid.Empty, manager.SessionGuid, manager.ProviderGuid, manager.SubLayerGuid }.Count);
        Assert.Equal(0, manager.AddFilter(removed));
        Assert.Equal(0, manager.AddFilter(tracked));
        Assert.Equal(0, manager.RemoveFilter(removed));
        removed.Dispose(); // Dispose would fail on it if it were still tracked
        Guid provider = manager.ProviderGuid;
        manager.Dispose();
        // The second Dispose checks that the engine is uninstalled only once.
        manager.Dispose();
        // The manager's Dispose has removed the tracked filter, which zeroes its id.
        Assert.Equal(0UL, tracked.WFPFilterWrapperPointer->filter.filterId);
        FWPM_SESSION0 session;
        IntPtr engine;
        // A fresh session confirms that Dispose deleted the provider.
        FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, &session, &engine);
        Assert.Equal(0x80320005, FwpmProviderDeleteByKey0(engine, &provider)); // FWP_E_PROVIDER_NOT_FOUND
    }

    [Fact]
    public void RefusedRulesAreReportedAndNotTrackedAndTheRestAdded()
    {
        WFPFilter added = new WFPFilter();
        WFPApplicationFilter missing = new WFPApplicationFilter { ApplicationPath = "/no/such/LanneDex.exe" };
        List<WFPFilter> filters = new List<WFPFilter> { new WFPFilter { Weight = 16 }, added };
        using WFPManager manager = new WFPManager("Session", "Provider", "SubLayer");
        // Before InstallEngine the engine handle is zero, so the native add fails.
        Assert.Equal(6, manager.AddFilter(new WFPFilter())); // ERROR_INVALID_HANDLE
        Assert.Equal(0, manager.InstallEngine());
        Assert.Equal(2, manager.AddFilter(missing)); // ERROR_FILE_NOT_FOUND
        missing.Dispose(); // were it tracked, the manager's Dispose would fail
        // The weight 16 rule is refused, its code is returned, and the later rule is still added.
        Assert.Equal(unchecked((int)0x80320025), manager.AddFilters(filters)); // FWP_E_INVALID_WEIGHT
        Assert.NotEqual(0UL, added.WFPFilterWrapperPointer->filter.filterId);
        // The refused rule was never added, so that code is returned while the added rule is still
        // removed.
        Assert.Equal(unchecked((int)0x80320003), manager.RemoveFilters(filters)); // FWP_E_FILTER_NOT_FOUND
        Assert.Equal(0UL, added.WFPFilterWrapperPointer->filter.filterId);
    }

    [Fact]
    public void DestinationRuleMatchesAddressMaskAndPortAtTransportLayer()
    {
        // The destination becomes 0x0A010200/0xFFFFFF00 at the outbound transport layer, with the
        // default weight of 8.
        AssertAdded(new WFPDestinationFilter { Action = FilterAction.Allow, DestinationPort = 443,
            DestinationIPAddress = IPAddress.Parse("10.1.2.0"), DestinationNetmaskIPAddress = IPAddress.Parse("255.255.255.0") },
            FWPM_LAYER_OUTBOUND_TRANSPORT_V4, FWP_ACTION_PERMIT, FWP_UINT8, 8, FWPM_CONDITION_IP_REMOTE_ADDRESS,
            new FWP_V4_ADDR_AND_MASK { addr = 0x0A010200, mask = 0xFFFFFF00 }, FWPM_CONDITION_IP_REMOTE_PORT, 443);
    }

    [Fact]
    public void PortRuleMatchesLocalPort()
    {
        // Filtering inbound moves the rule to the receive-accept layer and matches the local port.
        AssertAdded(new WFPPortFilter { FilterInbound = true, Weight = 3, SourcePort = 8080 },
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4, FWP_ACTION_BLOCK, FWP_UINT8, 3, FWPM_CONDITION_IP_LOCAL_PORT, 8080);
    }

    [Fact]
    public void ApplicationRulesMatchTheAppIdAndALocalPortAndDisposeTwice()
    {
        String path = Environment.ProcessPath;
        List<Object> expected = new List<Object> { FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_BLOCK, FWP_UINT8, 8, FWPM_CONDITION_ALE_APP_ID, path.ToLowerInvariant() };
        WFPApplicationFilter application = new WFPApplicationFilter { ApplicationPath = path };
        AssertAdded(application, expected.ToArray());
        application.Dispose();
        application.Dispose();
        // Index 4 comes after the layer, action, weight type and weight, so the port condition is
        // checked before the app id.
        expected.InsertRange(4, new Object[] { FWPM_CONDITION_IP_LOCAL_PORT, 53 });
        AssertAdded(new WFPApplicationAndPortFilter { ApplicationPath = path, SourcePort = 53 }, expected.ToArray());
    }

    [Fact]
    public void DHCPRuleMatchesUdpFromClientToServerPort()
    {
        using WFPDHCPFilter dhcp = new NamedDHCPFilter();
        // Expects protocol 17, local port 68 and remote port 67.
        AssertAdded(dhcp, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_BLOCK, FWP_UINT8, 8, FWPM_CONDITION_IP_PROTOCOL, 17,
            FWPM_CONDITION_IP_LOCAL_PORT, 68, FWPM_CONDITION_IP_REMOTE_PORT, 67);
        // Together with the using declaration, this disposes the filter twice.
        dhcp.Dispose();
    }

    private class NamedDHCPFilter : WFPDHCPFilter
    {
        /// <summary>
        /// Sets the interface name through a protected field, yet the expected conditions above
        /// contain no interface entry.
        /// </summary>
        public NamedDHCPFilter() => pSourceInterfaceName = System.Runtime.InteropServices.Marshal.StringToHGlobalUni("eth0");
    }
}
