using System.Xml.Linq;

namespace Acars.Utils;

public static class XmlExtensions
{
    /// <summary>
    /// The element's attribute of that name in any case, or null.
    /// </summary>
    public static XAttribute AttributeIgnoreCase(this XElement element, string name) =>
        element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
}
