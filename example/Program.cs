using System;
using System.Collections.Generic;
using LanneDex;

List<WFPFilter> filters = new List<WFPFilter>
{
    new WFPFilter(),
    new WFPFilter { Action = FilterAction.Allow, FilterInbound = true }
};
using (WFPManager manager = new WFPManager("LanneDex session", "LanneDex provider", "LanneDex sublayer"))
{
    Console.WriteLine($"InstallEngine: {manager.InstallEngine()}, {manager.szSessionName} {manager.SessionGuid}, "
        + $"{manager.szProviderName} {manager.ProviderGuid}, {manager.szSubLayerName} {manager.SubLayerGuid}");
    Console.WriteLine("AddFilters: " + manager.AddFilters(filters));
}
filters.ForEach(filter => filter.Dispose());
