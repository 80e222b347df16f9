/*
 * Loads fresh temp copies of the sample to check how DatasetLoader reads folders and reuses its
 * cache. The first test shows three things: folder names match in any case, a cancelled token
 * aborts the load, and a broken XML file is reported while the rest loads. The second test shows
 * that an edit keeping a file's length and write time is served from the cache unseen, while
 * changing the write time alone forces a reload that picks it up.
 */
using Viewer.Core;

namespace Viewer.Core.Tests;

public class LoadTests
{
    [Fact]
    public void LoadReadsFoldersIntoItemsDefinitionsAndHardware()
    {
        // Each test works on its own copy, because it moves folders and writes files; disposing it
        // removes the copy and its cache.
        using var copy = new Sample.Copy();
        // Folder names match in any case; a broken file is listed and the rest still loads.
        Directory.Move(Path.Combine(copy.Root, "Definitions"), Path.Combine(copy.Root, "definitions"));
        // The unclosed element leaves this file unparsable.
        File.WriteAllText(Path.Combine(copy.Root, "CDS", "Broken.xml"), "<HostedFunction Guid=\"X\">");
        // A token cancelled before the call makes Load throw rather than return partial data.
        Assert.Throws<OperationCanceledException>(() => DatasetLoader.Load(copy.Root, new CancellationToken(true)));
        var data = DatasetLoader.Load(copy.Root);

        // Systems lists only named folders, so the top-level system "" is not among them.
        Assert.Equal(["CDS", "FMS"], data.Systems);
        Assert.Equal(3, data.HardwareCount);
        // Each failure starts with the file's path relative to the root, then ": ".
        Assert.StartsWith(Path.Combine("CDS", "Broken.xml") + ": ", Assert.Single(data.Failures));
        var alt = data.Named("ALT");
        Assert.Equal(("FMS", "F0000001", "F0000002", "F0000003", 7), (alt.System, alt.AppId, alt.PortId, alt.ParentId, alt.Line));
        Assert.Equal("203", data.Def(alt, "Label"));
        Assert.Equal("CPM_1.J1.TX3", data.Hardware.Single(x => x.Id == "H0000003").A("SearchHardwarePath"));
        // Top-level files belong to system "", and a gateway's DPs carry the gateway as their app.
        Assert.Equal(("", ""), (data.Get("N0000001")!.System, data.Get("N0000001")!.ParentId));
        Assert.Equal("G0000001", data.Get("G0000005")!.AppId);
    }

    [Fact]
    public void CacheIsReusedUntilAFileChanges()
    {
        using var copy = new Sample.Copy();
        var first = DatasetLoader.Load(copy.Root);
        // The first load writes the cache file at the path Copy.Cache predicts.
        Assert.True(File.Exists(copy.Cache));
        // Same length and write time: the signature holds, so the cache answers and the edit is not seen.
        var classes = Path.Combine(copy.Root, "Definitions", "Classes.xml");
        var written = File.GetLastWriteTimeUtc(classes);
        // Swapping "207" for "203" keeps the file length unchanged, and restoring the write time
        // hides the edit from the signature.
        copy.Edit(Path.Combine("Definitions", "Classes.xml"), "Label=\"207\"", "Label=\"203\"");
        File.SetLastWriteTimeUtc(classes, written);
        var second = DatasetLoader.Load(copy.Root);
        Assert.Equal(first.Signature, second.Signature);
        Assert.Equal(first.Links.Select(x => (x.Rp.Path, x.Dp?.Path, x.Status, x.Gateway?.Hops.Count)), second.Links.Select(x => (x.Rp.Path, x.Dp?.Path, x.Status, x.Gateway?.Hops.Count)));
        // The cached load gives the same links and items as the first, so the edit stays unseen.
        Assert.Equal(first.Items.Select(x => (x.Id, x.Line, x.Attrs.Count)), second.Items.Select(x => (x.Id, x.Line, x.Attrs.Count)));

        // Moving only the write time changes the signature, so the next load rereads the files and
        // ALT_207_IN now shows the same status as ALT_IN.
        File.SetLastWriteTimeUtc(classes, DateTime.UtcNow);
        var third = DatasetLoader.Load(copy.Root);
        Assert.NotEqual(first.Signature, third.Signature);
        Assert.Equal("正常", third.Links.Single(x => x.Rp.Name == "ALT_207_IN").Status);
    }
}
