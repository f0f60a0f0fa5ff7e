using System;
using System.Collections.Generic;
using LanneDex;
using NativeLanneDex;
using Xunit;
using static NativeLanneDex.NativeMethods;

// The WFP stand-in's tables are shared by the process, so every test stays in this one class.
public unsafe class WFPManagerTests
{
    private static WFPManager Install()
    {
        WFPManager manager = new WFPManager("Session", "Provider", "SubLayer");
        Assert.Equal(0, manager.InstallEngine());
        return manager;
    }

    [Fact]
    public void SessionAddsAndRemovesDenyAllRulesAndDisposeRemovesTheTrackedOnesAndUninstalls()
    {
        using WFPFilter tracked = new WFPFilter();
        WFPFilter removed = new WFPFilter();
        WFPManager manager = Install();
        Assert.Equal(("Session", "Provider", "SubLayer"), (manager.szSessionName, manager.szProviderName, manager.szSubLayerName));
        Assert.Equal(4, new HashSet<Guid> { Guid.Empty, manager.SessionGuid, manager.ProviderGuid, manager.SubLayerGuid }.Count);
        Assert.Equal(0, manager.AddFilter(removed));
        Assert.Equal(0, manager.AddFilter(tracked));
        Assert.Equal(0, manager.RemoveFilter(removed));
        removed.Dispose(); // Dispose would fail on it if it were still tracked
        Guid provider = manager.ProviderGuid;
        manager.Dispose();
        Assert.Equal(0UL, tracked.WFPFilterWrapperPointer->filter.filterId);
        FWPM_SESSION0 session;
        IntPtr engine;
        FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, &session, &engine);
        Assert.Equal(0x80320005, FwpmProviderDeleteByKey0(engine, &provider)); // FWP_E_PROVIDER_NOT_FOUND
    }

    [Fact]
    public void AddFilterBeforeInstallEngineIsRefused()
    {
        using WFPManager manager = new WFPManager("Session", "Provider", "SubLayer");
        Assert.Equal(6, manager.AddFilter(new WFPFilter())); // ERROR_INVALID_HANDLE
    }
}
