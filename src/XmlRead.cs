/*
 * Extension helpers that read XML attributes with fixed defaults: a missing attribute reads as an
 * empty string, numbers parse with the invariant culture and fall back to a default on failure,
 * and booleans are true only for "true" in any letter case.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Viewer.Core;

internal static class XmlRead
{
    public static string Attr(this XElement element, string name) => element.Attribute(name)?.Value ?? "";
    /// <summary>Attribute value, falling back to <paramref name="defaultValue"/> when the
    /// attribute is absent, empty or whitespace.</summary>
    public static string Attr(this XElement element, string name, string defaultValue)
    {
        string value = element.Attr(name);
        return !string.IsNullOrWhiteSpace(value) ? value : defaultValue;
    }
    /// <summary>
    /// NumberStyles.Integer accepts a sign and surrounding whitespace, so " -7 " gives -7, while
    /// "1.5" or "" gives the default.
    /// </summary>
    public static int IntAttr(this XElement element, string name, int defaultValue = 0)
        => int.TryParse(element.Attr(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
    public static double DoubleAttr(this XElement element, string name, double defaultValue = 0)
        => double.TryParse(element.Attr(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
    public static bool BoolAttr(this XElement element, string name)
        => string.Equals(element.Attr(name), "true", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Children are matched by local name only, ignoring namespaces, so the names "A" and "B" match
    /// both A and x:B.
    /// </summary>
    public static IEnumerable<XElement> ElementsNamed(this XElement element, params string[] names)
        => element.Elements().Where(x => names.Contains(x.Name.LocalName));
}
