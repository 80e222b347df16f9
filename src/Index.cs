/*
 * Loads a folder of ICD XML files into IndexData, making each element with a Guid attribute an
 * Item that is linked to its owning app, port and parent by id and keeps its attributes and
 * reference GUIDs for lookup and search. Load fingerprints the file list by size and write time.
 * When the fingerprint matches the per-user binary cache it reads the cache; otherwise it parses
 * and writes a new cache, and either way it ends with IndexData.Build. XmlFragment re-reads one
 * element's source text, and GuardExport refuses export targets inside the dataset.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Viewer.Core;

/// <summary>
/// One Guid-bearing XML element; Id, AppId, PortId and ParentId hold Guid values, and every
/// property except Parent and Children is stored in the binary cache.
/// </summary>
public sealed class Item
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";

    [JsonIgnore]
    public Item? Parent { get; set; }
    public string System { get; set; } = "";
    public string AppId { get; set; } = "";
    public string PortId { get; set; } = "";
    public string ParentId { get; set; } = "";
    public string File { get; set; } = "";
    public int Line { get; set; }
    public Dictionary<string, string> Attrs { get; set; } = [];
    public Dictionary<string, string[]> Refs { get; set; } = [];

    [JsonIgnore]
    public List<Item> Children { get; } = [];

    /// <summary>
    /// Missing keys read as "" and missing refs as an empty array, so callers test Length rather
    /// than null.
    /// </summary>
    public string A(string key) => Attrs.GetValueOrDefault(key, "");

    public string[] R(string key) => Refs.GetValueOrDefault(key, []);

    [JsonIgnore]
    public string Path => Parent is null ? Name : Parent.Path + (Name.Length > 0 ? "." + Name : "");

    public override string ToString() => Name;
}

/// <summary>
/// Search lists channels as Items of Kind "Channel", taking their system from the item with AppId.
/// </summary>
public sealed class Channel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string AppId { get; set; } = "";
    public string Protocol { get; set; } = "";
    public List<Item> Ports { get; } = [];

    public override string ToString() => Name;
}

public static class DatasetLoader
{
    // With --verify, a test root taken from the environment replaces
    // the per-user cache location.
    public static readonly string UserRoot =
        Environment.GetCommandLineArgs().Contains("--verify")
        && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENVOVIO_IO_TEST_USER_ROOT"))
            ? Path.GetFullPath(Environment.GetEnvironmentVariable("FENVOVIO_IO_TEST_USER_ROOT")!)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENVOVIO-IO", "IcdViewer");

    /// <summary>
    /// Takes the first 24 hex digits (96 bits) of the SHA-256 of the upper-cased full path, so one
    /// folder spelled in different case shares one cache file.
    /// </summary>
    public static string Hash(string path)
        => System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))).Substring(0, 24);

    /// <summary>
    /// Reads every *.xml below root: Definitions/ and Hardware/ hold classes and hardware, any other
    /// first folder is a system, files in root itself belong to system "". The parsed result is
    /// cached under UserRoot until a file is added, removed or rewritten.
    /// </summary>
    public static IndexData Load(string root, CancellationToken token = default)
    {
        root = Path.GetFullPath(root);
        // The ordinal sort makes the signature independent of the order in which directories are
        // enumerated.
        var files = Directory.GetFiles(root, "*.xml", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        string Stamp(string relative)
        {
            var info = new FileInfo(Path.Combine(root, relative));
            return $"{relative}|{info.Length}|{info.LastWriteTimeUtc.Ticks}\n";
        }
        // The signature changes when a file is added, removed, resized or rewritten; an edit that
        // keeps both length and write time goes unseen.
        var signature = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(files.Select(Stamp)))));
        var cache = Path.Combine(UserRoot, Hash(root) + ".cache");
        var d = new IndexData { Root = root, Signature = signature };
        if (File.Exists(cache))
        {
            using var r = new BinaryReader(File.OpenRead(cache));
            // A cache with another Version or another file set is ignored and overwritten below.
            if (r.ReadInt32() == d.Version && r.ReadString() == signature)
            {
                // The cache holds only the parsed lists, so Build still runs, as it does after a
                // fresh parse.
                d = ReadCache(r, root, signature);
                d.Build(token);
                return d;
            }
        }
        var systems = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var relative in files)
        {
            token.ThrowIfCancellationRequested();
            var file = Path.Combine(root, relative);
            var parts = relative.Split(Path.DirectorySeparatorChar);
            var folder = parts.Length > 1 ? parts[0] : "";
            // Only the first folder decides: "Hardware/a/b.xml" goes to Hardware, "Sys1/x.xml" to
            // Items under system "Sys1", and "top.xml", with one part, to Items under system "".
            var target = folder.Equals("Definitions", StringComparison.OrdinalIgnoreCase) ? d.Definitions : folder.Equals("Hardware", StringComparison.OrdinalIgnoreCase) ? d.Hardware : d.Items;
            var sys = target == d.Items ? folder : "";
            if (sys.Length > 0) systems.Add(sys);
            void Walk(IEnumerable<XElement> elements, Item? owner, string path)
            {
                foreach (var e in elements)
                {
                    // Ref elements and elements without a Guid are passed through; what they hold
                    // hangs on the nearest Guid-bearing ancestor.
                    if (e.Attribute("Guid") is null || e.Name.LocalName.EndsWith("Ref", StringComparison.Ordinal)) { Walk(e.Elements(), owner, path); continue; }
                    var id = XmlRead.Attr(e, "Guid");
                    // An item with no Guid-bearing ancestor is its own app, so its AppId is its
                    // own Guid and its descendants inherit it; an element whose name contains Port
                    // sets PortId for itself and everything below it.
                    var item = Convert(e, file, sys, owner?.AppId ?? id, e.Name.LocalName.Contains("Port") ? id : owner?.PortId ?? "", owner?.Id ?? "");
                    var itemPath = owner is null ? item.Name : path + "." + item.Name;
                    // Hardware items record the dotted path of names from their topmost
                    // Guid-bearing ancestor; GuidSearchCatalog groups hardware by this path to
                    // resolve bindings.
                    if (target == d.Hardware) item.Attrs["SearchHardwarePath"] = itemPath;
                    target.Add(item);
                    Walk(e.Elements(), item, itemPath);
                }
            }
            try
            {
                // Opened as XmlFragment opens it, with line info kept for Item.Line. The file is parsed
                // whole before Walk, so a broken file adds no items.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                Walk([XDocument.Load(reader, LoadOptions.SetLineInfo).Root!], null, "");
            }
            catch (Exception ex) when (ex is XmlException or IOException)
            {
                // The file is skipped and reported; exceptions of other types stop the load.
                d.Failures.Add($"{relative}: {ex.Message}");
            }
        }
        d.Systems = [.. systems];
        // Counts only root hardware items, those with no owner.
        d.HardwareCount = d.Hardware.Count(x => x.ParentId.Length == 0);
        Directory.CreateDirectory(UserRoot);
        using (var w = new BinaryWriter(File.Create(cache)))
        {
            w.Write(d.Version);
            w.Write(signature);
            WriteCache(w, d);
        }
        d.Build(token);
        return d;
    }

    private static Item Convert(XElement e, string file, string sys, string app, string port, string parent)
    {
        var item = new Item { Id = XmlRead.Attr(e, "Guid"), Name = XmlRead.Attr(e, "Name"), Kind = e.Name.LocalName, File = file, System = sys, AppId = app, PortId = port, ParentId = parent, Line = ((IXmlLineInfo?)e)?.LineNumber ?? 0 };
        item.Attrs = e.Attributes().ToDictionary(x => x.Name.LocalName, x => x.Value);
        // Each kind of *_Ref child becomes one Refs entry listing the SrcGuid of every such child,
        // or the DestGuid for Gw_Pub_Ref.
        foreach (var group in e.Elements().Where(x => x.Name.LocalName.EndsWith("_Ref")).GroupBy(x => x.Name.LocalName))
            item.Refs[group.Key] = group.Select(x => XmlRead.Attr(x, group.Key =="Gw_Pub_Ref" ? "DestGuid":"SrcGuid")).ToArray();
        // GUIDs from nested Ref and Guid-less children are deduplicated case-insensitively and
        // stored as SearchGuid_Ref, so search reaches values that no *_Ref entry holds.
        var found = SearchRefs(e).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (found.Length > 0) item.Refs["SearchGuid_Ref"] = found;
        var pub = e.Elements().FirstOrDefault(x => x.Name.LocalName == "Pub_Ref");
        if (pub is not null) item.Attrs["SrcName"] = XmlRead.Attr(pub, "SrcName");
        return item;
    }

    internal static IEnumerable<string> SearchRefs(XElement owner)
    {
        foreach (var child in owner.Elements())
        {
            // Guid-bearing elements whose names do not end in Ref become items of their own in
            // Load's Walk, so their GUIDs stay with them; everything else is searched to any
            // depth.
            if (!child.Name.LocalName.EndsWith("Ref", StringComparison.Ordinal) && child.Attribute("Guid") is not null) continue;
            foreach (var attribute in child.Attributes().Where(a => a.Name.LocalName.Contains("Guid", StringComparison.OrdinalIgnoreCase)))
                if (attribute.Value.Length > 0) yield return attribute.Value;
            foreach (var value in SearchRefs(child)) yield return value;
        }
    }

    private static void WriteCache(BinaryWriter w, IndexData d)
    {
        // A string table: each distinct string is stored once, and items refer to it by index.
        var strings = new Dictionary<string, int>(StringComparer.Ordinal);
        int Add(string s)
        {
            if (strings.TryGetValue(s, out var index)) return index;
            index = strings.Count;
            strings.Add(s, index);
            return index;
        }
        void Write(string value) => w.Write(strings[value]);
        Add("");
        foreach (var s in d.Systems) Add(s);
        foreach (var s in d.Failures) Add(s);
        // Every string that Write emits must be added in this pass, because Write looks up indices
        // and throws on a string missing here.
        foreach (var item in d.Items.Concat(d.Definitions).Concat(d.Hardware))
        {
            foreach (var s in new[] { item.Id, item.Kind, item.Name, item.System, item.AppId, item.PortId, item.ParentId, item.File })
                Add(s);
            foreach (var p in item.Attrs)
            {
                Add(p.Key);
                Add(p.Value);
            }
            foreach (var p in item.Refs)
            {
                Add(p.Key);
                foreach (var value in p.Value) Add(value);
            }
        }
        w.Write(strings.Count);
        // ReadCache assigns indices by position, so the order of Keys must match the indices that
        // Add handed out.
        foreach (var s in strings.Keys) w.Write(s);
        w.Write(d.Systems.Length);
        foreach (var s in d.Systems) Write(s);
        w.Write(d.HardwareCount);
        w.Write(d.Failures.Count);
        foreach (var s in d.Failures) Write(s);
        // Per item it writes eight header indices (Id, Kind, Name, System, AppId, PortId,
        // ParentId, File), then Line, then counted attribute pairs and counted ref lists;
        // ReadCache reads the same layout.
        void WriteItems(List<Item> items)
        {
            w.Write(items.Count);
            foreach (var item in items)
            {
                foreach (var s in new[] { item.Id, item.Kind, item.Name, item.System, item.AppId, item.PortId, item.ParentId, item.File }) Write(s);
                w.Write(item.Line);
                w.Write(item.Attrs.Count);
                foreach (var p in item.Attrs)
                {
                    Write(p.Key);
                    Write(p.Value);
                }
                w.Write(item.Refs.Count);
                foreach (var p in item.Refs)
                {
                    Write(p.Key);
                    w.Write(p.Value.Length);
                    foreach (var v in p.Value) Write(v);
                }
            }
        }
        WriteItems(d.Items);
        WriteItems(d.Definitions);
        WriteItems(d.Hardware);
    }
    private static IndexData ReadCache(BinaryReader r, string root, string signature)
    {
        var d = new IndexData { Root = root, Signature = signature };
        // Reads what WriteCache wrote after the version and signature, which Load has already
        // consumed.
        var strings = new string[r.ReadInt32()];
        for (var i = 0; i < strings.Length; i++) strings[i] = r.ReadString();
        string S() => strings[r.ReadInt32()];
        // Object initializers run in written order, so the eight S() calls consume indices in the
        // order WriteItems wrote them.
        Item ReadHeader() => new()
        {
            Id = S(), Kind = S(), Name = S(), System = S(), AppId = S(), PortId = S(), ParentId = S(), File = S(), Line = r.ReadInt32()
        };
        d.Systems = Enumerable.Range(0, r.ReadInt32()).Select(i => S()).ToArray();
        d.HardwareCount = r.ReadInt32();
        for (int n = r.ReadInt32(); n-- > 0;) d.Failures.Add(S());
        Item[] ReadItems()
        {
            var items = new Item[r.ReadInt32()];
            for (int i = 0; i < items.Length; i++)
            {
                var item = ReadHeader();
                // The key's S() runs before the value's, matching the order in which each pair was
                // written.
                for (int n = r.ReadInt32(); n-- > 0;) item.Attrs[S()] = S();
                // ToArray forces the values to be read now; a lazy sequence would read the stream
                // later and out of order.
                for (int n = r.ReadInt32(); n-- > 0;) item.Refs[S()] = Enumerable.Range(0, r.ReadInt32()).Select(_ => S()).ToArray();
                items[i] = item;
            }
            return items;
        }
        d.Items.AddRange(ReadItems());
        d.Definitions.AddRange(ReadItems());
        d.Hardware.AddRange(ReadItems());
        return d;
    }

    /// <summary>
    /// Reopens the source file and returns the first element whose Guid equals the item's Id
    /// exactly, or the whole document when none does.
    /// </summary>
    public static string XmlFragment(Item i)
    {
        using var stream = new FileStream(i.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var document = XDocument.Load(reader);
        var element = document.Descendants().FirstOrDefault(x => XmlRead.Attr(x, "Guid") == i.Id);
        return element?.ToString() ?? document.ToString();
    }

    public static void GuardExport(string file, string dataset)
    {
        var output = Path.GetFullPath(file);
        // The trailing separator keeps a sibling such as "Set2" from counting as inside "Set";
        // paths compare case-insensitively.
        var source = Path.GetFullPath(dataset).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (output.StartsWith(source, StringComparison.OrdinalIgnoreCase))
            throw new IOException("软件只读：请把导出文件保存到 ICD 数据集之外。");
    }
}
