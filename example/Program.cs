/*
 * Sets up one rule of each kind and then opens a manager, which installs its session, provider and
 * sublayer. It adds all the rules in one call and prints the install and add result codes. The
 * manager is disposed before the rules, so the rules it still tracks are removed from the engine
 * while their native structs still exist.
 */
using System;
using System.Collections.Generic;
using System.Net;
using LanneDex;

// The running executable's own path, so the two application rules match this process.
String self = Environment.ProcessPath;
// The first entry keeps every default, which the tests treat as a deny-all rule.
List<WFPFilter> filters = new List<WFPFilter>
{
    new WFPFilter(),
    new WFPDestinationFilter { Action = FilterAction.Allow, DestinationIPAddress = IPAddress.Parse("192.0.2.0"),
        DestinationNetmaskIPAddress = IPAddress.Parse("255.255.255.0"), DestinationPort = 443 },
    new WFPPortFilter { Action = FilterAction.Allow, SourcePort = 5353 },
    new WFPApplicationFilter { Action = FilterAction.Allow, ApplicationPath = self },
    new WFPApplicationAndPortFilter { Action = FilterAction.Allow, ApplicationPath = self, SourcePort = 8080 },
    new WFPDHCPFilter { Action = FilterAction.Allow }
};
using (WFPManager manager = new WFPManager("LanneDex session", "LanneDex provider", "LanneDex sublayer"))
{
    // The interpolation runs left to right, so InstallEngine has already run when the names and
    // keys are read; the keys themselves are fixed when the manager is built.
    Console.WriteLine($"InstallEngine: {manager.InstallEngine()}, {manager.szSessionName} {manager.SessionGuid}, "
        + $"{manager.szProviderName} {manager.ProviderGuid}, {manager.szSubLayerName} {manager.SubLayerGuid}");
    // AddFilters returns a single code: the tests show it reports a refusal while still adding the
    // remaining rules.
    Console.WriteLine("AddFilters: " + manager.AddFilters(filters));
}
// Runs only after the using block, because the manager's Dispose still reads the native structs of
// the filters it tracks.
filters.ForEach(filter => filter.Dispose());
