/*
 * Holds a serialized index of items and definitions, plus lookups that Build derives and that are
 * not serialized. The JsonIgnore members stay empty until Build runs, so Build must be called
 * after loading or changing Items or Definitions. Build indexes items by id and links parents to
 * children. It groups app ports into channels and traces gateway data-producer chains back to
 * their origin. It then makes one Link per RP, with mismatch reasons, and counts links per system
 * pair and app pair. Accessors such as Value, Label and Sdi read an item attribute first, then the
 * attribute of its definition.
 */
using System.Text.Json.Serialization;

namespace Viewer.Core;

public sealed partial class IndexData
{
    public int Version { get; set; } = 1;
    public string Root { get; set; } = "";
    public string Signature { get; set; } = "";
    public string[] Systems { get; set; } = Array.Empty<string>();
    public List<Item> Items { get; set; } = new();
    public List<Item> Definitions { get; set; } = new();
    public List<Item> Hardware { get; set; } = new();
    public int HardwareCount { get; set; }
    public List<string> Failures { get; set; } = new();
    /// <summary>
    /// Reset on each Build, then incremented when a gateway trace finds a source but no gateway on
    /// the port lists that source's port in Dataflow_Ref.
    /// </summary>
    [JsonIgnore] public int GatewayInputUnmatched { get; private set; }
    /// <summary>
    /// Keyed by Id; items with an empty Id are skipped, and for duplicate ids the last item wins.
    /// </summary>
    [JsonIgnore] public Dictionary<string, Item> ById { get; private set; } = new();
    [JsonIgnore] public Dictionary<string, Item> Classes { get; private set; } = new();
    [JsonIgnore] public List<Item> Apps { get; private set; } = new();
    [JsonIgnore] public List<Item> Dps { get; private set; } = new();
    [JsonIgnore] public List<Item> Rps { get; private set; } = new();
    [JsonIgnore] public List<Item> Vls { get; private set; } = new();
    [JsonIgnore] public List<Item> Buses { get; private set; } = new();
    [JsonIgnore] public List<Item> GatewayRoots { get; private set; } = new();
    [JsonIgnore] public List<Channel> Channels { get; private set; } = new();
    [JsonIgnore] public Dictionary<string, Channel> ChannelByPort { get; private set; } = new();
    [JsonIgnore] public Dictionary<string, GatewayPath> GatewayByRp { get; private set; } = new();
    [JsonIgnore] public List<Link> Links { get; private set; } = new();
    /// <summary>
    /// These start as empty lookups, so indexing before Build yields empty sequences.
    /// </summary>
    [JsonIgnore] public ILookup<string, Link> BySource { get; private set; } = Array.Empty<Link>().ToLookup(x => "");
    [JsonIgnore] public ILookup<string, Link> ByDestinationApp { get; private set; } = Array.Empty<Link>().ToLookup(x => "");
    [JsonIgnore] public ILookup<string, Link> BySourceApp { get; private set; } = Array.Empty<Link>().ToLookup(x => "");
    [JsonIgnore] public ILookup<string, Item> BusByEndpoint { get; private set; } = Array.Empty<Item>().ToLookup(x => "");
    /// <summary>
    /// Keyed by (source DP system, destination RP system); counts only RPs whose publisher resolved
    /// to an app DP.
    /// </summary>
    [JsonIgnore] public Dictionary<(string, string), int> SystemLinks { get; private set; } = new();
    [JsonIgnore] public Dictionary<(string, string), int> AppLinks { get; private set; } = new();
    /// <summary>
    /// Only root items (empty ParentId) of these kinds become Apps.
    /// </summary>
    public static readonly HashSet<string> AppKinds = new() { "HostedFunction", "A653ApplicationComponent", "RDCUApplication", "SwitchApplication" };
    public Item? Get(string id) => ById.GetValueOrDefault(id);
    /// <summary>
    /// Falls back to the item's own name when its AppId does not resolve.
    /// </summary>
    public string AppName(Item? i) => Get(i?.AppId ?? "")?.Name ?? i?.Name ?? "";
    public Item? Port(Item? i) => i is null ? null : Get(i.PortId);
    /// <summary>
    /// Looks up the definition by the item's GuidDef attribute and returns "" when the definition
    /// or key is absent.
    /// </summary>
    public string Def(Item? i, string key) => i is null ? "" : Classes.GetValueOrDefault(i.A("GuidDef"))?.A(key) ?? "";
    public string Value(Item? i, string key) => i is null ? "" : (i.A(key) is { Length: > 0 } value ? value : Def(i, key));
    public string ChannelName(Item? i) => i is null || !ChannelByPort.TryGetValue(i.PortId, out var c) ? "" : c.Name;
    /// <summary>
    /// An RP reads Label from its own definition. A DP takes the nearest A429Word ancestor (itself
    /// included), finds its DP child named LABEL and reads that child's definition. Other kinds
    /// give "". The result is zero-padded to three characters, so "7" becomes "007".
    /// </summary>
    public string Label(Item? i)
    {
        if (i is null) return "";
        var l = i.Kind == "RP" ? Def(i, "Label") : "";
        if (i.Kind == "DP") l = Def(Ancestors(i).FirstOrDefault(x => x.Kind == "A429Word")?.Children.FirstOrDefault(x => x.Kind == "DP" && x.Name == "LABEL"), "Label");
        return l.Length == 0 ? "" : l.PadLeft(3, '0');
    }
    /// <summary>
    /// An RP uses SDIExpected from its definition; anything else reads CodedSet from the definition
    /// of the SDI child of the nearest A429Word.
    /// </summary>
    public string Sdi(Item? i) => i?.Kind == "RP" ? Def(i, "SDIExpected") : Def(Ancestors(i).FirstOrDefault(x => x.Kind == "A429Word")?.Children.FirstOrDefault(x => x.Name == "SDI"), "CodedSet");
    /// <summary>
    /// Yields the item itself first, then each parent up to the root.
    /// </summary>
    public static IEnumerable<Item> Ancestors(Item? i) { while (i is not null) { yield return i; i = i.Parent; } }
    /// <summary>
    /// Depth-first pre-order: each child is followed by its whole subtree.
    /// </summary>
    public static IEnumerable<Item> Descendants(Item i) { foreach (var c in i.Children) { yield return c; foreach (var d in Descendants(c)) yield return d; } }
    /// <summary>
    /// With no resolvable port, the result is a fixed label; any unrecognized port kind counts as
    /// A664.
    /// </summary>
    public string Protocol(Item? i) => Port(i)?.Kind switch { "A429Port" => "A429", "CANPort" => "CAN", "AnalogPort" => "模拟 / 离散", null => "其他", _ => "A664" };
    /// <summary>
    /// Uses the port's Physical attribute and falls back to the item's own Physical only when there
    /// is no port, not when the port's value is empty.
    /// </summary>
    public IEnumerable<Item> PhysicalBuses(Item? i) => i is null ? Array.Empty<Item>() : BusByEndpoint[Port(i)?.A("Physical") ?? i.A("Physical")];
    public void Build(CancellationToken token = default)
    {
        GuidSearchCatalog.Invalidate(this);
        ById = Items.Where(x => x.Id.Length > 0).GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.Last());
        Classes = Definitions.GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.Last());
        // The first pass clears children and resolves parents for every item, so the second pass
        // cannot add duplicates on a repeated Build. Parents missing from ById stay null.
        foreach (var i in Items) { i.Children.Clear(); i.Parent = Get(i.ParentId); }
        foreach (var i in Items) i.Parent?.Children.Add(i);
        Apps = Items.Where(x => AppKinds.Contains(x.Kind) && x.ParentId.Length == 0).ToList();
        var appIds = Apps.Select(x => x.Id).ToHashSet();
        // Only DPs and RPs owned by an App are kept, so DPs inside RemoteGateway apps are excluded
        // here.
        Dps = Items.Where(x => x.Kind == "DP" && appIds.Contains(x.AppId)).ToList();
        Rps = Items.Where(x => x.Kind == "RP" && appIds.Contains(x.AppId)).ToList();
        Vls = Items.Where(x => x.Kind == "VirtualLink").ToList();
        Buses = Items.Where(x => x.Kind == "LB").ToList();
        GatewayRoots = Items.Where(x => x.Kind == "RemoteGateway").ToList();
        // A port listed by several buses maps to all of them.
        BusByEndpoint = Buses.SelectMany(b => b.R("Port_Ref").Select(p => (Bus: b, Port: p))).ToLookup(x => x.Port, x => x.Bus);
        var vlByEndpoint = new Dictionary<string, Item>();
        // If several VLs list the same endpoint, the last one wins.
        foreach (var vl in Vls) foreach (var endpoint in vl.R("Port_Ref")) vlByEndpoint[endpoint] = vl;
        var channels = new Dictionary<(string App, string Name), Channel>();
        ChannelByPort = new();
        // Channels are keyed by (app id, name). For example, two ports of app A with Physical
        // "BUS1" share channel "A|BUS1", whose protocol comes from the first port seen. Ports
        // without Physical are named after their VL's ID, or get a placeholder.
        foreach (var app in Apps)
            foreach (var port in app.Children.Where(x => x.Kind.Contains("Port")))
            {
                var name = port.A("Physical");
                if (name.Length == 0) name = vlByEndpoint.TryGetValue(port.Id, out var vl) ? "VL " + vl.A("ID") : "AFDX（未映射 VL）";
                var key = (app.Id, name);
                if (!channels.TryGetValue(key, out var c)) channels[key] = c = new() { Id = app.Id + "|" + name, Name = name, AppId = app.Id, Protocol = Protocol(port) };
                c.Ports.Add(port); ChannelByPort[port.Id] = c;
            }
        Channels = channels.Values.ToList();
        // For each DP, maps every ancestor from its parent up to, but not including, the root to a
        // table of DP name → DP id. Port ancestors keep the first DP of a name; others keep the
        // last. Inside RemoteGateway apps only port ancestors are recorded.
        var kids = new Dictionary<string, Dictionary<string, string>>();
        foreach (var dp in Items.Where(x => x.Kind == "DP"))
            foreach (var p in Ancestors(dp.Parent).TakeWhile(x => x.Parent is not null))
            {
                if (Get(p.AppId)?.Kind == "RemoteGateway" && !p.Kind.Contains("Port")) continue;
                if (!kids.TryGetValue(p.Id, out var m)) kids[p.Id] = m = new();
                if (p.Kind.Contains("Port")) m.TryAdd(dp.Name, dp.Id);
                else m[dp.Name] = dp.Id;
            }
        GatewayByRp = new();
        GatewayInputUnmatched = 0;
        (string, List<GatewayHop>, bool) Path(Item dp, int depth, HashSet<string> visited)
        {
            // Returns (origin DP id, hops from origin down to this DP, tooDeep). Exceeding depth 4
            // or revisiting a DP stops the chain and sets tooDeep.
            if (depth > 4 || !visited.Add(dp.Id)) return ("", new(), true);
            var port = Port(dp);
            if (port is null) return ("", new(), false);
            var boundary = port.R("Gateway_Ref").Select(Get).FirstOrDefault(x => x is not null);
            // Takes the first non-empty Copy_Ref on the DP or its ancestors below the port.
            var pair = Ancestors(dp).TakeWhile(x => x.Id != port.Id).Select(x => x.R("Copy_Ref").FirstOrDefault()).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
            // A pair that is itself a DP is the source; otherwise the DP with the same name under
            // the pair container is used.
            string source = Get(pair)?.Kind == "DP" ? pair : kids.TryGetValue(pair, out var km) ? km.GetValueOrDefault(dp.Name, "") : "";
            // Fallback: searches each gateway's Dataflow_Ref containers for a same-named DP, and
            // that gateway becomes the boundary.
            if (source.Length == 0) foreach (var g in port.R("Gateway_Ref").Select(Get).OfType<Item>()) { foreach (var f in g.R("Dataflow_Ref")) if (kids.TryGetValue(f, out var km2) && km2.TryGetValue(dp.Name, out var s)) { source = s; boundary = g; break; } if (source.Length > 0) break; }
            var matched = false;
            var src = Get(source);
            if (src is not null)
            {
                var srcPort = Port(src);
                // A gateway whose Dataflow_Ref lists the source's port overrides the boundary and
                // marks the hop as matched.
                if (srcPort is not null) { var owner = port.R("Gateway_Ref").Select(Get).OfType<Item>().FirstOrDefault(x => x.R("Dataflow_Ref").Contains(srcPort.Id)); if (owner is not null) { boundary = owner; matched = true; } }
            }
            if (!matched && source.Length > 0) GatewayInputUnmatched++;
            var hop = new GatewayHop(Get(dp.AppId)?.A("Hardware") ?? "", System.IO.Path.GetFileNameWithoutExtension(dp.File), boundary?.Name ?? "", boundary?.A("Physical") ?? "", port.Name, Ancestors(dp).FirstOrDefault(x => x.Kind == "A664Message")?.A("VLID") ?? "", dp.Id);
            // When the source is itself in a gateway, the upstream chain is traced first and this
            // hop is appended, keeping the hops in origin-to-destination order.
            if (src is not null && Get(src.AppId)?.Kind == "RemoteGateway")
            {
                var (finalSource, hops, tooDeep) = Path(src, depth + 1, visited);
                hops.Add(hop); return (finalSource, hops, tooDeep);
            }
            return (Get(source)?.Kind == "DP" ? source : "", new() { hop }, false);
        }
        // Processed in ordinal file order, each with a fresh visited set; an RP named by several
        // gateway DPs keeps the last path.
        foreach (var gatewayDp in Items.Where(x => x.Kind == "DP" && Get(x.AppId)?.Kind == "RemoteGateway" && x.R("Gw_Pub_Ref").Length != 0).OrderBy(x => x.File, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            var (source, hops, tooDeep) = Path(gatewayDp, 0, new());
            foreach (var gp in gatewayDp.R("Gw_Pub_Ref")) GatewayByRp[gp] = new(gp, source, hops, tooDeep);
        }
        var dpIds = Dps.Select(x => x.Id).ToHashSet();
        Links = new();
        SystemLinks = new(); AppLinks = new();
        foreach (var rp in Rps)
        {
            // Only the first Pub_Ref counts, and it must name an app DP.
            var pub = rp.R("Pub_Ref").FirstOrDefault() ?? "";
            var dp = dpIds.Contains(pub) ? Get(pub) : null;
            var gateway = GatewayByRp.GetValueOrDefault(rp.Id);
            var reasons = new List<string>();
            // Gateway consistency is checked only when both a gateway path and a direct publisher
            // exist.
            if (gateway is not null && dp is not null)
            {
                if (gateway.SourceId.Length == 0) reasons.Add("网关路径不完整");
                else if (gateway.SourceId != dp.Id) reasons.Add("网关路径与 Pub_Ref 不一致");
                if (gateway.TooDeep) reasons.Add("网关级联过深");
            }
            // Label and SDI are compared only for direct A429-to-A429 links, and only when both
            // sides are non-empty.
            if (dp is not null && gateway is null && Protocol(dp) == "A429" && Protocol(rp) == "A429")
            {
                if (Label(dp).Length > 0 && Label(rp).Length > 0 && Label(dp) != Label(rp)) reasons.Add("Label 不一致");
                if (Sdi(dp).Length > 0 && Sdi(rp).Length > 0 && Sdi(dp) != Sdi(rp)) reasons.Add("SDI 不一致");
            }
            if (!Classes.ContainsKey(rp.A("GuidDef")) || (dp is not null && !Classes.ContainsKey(dp.A("GuidDef")))) reasons.Add("定义缺失");
            // Only the last dotted segment of SrcName is compared; "Sys.App.ALT" passes against a
            // DP named "ALT".
            if (dp is not null && rp.A("SrcName").Length > 0 && rp.A("SrcName").Split('.').Last() != dp.Name) reasons.Add("名称与 GUID 不一致");
            // Every RP yields exactly one Link, resolved or not; an empty reason string means no
            // issue was found.
            Links.Add(new(rp, dp, gateway, string.Join("；", reasons)));
            if (dp is not null) { var k=(dp.System,rp.System); SystemLinks[k]=SystemLinks.GetValueOrDefault(k)+1; var a=(dp.AppId,rp.AppId); AppLinks[a]=AppLinks.GetValueOrDefault(a)+1; }
        }
        // The source lookups exclude unresolved links, while ByDestinationApp includes every RP.
        BySource = Links.Where(x => x.Dp is not null).ToLookup(x => x.Dp!.Id);
        BySourceApp = Links.Where(x => x.Dp is not null).ToLookup(x => x.Dp!.AppId);
        ByDestinationApp = Links.ToLookup(x => x.Rp.AppId);
    }
}
