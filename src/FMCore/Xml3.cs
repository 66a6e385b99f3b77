/*
 * Fills objects from XML by reflection. LoadProperties finds each member marked
 * [SerializableProperty] and hands its attribute text or child element to Parse. Parse turns text
 * into a value by the member's type. Object-valued members go to ParseElement, which creates the
 * object and fills it either through its own ILoadXml or by recursing into LoadProperties.
 * Segments are built by Construct, which passes attribute values to a constructor's parameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using FMGeometry;

namespace FMCore
{
  public static class Xml3
  {
    /// <summary>
    /// DeclaredOnly lists each level's members once, so the BaseType walk below visits no member
    /// twice.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>
    /// Set each [SerializableProperty] member of target from the node's attribute or child element of its XML name:
    /// the attribute's name, else the member name without a leading '_'.
    /// </summary>
    public static void LoadProperties(XElement node, object target)
    {
      // Private fields are only visible on the type that declares them, so the loop climbs through
      // every base type.
      for (Type t = target.GetType(); t != null; t = t.BaseType)
        foreach (MemberInfo m in t.GetMembers(Members).Where(m => m is FieldInfo || m is PropertyInfo))
        {
          var attr = m.GetCustomAttribute<SerializablePropertyAttribute>();
          if (attr == null)
            continue;
          // For example, the field _Module is read from "Module".
          string name = attr.Name ?? m.Name.TrimStart('_');
          XElement elem = node.Element(name);
          string text = node.Attribute(name)?.Value;
          // When neither an attribute nor an element is present, the member keeps its current
          // value. When both are present, the attribute text wins.
          if (elem == null && text == null)
            continue;
          if (m is FieldInfo f)
            f.SetValue(target, Parse(f.FieldType, text, elem));
          else
            ((PropertyInfo)m).SetValue(target, Parse(((PropertyInfo)m).PropertyType, text, elem));
        }
    }

    private static object Parse(Type type, string text, XElement elem)
    {
      type = Nullable.GetUnderlyingType(type) ?? type;
      // Only when there is no attribute text is a class or interface type read from the child
      // element. String, double[] and List<Vector2> are still read as text.
      if (text == null && (type.IsClass || type.IsInterface) && type != typeof(string) && type != typeof(double[]) && type != typeof(List<Vector2>))
        return ParseElement(type, elem);
      text ??= elem.Value;
      if (type == typeof(string))
        return text;
      if (type.IsEnum)
        return Enum.Parse(type, text);
      if (type == typeof(Color))
        return ParseColor(text.Trim());
      if (type == typeof(double[]))
        return Numbers(text);
      // Takes the first pair of numbers, so "3 4" gives (3, 4). Fewer than two numbers throws.
      if (type == typeof(Vector2))
        return Points(text)[0];
      if (type == typeof(List<Vector2>))
        return Points(text);
      // The invariant culture makes "1.5" parse the same whatever the machine's locale.
      return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Objects held as child elements: units and lists of units or segments, styles and fonts
    /// </summary>
    private static object ParseElement(Type type, XElement elem)
    {
      if (type == typeof(IEnumerable<Segment>))
        return elem.Elements().Select(e => (Segment)Construct(typeof(Segment).Assembly.GetType("FMGeometry." + e.Name.LocalName), e)).ToList();
      if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
      {
        Type itemType = type.GetGenericArguments()[0];
        var list = (System.Collections.IList)Activator.CreateInstance(type);
        foreach (XElement e in elem.Elements())
        {
          // The element name picks the concrete type from the item type's namespace and assembly.
          // An unknown, abstract or unrelated type throws FormatException.
          Type t = itemType.Assembly.GetType(itemType.Namespace + "." + e.Name.LocalName);
          if (t == null || t.IsAbstract || !itemType.IsAssignableFrom(t))
            throw new FormatException($"Unknown {itemType.Name} type '{e.Name.LocalName}'");
          list.Add(ParseElement(t, e));
        }
        return list;
      }
      // Passing true lets a non-public parameterless constructor be used.
      object obj = Activator.CreateInstance(type, true);
      if (obj is ILoadXml loader)
        loader.LoadXml(elem);
      else
        LoadProperties(elem, obj);
      return obj;
    }

    /// <summary>
    /// Build an object through its widest constructor, each parameter from the attribute of its name
    /// </summary>
    private static object Construct(Type type, XElement elem)
    {
      if (type == null || type.IsAbstract)
        throw new FormatException($"Unknown segment type '{elem.Name.LocalName}'");
      string attr(ParameterInfo p) => elem.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, p.Name, StringComparison.OrdinalIgnoreCase))?.Value;
      // Each required parameter must match an attribute by name, ignoring case. Of the usable
      // constructors, the one with the most parameters wins. First throws when none fits.
      ConstructorInfo ctor = type.GetConstructors().Where(c => c.GetParameters().All(p => p.IsOptional || attr(p) != null))
        .OrderByDescending(c => c.GetParameters().Length).First();
      // An optional parameter with no matching attribute gets its declared default.
      return ctor.Invoke(ctor.GetParameters().Select(p => attr(p) is string text ? Parse(p.ParameterType, text, null) : p.DefaultValue).ToArray());
    }

    private static Color ParseColor(string text)
    {
      if (text.Length == 0)
        return Color.Empty;
      if (!text.StartsWith("#"))
        return Color.FromName(text);
      uint argb = uint.Parse(text.Substring(1), NumberStyles.HexNumber);
      // Seven characters ("#RRGGBB") gets full alpha, so "#FF0000" becomes 0xFFFF0000. Longer hex
      // is taken as ARGB as it stands.
      return Color.FromArgb((int)(text.Length == 7 ? argb | 0xFF000000 : argb));
    }

    /// <summary>
    /// "1, 2;3" gives [1, 2, 3].
    /// </summary>
    private static double[] Numbers(string text) =>
      text.Split(new[] { ' ', ',', ';', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

    private static List<Vector2> Points(string text)
    {
      double[] n = Numbers(text);
      // Numbers are paired in order, and an odd last one is dropped: five numbers give two points.
      return Enumerable.Range(0, n.Length / 2).Select(i => new Vector2(n[2 * i], n[2 * i + 1])).ToList();
    }
  }
}
