using System;
using System.Xml.Linq;

namespace FMCore
{
  public static class Xml3
  {
    /// <summary>
    /// Set each [SerializableProperty] member of target from the node's attributes and child elements.
    /// </summary>
    public static void LoadProperties(XElement node, object target) => throw new NotImplementedException("missing.md §J");
  }
}
