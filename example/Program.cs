// Loads a dataset folder and prints what Viewer.Core makes of it:
// dotnet run --project example -- example/dataset [search text]
using Viewer.Core;

// args[0] must name the dataset folder; with no argument, indexing args throws before anything is
// printed.
var data = DatasetLoader.Load(args[0]);
Console.WriteLine($"systems {data.Systems.Length}, items {data.Items.Count}, links {data.Links.Count}, hardware {data.HardwareCount}, failures {data.Failures.Count}");
foreach (var failure in data.Failures) Console.WriteLine("  failure: " + failure);

Console.WriteLine("links:");
foreach (var link in data.Links)
{
    // An unresolved link has no Dp, so the right side of the arrow falls back to the RP's own
    // SrcName attribute.
    Console.WriteLine($"  {link.Rp.Path} <- {link.Dp?.Path ?? link.Rp.A("SrcName")}: {link.Status}");
    // Links without a gateway loop over an empty collection, so hop lines appear only under
    // gateway-routed links.
    foreach (var hop in link.Gateway?.Hops ?? [])
        Console.WriteLine($"    via {hop.Rdcu} {hop.File}: {hop.Input} -> {hop.Output} (VL {hop.Vl})");
}

var scope = new SignalScopeIndex(data);
Console.WriteLine("signal scope:");
foreach (var system in data.Systems)
{
    // Each system is queried as kind "System" with its name as id, and the result splits its
    // signals by direction.
    var result = scope.Query(new("System", system));
    Console.WriteLine($"  {system}: out {result.Out}, in {result.In}, internal {result.Internal}, unresolved {result.Unresolved}");
}

// A search runs only when a second argument is given.
if (args.Length > 1)
{
    Console.WriteLine($"search \"{args[1]}\":");
    foreach (var item in data.Search(args[1])) Console.WriteLine($"  {item.Kind} {item.Path}");
}
