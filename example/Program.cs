/*
 * Loads drawing.xml from beside the program, calls Add with the gear kind on the first closed
 * poly, then prints each unit's type, name and bounds.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FMLayer;

var folder = new Folder();
folder.LoadXml(XElement.Load(Path.Combine(AppContext.BaseDirectory, "drawing.xml")));
folder.AllPolys().First(p => p.Closed).Add(Layer.UnitKind.Gear);
foreach (Unit unit in folder.AllUnits())
  Console.WriteLine($"{unit.GetType().Name,-15} {unit.Name,-8} {unit.Bounds}");
