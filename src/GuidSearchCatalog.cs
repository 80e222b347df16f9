/*
 * Answers free-text searches over a dataset's apps, ports, systems and channels by testing the
 * query as a case-insensitive substring of names, paths and GUID terms. On the first search of an
 * IndexData, a catalog is built that maps each Hardware or Physical binding path to the GUID terms
 * of the hardware it resolves to. Matches then checks an item's own terms, its GuidDef class's
 * terms and that table.
 */
using System.Runtime.CompilerServices;

namespace Viewer.Core;

/// <summary>Caches the GUID terms of hardware paths per dataset.</summary>
internal sealed class GuidSearchCatalog
{
    /// <summary>
    /// Weakly keyed, so a catalog lives only as long as its IndexData; Invalidate drops it so the
    /// next Search rebuilds from the current hardware.
    /// </summary>
    private static readonly ConditionalWeakTable<IndexData, Lazy<GuidSearchCatalog>> Catalogs = new();
    internal static void Invalidate(IndexData data) => Catalogs.Remove(data);

    private readonly Dictionary<string, string[]> hardwareTerms = new(StringComparer.OrdinalIgnoreCase);

    private GuidSearchCatalog(IndexData data)
    {
        var byPath = data.Hardware.GroupBy(h => h.A("SearchHardwarePath"), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        var bindings = data.Items.SelectMany(i => new[] { i.A("Hardware"), i.A("Physical") }).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
        var routes = data.Items.Select(i => i.A("Hardware")).Where(p => p.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in bindings)
        {
            var terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Tries the path and then each dotted prefix: "Rack.Card.Pin" tries "Rack.Card.Pin",
            // "Rack.Card" and "Rack", then stops at the empty string, so a binding also carries
            // the terms of every enclosing hardware item and of its GuidDef class.
            for (var candidate = path; candidate.Length > 0; candidate = candidate.Contains('.') ? candidate[..candidate.LastIndexOf('.')] : "")
            {
                if (byPath.TryGetValue(candidate, out var exact))
                    foreach (var h in exact)
                    {
                        terms.UnionWith(GuidTerms(h));
                        if (data.Classes.TryGetValue(h.A("GuidDef"), out var definition)) terms.UnionWith(GuidTerms(definition));
                    }
            }
            // Only Hardware bindings, not Physical-only ones, also take the terms of hardware
            // nested below them, without their class definitions, so a leaf GUID finds the item
            // routed to its parent.
            if (routes.Contains(path))
                foreach (var leaves in byPath.Where(g => g.Key.StartsWith(path + ".", StringComparison.OrdinalIgnoreCase)))
                    foreach (var h in leaves.Value) terms.UnionWith(GuidTerms(h));
            hardwareTerms[path] = [.. terms];
        }
    }

    /// <summary>
    /// The Id, every attribute whose name contains Guid, and all reference values, with empty
    /// strings dropped.
    /// </summary>
    private static IEnumerable<string> GuidTerms(Item item) => new[] { item.Id }
        .Concat(item.Attrs.Where(a => a.Key.Contains("Guid", StringComparison.OrdinalIgnoreCase)).Select(a => a.Value))
        .Concat(item.Refs.Values.SelectMany(v => v)).Where(v => v.Length > 0);

    private bool Matches(IndexData data, Item item, string query, bool full)
    {
        bool ContainsQuery(string text) => text.Contains(query, StringComparison.OrdinalIgnoreCase);
        if (ContainsQuery(full ? item.Path : item.Name) || GuidTerms(item).Any(ContainsQuery)) return true;
        if (data.Classes.TryGetValue(item.A("GuidDef"), out var definition) && GuidTerms(definition).Any(ContainsQuery)) return true;
        foreach (var path in new[] { item.A("Hardware"), item.A("Physical") })
            if (path.Length > 0 && (ContainsQuery(path) || (hardwareTerms.TryGetValue(path, out var terms) && terms.Any(ContainsQuery)))) return true;
        return false;
    }

    internal static IEnumerable<Item> Search(IndexData data, string query, bool full, string kind)
    {
        query = query.Trim();
        if (query.Length == 0) return [];
        // The catalog is built on the first search of this dataset and reused until Invalidate.
        var catalog = Catalogs.GetValue(data, d => new Lazy<GuidSearchCatalog>(() => new GuidSearchCatalog(d))).Value;
        var apps = data.Items.Where(i => IndexData.AppKinds.Contains(i.Kind) || i.Kind.Contains("Port") || i.Kind is "LB" or "VirtualLink" or "RemoteGateway" or "EmbFcn" or "DataRegion" || i.PortId.Length > 0);
        // Systems and channels become Items built here; with no Parent, Attrs or Refs they match
        // only on Name and Id.
        var systems = data.Systems.Select(s => new Item { Id = s, Kind = "System", Name = s, System = s });
        var channels = data.Channels.Select(c => new Item { Id = c.Id, Kind = "Channel", Name = c.Name, AppId = c.AppId, System = data.Get(c.AppId)?.System ?? "" });
        // An empty kind keeps every kind. DistinctBy keeps the first of equal (Kind, Id) pairs,
        // and the stable descending sort on a bool puts exact Id matches first while keeping the
        // app, system, channel order among the rest.
        return apps.Concat(systems).Concat(channels).Where(i => (kind.Length == 0 || i.Kind == kind) && catalog.Matches(data, i, query, full)).DistinctBy(i => (i.Kind, i.Id)).OrderByDescending(i => i.Id.Equals(query, StringComparison.OrdinalIgnoreCase));
    }
}
