/*
 * Forwards index searches to GuidSearchCatalog with the query, full and kind.
 */
namespace Viewer.Core;

public sealed partial class IndexData
{
    public IEnumerable<Item> Search(string query, bool full = false, string kind = "") => GuidSearchCatalog.Search(this, query, full, kind);
}
