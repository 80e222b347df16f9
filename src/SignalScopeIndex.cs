/*
 * Finds the signal links that touch a target (a system, application, item, channel, port list,
 * tree group, gateway or a system or application pair) and labels each link by its direction
 * relative to that target. The constructor builds every lookup once from IndexData: links keyed by
 * RP id, DPs and RPs grouped by system and by application, a port numbering, and a map from
 * gateway keys to the links whose hops match them. Query first tries a gateway key, then the pair
 * kinds, and otherwise resolves the target through Under into DP and RP id sets and collects links
 * from them. Results and endpoint sets are cached with no invalidation.
 */
namespace Viewer.Core;

/// <summary>Full-link scope of a target, in signal links.</summary>
public sealed class SignalScopeIndex
{
    private readonly IndexData data;
    /// <summary>
    /// One link per RP id, used by ForRp and to turn RP endpoints into links in Query.
    /// </summary>
    private readonly Dictionary<string, Link> byRp;
    private readonly System.Linq.ILookup<string, Item> dpsBySystem, rpsBySystem;
    private readonly System.Linq.ILookup<string, Item> dpsByApp, rpsByApp;
    /// <summary>
    /// Keys such as "all", "rdcu:…", "file:…", "physical:…" and "item:…" mapped to the links whose
    /// gateway hops match them; filled only by the constructor through Add.
    /// </summary>
    private readonly Dictionary<string, HashSet<Link>> gateways = new(StringComparer.Ordinal);
    /// <summary>
    /// Query results per target, relying on SignalScopeTarget equality; entries are never removed.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<SignalScopeTarget, SignalScopeResult> cache = new();
    /// <summary>
    /// Endpoint id sets keyed by a bare item id or by "sys:" and "app:" prefixed ids, shared by
    /// UnderItem and Under.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (HashSet<string> dps, HashSet<string> rps)> under = new();
    private readonly Dictionary<string, int> portOrder = new(StringComparer.Ordinal);

    public SignalScopeIndex(IndexData index)
    {
        data = index;
        // ToDictionary throws on a duplicate RP id, so each RP must belong to exactly one link.
        byRp = index.Links.ToDictionary(l => l.Rp.Id, StringComparer.Ordinal);
        dpsBySystem = index.Dps.ToLookup(i => i.System);
        rpsBySystem = index.Rps.ToLookup(i => i.System);
        dpsByApp = index.Dps.ToLookup(i => i.AppId);
        rpsByApp = index.Rps.ToLookup(i => i.AppId);
        // Ports are numbered by system order, then by application name and channel name, so in one
        // app channel A's ports come before channel B's; gateway-root ports follow all channel
        // ports, and a port seen twice keeps its later number.
        int number = 0;
        foreach (var system in index.Systems)
            foreach (var app in index.Apps.Where(a => a.System == system).OrderBy(a => a.Name))
                foreach (var channel in index.Channels.Where(c => c.AppId == app.Id).OrderBy(c => c.Name))
                    foreach (var port in channel.Ports) portOrder[port.Id] = number++;
        foreach (var root in index.GatewayRoots)
            foreach (var port in root.Children.Where(p => p.Kind.Contains("Port")))
                portOrder[port.Id] = number++;
        // Gateway roots grouped by their Hardware attribute and file name without extension, so
        // they can be matched against a hop's (Rdcu, File) pair.
        var roots = index.GatewayRoots.ToLookup(r => (r.A("Hardware"), Path.GetFileNameWithoutExtension(r.File)));
        // Each hop files its link under the catch-all key, its RDCU, file and physical keys, every
        // ancestor of the hop's DP, and each matching gateway root plus that root's children named
        // like the hop input; the sets keep a link once per key even when several hops share it.
        foreach (var link in index.Links.Where(l => l.Gateway != null))
            foreach (var hop in link.Gateway!.Hops)
            {
                Add("all", link);
                Add($"rdcu:{hop.Rdcu}", link);
                Add($"file:{hop.File}", link);
                Add($"physical:{hop.Physical}", link);
                var dp = index.Get(hop.DpId);
                if (dp != null) foreach (var ancestor in IndexData.Ancestors(dp)) Add($"item:{ancestor.Id}", link);
                foreach (var root in roots[(hop.Rdcu, hop.File)])
                {
                    Add($"item:{root.Id}", link);
                    foreach (var child in root.Children.Where(p => p.Name == hop.Input)) Add($"item:{child.Id}", link);
                }
            }
    }

    /// <summary>
    /// Ports absent from the numbering get int.MaxValue so they sort last.
    /// </summary>
    public int PortOrder(string id) => portOrder.GetValueOrDefault(id, int.MaxValue);
    public Link? ForRp(string id) => byRp.GetValueOrDefault(id);
    public IEnumerable<Link> ForDp(string id) => data.BySource[id];

    /// <summary>
    /// Splits items into DP ids and RP ids by Kind; items of any other kind are dropped.
    /// </summary>
    private static (HashSet<string> dps, HashSet<string> rps) Endpoints(IEnumerable<Item> items)
    {
        var dps = new HashSet<string>(); var rps = new HashSet<string>();
        foreach (var item in items)
            if (item.Kind == "DP") dps.Add(item.Id);
            else if (item.Kind == "RP") rps.Add(item.Id);
        return (dps, rps);
    }

    /// <summary>
    /// Endpoints of the item and all its descendants, cached by item id; an item with a
    /// RemoteGateway among its ancestors yields empty sets, so gateway content is reached only
    /// through the gateway keys in Query.
    /// </summary>
    private (HashSet<string> dps, HashSet<string> rps) UnderItem(Item item)
        => under.GetOrAdd(item.Id, _ => Endpoints(IndexData.Ancestors(item).Any(c => c.Kind == "RemoteGateway") ? [] : [item, .. IndexData.Descendants(item)]));

    /// <summary>
    /// Resolves a non-gateway target to the DP and RP ids it covers; unknown kinds or ids give two
    /// empty sets.
    /// </summary>
    private (HashSet<string> dps, HashSet<string> rps) Under(SignalScopeTarget target)
    {
        if (target.Kind == "System") return under.GetOrAdd($"sys:{target.Id}", _ => Endpoints(dpsBySystem[target.Id].Concat(rpsBySystem[target.Id])));
        if (target.Kind == "App") return under.GetOrAdd($"app:{target.Id}", _ => Endpoints(dpsByApp[target.Id].Concat(rpsByApp[target.Id])));
        if (target.Kind == "Item")
        {
            var item = data.Get(target.Id);
            if (item != null)
            {
                // Application-like items are redirected to the App case and share its cache entry.
                if (IndexData.AppKinds.Contains(item.Kind)) return Under(new SignalScopeTarget("App", item.Id, ""));
                if (item.Kind == "VirtualLink") return Ports(item.R("Port_Ref"));
                // Each Port_Ref of an LB is matched against the Physical attribute of every
                // port-like item, a scan over all items per reference.
                if (item.Kind == "LB") return Ports(item.R("Port_Ref").SelectMany(p => data.Items.Where(i => i.Kind.Contains("Port") && i.A("Physical") == p).Select(i => i.Id)));
                return UnderItem(item);
            }
        }
        if (target.Kind == "Channel") return Ports(data.Channels.FirstOrDefault(c => c.Id == target.Id)?.Ports.Select(p => p.Id) ?? []);
        // The id holds a semicolon-separated list, so "p1;;p2" resolves p1 and p2.
        if (target.Kind == "Ports") return Ports(target.Id.Split(';', StringSplitOptions.RemoveEmptyEntries));
        if (target.Kind == "TreeGroup" && target.Id == "IMA 网络配置") return Ports(data.Channels.SelectMany(c => c.Ports).Select(p => p.Id));
        if (target.Kind == "TreeGroup" && target.Id == "VirtualLinks") return Ports(data.Vls.SelectMany(v => v.R("Port_Ref")).Distinct());
        if (target.Kind == "TreeGroup" && target.Id == "逻辑总线") return Ports(data.Buses.SelectMany(b => b.R("Port_Ref")).Distinct().SelectMany(p => data.Items.Where(i => i.Kind.Contains("Port") && i.A("Physical") == p).Select(i => i.Id)));
        return ([], []);
    }

    /// <summary>
    /// Union of the UnderItem sets of each id; ids not found in the data are skipped, and the union
    /// itself is not cached.
    /// </summary>
    private (HashSet<string> dps, HashSet<string> rps) Ports(IEnumerable<string> ids)
    {
        var dps = new HashSet<string>(); var rps = new HashSet<string>();
        foreach (var id in ids)
        {
            var item = data.Get(id);
            if (item == null) continue;
            var result = UnderItem(item);
            dps.UnionWith(result.dps); rps.UnionWith(result.rps);
        }
        return (dps, rps);
    }

    /// <summary>
    /// Maps gateway-related targets to a key in gateways, or returns null to send Query down its
    /// other branches.
    /// </summary>
    private string? GatewayKey(SignalScopeTarget target)
    {
        // A Gateway id is tried as an RDCU key, then a file key; otherwise the physical key is
        // used even if absent, which yields an empty result.
        if (target.Kind == "Gateway") return gateways.ContainsKey($"rdcu:{target.Id}") ? $"rdcu:{target.Id}" : gateways.ContainsKey($"file:{target.Id}") ? $"file:{target.Id}" : $"physical:{target.Id}";
        if (target.Kind == "TreeGroup" && (target.Id == "远程网关" || target.Id.StartsWith("RDCU_"))) return target.Id == "远程网关" ? "all" : $"rdcu:{target.Id}";
        if (target.Kind == "GatewayPort") return $"item:{target.Id}";
        if (target.Kind == "Item")
        {
            var item = data.Get(target.Id);
            // An item counts as gateway content when it is a RemoteGateway or its AppId resolves
            // to one.
            if (item != null && (item.Kind == "RemoteGateway" || data.Get(item.AppId)?.Kind == "RemoteGateway")) return $"item:{item.Id}";
        }
        return null;
    }

    /// <summary>
    /// Picks the hop of a gateway link that best fits the target, falling back to the first hop,
    /// and returns null for links without a gateway.
    /// </summary>
    public GatewayHop? MatchingHop(Link link, SignalScopeTarget target)
    {
        if (link.Gateway == null) return null;
        var item = data.Get(target.Id);
        // For non-group, non-gateway kinds a hop matches by DP id, by the DP's port or
        // application, or by the same application plus an input named like the item.
        return link.Gateway.Hops.FirstOrDefault(h =>
            target.Kind == "TreeGroup" ? target.Id == "远程网关" || h.Rdcu == target.Id
            : target.Kind == "Gateway" ? h.Rdcu == target.Id || h.File == target.Id || h.Physical == target.Id
            : item != null && (h.DpId == item.Id || data.Get(h.DpId)?.PortId == item.Id || data.Get(h.DpId)?.AppId == item.Id || (data.Get(h.DpId)?.AppId == item.AppId && h.Input == item.Name)))
            ?? link.Gateway.Hops.FirstOrDefault();
    }

    public SignalScopeResult Query(SignalScopeTarget target, CancellationToken token = default)
    {
        // Two concurrent misses may both compute a result; only the first TryAdd is stored.
        if (cache.TryGetValue(target, out var cached)) return cached;
        SignalScopeResult result;
        var gatewayKey = GatewayKey(target);
        if (gatewayKey != null)
        {
            var links = gateways.GetValueOrDefault(gatewayKey);
            // Each RP appears once, and the result is flagged true; a key with no links gives an
            // empty list.
            result = new SignalScopeResult([.. links?.DistinctBy(l => l.Rp.Id).Select(l => new ScopedSignalLink(l, "经过")) ?? []], true);
        }
        else if (target.Kind is "SystemPair" or "AppPair")
        {
            // Links leaving the Id side whose RP lies in Other, labelled "出".
            var links = target.Kind == "SystemPair"
                ? dpsBySystem[target.Id].SelectMany(dp => data.BySource[dp.Id])
                : data.BySourceApp[target.Id];
            result = new([.. links.Where(l => target.Kind == "SystemPair" ? l.Rp.System == target.Other : l.Rp.AppId == target.Other).DistinctBy(l => l.Rp.Id).Select(l => new ScopedSignalLink(l, "出"))], false);
        }
        else
        {
            var scope = Under(target);
            var hits = new HashSet<Link>();
            foreach (var dp in scope.dps)
            {
                token.ThrowIfCancellationRequested();
                hits.UnionWith(data.BySource[dp]);
            }
            foreach (var rp in scope.rps)
            {
                token.ThrowIfCancellationRequested();
                if (byRp.TryGetValue(rp, out var link)) hits.Add(link);
            }
            // A link whose DP is in scope is "内部" when its RP is also in scope, else "出"; any
            // other link, including one with no DP, is "入". With DPs {d1} and RPs {r2}, d1→r2 is
            // "内部" and d1→r9 is "出".
            result = new SignalScopeResult([.. hits.Select(link => new ScopedSignalLink(link,
                link.Dp != null && scope.dps.Contains(link.Dp.Id)
                    ? scope.rps.Contains(link.Rp.Id) ? "内部" : "出"
                    : "入"))], false);
        }
        // Throws before caching, so a cancelled call never stores a result.
        token.ThrowIfCancellationRequested();
        cache.TryAdd(target, result);
        return result;
    }

    /// <summary>
    /// Creates the set for a key on first use.
    /// </summary>
    private void Add(string key, Link link)
    {
        if (!gateways.TryGetValue(key, out var set)) gateways[key] = set = new HashSet<Link>();
        set.Add(link);
    }
}
