using Viewer.Core;

namespace Viewer.Core.Tests;

/// <summary>The reasons Build gives a link, on an edited copy of the sample.</summary>
public class RuleTests
{
    [Fact]
    public void LinkStatusNamesEachFault()
    {
        using var copy = new Sample.Copy();
        var cds = Path.Combine("CDS", "CDS.xml");
        copy.Edit(Path.Combine("Definitions", "Classes.xml"), "Name=\"ALT\" Label=\"203\" SDIExpected=\"01\"", "Name=\"ALT\" Label=\"203\" SDIExpected=\"02\"");
        copy.Edit(cds, "GuidDef=\"C0000004\"", "GuidDef=\"C00000FF\"");
        copy.Edit(cds, "SrcGuid=\"F00000FF\"", "SrcGuid=\"F0000006\"");
        copy.Edit(cds, "SrcGuid=\"F0000009\" SrcName=\"FMS_APP.FMS_ETH.SPD_MSG.SPD\"", "SrcGuid=\"F0000006\" SrcName=\"ALT\"");
        Assert.Equal(["SDI 不一致", "定义缺失", "SDI 不一致；名称与 GUID 不一致", "网关路径与 Pub_Ref 不一致"], DatasetLoader.Load(copy.Root).Links.Select(x => x.Status));

        // A gateway whose dataflow does not hold the forwarded DP leaves the path without a source.
        copy.Edit("RDCU_1_GW.xml", "<Dataflow_Ref SrcGuid=\"F0000007\" />", "<Dataflow_Ref SrcGuid=\"F0000002\" />");
        var data = DatasetLoader.Load(copy.Root);
        Assert.Equal("", data.GatewayByRp["D0000008"].SourceId);
        Assert.Equal("网关路径不完整", data.Links[3].Status);
    }
}
