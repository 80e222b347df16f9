/*
 * Checks what loading the shared sample dataset yields. It covers RP-to-DP links with their status
 * strings and gateway hops, and link counts grouped by system pair and app pair. It also covers
 * per-item descriptions, search matching and order, and signal-scope counts for every selection
 * kind. The XML fragment of an item and the export guard are checked last. Every test reads the
 * same lazily loaded Sample.Data, so none may change it; tests that edit files use a Sample.Copy
 * instead.
 */
using Viewer.Core;

namespace Viewer.Core.Tests;

/// <summary>One test a job of ../shared/JOBS.md, each through Load on the sample dataset.</summary>
public class JobTests
{
    /// <summary>
    /// Sample.Data is loaded once, so each fresh test instance shares the same IndexData.
    /// </summary>
    readonly IndexData data = Sample.Data;

    [Fact]
    public void LinksResolveEachRpToItsDp()
    {
        // Links come in this fixed order; GONE_IN has no DP, so its Dp name is null, and
        // ALT_207_IN resolves to ALT yet gets a different status.
        Assert.Equal(
            [("ALT_IN", "ALT", "正常"), ("ALT_207_IN", "ALT", "Label 不一致"), ("GONE_IN", null, "未解析"), ("SPD_IN", "SPD", "正常")],
            data.Links.Select(x => (x.Rp.Name, x.Dp?.Name, x.Status)));
        // Links[3] is SPD_IN, so D0000008 is that RP; its gateway path has exactly one hop,
        // compared field by field.
        var hop = Assert.Single(data.GatewayByRp["D0000008"].Hops);
        Assert.Equal(new GatewayHop("RDCU_1", "RDCU_1_GW", "GW_IN", "RDCU_1.J1.ETH1", "GW_OUT", "100", "G0000005"), hop);
        // Same, not Equal: the link holds the very gateway object stored in GatewayByRp.
        Assert.Same(data.GatewayByRp["D0000008"], data.Links[3].Gateway);
        Assert.Equal(3, data.SystemLinks[("FMS", "CDS")]);
        Assert.Equal(3, data.AppLinks[("F0000001", "D0000001")]);
        // F0000006 is ALT's Guid, and both ALT_IN and ALT_207_IN refer to it.
        Assert.Equal(2, data.BySource["F0000006"].Count());
        Assert.Equal(3, data.BySourceApp["F0000001"].Count());
        // Four links end in app D0000001, one more than the three in AppLinks from F0000001, so
        // this count also takes in the link without a DP.
        Assert.Equal(4, data.ByDestinationApp["D0000001"].Count());
        // A429 channels are named by hardware path, A664 ones by VL; "VL 100" appears twice, so
        // entries are not deduplicated.
        Assert.Equal([("DU_1.J2.RX1", "A429"), ("VL 100", "A664"), ("CPM_1.J1.TX3", "A429"), ("VL 100", "A664")], data.Channels.Select(x => (x.Name, x.Protocol)));
    }

    [Fact]
    public void DescribeAnItem()
    {
        // Named is Sample's extension that picks the single DP or RP with that name.
        var alt = data.Named("ALT");
        Assert.Equal(("203", "01", "A429", "CPM_1.J1.TX3"), (data.Label(alt), data.Sdi(alt), data.Protocol(alt), data.ChannelName(alt)));
        Assert.Equal("LB_ALT", Assert.Single(data.PhysicalBuses(alt)).Name);
        Assert.Equal(("FMS_APP", "FMS_TX", "FMS_APP.FMS_TX.ALT_WORD.ALT"), (data.AppName(alt), data.Port(alt)!.Name, alt.Path));
        var rp = data.Named("ALT_IN");
        // For an RP, Label and the raw Label attribute agree.
        Assert.Equal(("203", "01", "203", "ALT_IN"), (data.Label(rp), data.Sdi(rp), data.Value(rp, "Label"), data.Value(rp, "Name")));
        var spd = data.Named("SPD_IN");
        // An A664 signal has no label, and its channel name is its VL.
        Assert.Equal(("A664", "VL 100", ""), (data.Protocol(spd), data.ChannelName(spd), data.Label(spd)));
        // F0000001 is ALT's app, not a signal, so it gets the fallback protocol string.
        Assert.Equal("其他", data.Protocol(data.Get("F0000001")));
    }

    [Fact]
    public void SearchFindsNamesPathsAndGuids()
    {
        // Matching ignores case, and results come in the order listed here.
        Assert.Equal(["ALT_IN", "ALT_207_IN", "ALT_WORD", "ALT", "LB_ALT"], data.Search("alt").Select(x => x.Name));
        // A dotted path matches only when full is set; without it the same text finds nothing.
        Assert.Equal(["ALT"], data.Search("ALT_WORD.ALT", full: true).Select(x => x.Name));
        Assert.Empty(data.Search("ALT_WORD.ALT"));
        // A referred-to GUID finds the referring RPs too, but the exact Id comes first.
        Assert.Equal(["ALT", "ALT_IN", "ALT_207_IN"], data.Search("F0000006").Select(x => x.Name));
        // A pin's GUID finds the port wired to it and the app on its unit.
        Assert.Equal(["FMS_APP", "FMS_TX"], data.Search("H0000003").Select(x => x.Name));
        Assert.Equal(["FMS_TX"], data.Search("H0000003", kind: "A429Port").Select(x => x.Name));
        // C0000004 is the GuidDef that ALT_207_IN refers to, so a definition GUID finds the items
        // that use it.
        Assert.Equal(["ALT_207_IN"], data.Search("C0000004").Select(x => x.Name));
        // A query of only whitespace returns nothing.
        Assert.Empty(data.Search("  "));
    }

    /// <summary>
    /// Total need not equal out + in + internal. Gateway rows report 0, 0, 0 but a total of 1,
    /// while N0000002 gives 0 + 1 + 2 = 3. An unknown kind yields zeros throughout.
    /// </summary>
    [Theory]
    [InlineData("System", "FMS", "", 3, 0, 0, 3)]
    [InlineData("System", "CDS", "", 0, 4, 0, 4)]
    [InlineData("Item", "F0000001", "", 3, 0, 0, 3)]
    [InlineData("Item", "F0000003", "", 2, 0, 0, 2)]
    [InlineData("Item", "N0000001", "", 0, 0, 1, 1)]
    [InlineData("Item", "N0000002", "", 0, 1, 2, 3)]
    [InlineData("Channel", "F0000001|CPM_1.J1.TX3", "", 2, 0, 0, 2)]
    [InlineData("Ports", "F0000007;;D0000006", "", 0, 0, 1, 1)]
    [InlineData("TreeGroup", "IMA 网络配置", "", 0, 1, 3, 4)]
    [InlineData("TreeGroup", "VirtualLinks", "", 0, 0, 1, 1)]
    [InlineData("TreeGroup", "逻辑总线", "", 0, 1, 2, 3)]
    [InlineData("TreeGroup", "远程网关", "", 0, 0, 0, 1)]
    [InlineData("TreeGroup", "RDCU_1", "", 0, 0, 0, 1)]
    [InlineData("Gateway", "RDCU_1_GW", "", 0, 0, 0, 1)]
    [InlineData("GatewayPort", "G0000002", "", 0, 0, 0, 1)]
    [InlineData("Item", "G0000001", "", 0, 0, 0, 1)]
    [InlineData("SystemPair", "FMS", "CDS", 3, 0, 0, 3)]
    [InlineData("AppPair", "F0000001", "D0000001", 3, 0, 0, 3)]
    [InlineData("Unknown", "FMS", "", 0, 0, 0, 0)]
    public void SignalScopeCountsEachDirection(string kind, string id, string other, int @out, int @in, int @internal, int total)
    {
        // The selection is (kind, id, other); other is used only by the pair kinds and is ""
        // otherwise.
        var result = new SignalScopeIndex(data).Query(new(kind, id, other));
        Assert.Equal((@out, @in, @internal, total), (result.Out, result.In, result.Internal, result.Total));
        // The Gateway flag is set exactly for kinds starting with "Gateway" and for the three
        // gateway-tree ids.
        Assert.Equal(kind.StartsWith("Gateway") || id is "远程网关" or "RDCU_1" or "G0000001", result.Gateway);
    }

    [Fact]
    public void SignalScopeLooksUpLinksAndHops()
    {
        var scope = new SignalScopeIndex(data);
        // CDS has one unresolved link, the only link without a DP.
        Assert.Equal(1, scope.Query(new("System", "CDS")).Unresolved);
        Assert.Equal("SPD", scope.ForRp("D0000008")!.Dp!.Name);
        Assert.Equal(2, scope.ForDp("F0000006").Count());
        // Ports are numbered by system, app and channel name; gateway ports follow.
        Assert.Equal([0, 1, 2, 3, 4, int.MaxValue], new[] { "D0000002", "D0000006", "F0000002", "F0000007", "G0000003", "X" }.Select(scope.PortOrder));
        Assert.Equal("G0000005", scope.MatchingHop(scope.ForRp("D0000008")!, new("Gateway", "RDCU_1"))!.DpId);
        // D0000003's link does not pass through RDCU_1, so no hop matches.
        Assert.Null(scope.MatchingHop(scope.ForRp("D0000003")!, new("Gateway", "RDCU_1")));
    }

    [Fact]
    public void XmlFragmentShowsTheItemsElement()
    {
        Assert.Equal("<DP Guid=\"F0000006\" Name=\"ALT\" GuidDef=\"C0000003\" />", DatasetLoader.XmlFragment(data.Named("ALT")));
    }

    [Fact]
    public void GuardExportRefusesFilesInsideTheDataset()
    {
        // A path inside the dataset root throws; a sibling folder whose name merely starts with
        // the root path is allowed, so the check compares folders rather than string prefixes.
        Assert.Throws<IOException>(() => DatasetLoader.GuardExport(Path.Combine(Sample.Root, "FMS", "out.csv"), Sample.Root));
        DatasetLoader.GuardExport(Path.Combine(Sample.Root + "2", "out.csv"), Sample.Root);
    }
}
