namespace Viewer.Core;

/// Evaluation scope: kind of scope, its id, and an optional second id.
public sealed record SignalScopeTarget(string Kind, string Id, string Other = "");

/// A signal link within evaluation scope + export direction.
public sealed record ScopedSignalLink(Link Link, string Direction);

/// Result of evaluating a scope: scoped links, gateway flag, and per-direction counts.
public sealed record SignalScopeResult(IReadOnlyList<ScopedSignalLink> Rows, bool Gateway = false)
{
    public int Total => Rows.Count;
    /// <summary>
    /// Other Direction strings count only toward Total.
    /// </summary>
    public int Out => Rows.Count(r => r.Direction == "出");
    public int In => Rows.Count(r => r.Direction == "入");
    public int Internal => Rows.Count(r => r.Direction == "内部");
    /// <summary>
    /// Counted regardless of direction, so these links may also be in Out, In or Internal.
    /// </summary>
    public int Unresolved => Rows.Count(r => r.Link.Dp == null);
}
