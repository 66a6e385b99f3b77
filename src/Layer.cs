/*
 * Keeps an ordered list of child units, sets each child's Parent to this layer when it is added
 * and clears it when it is removed, and raises a "Units" change after most structural edits.
 * Geometry edits such as cleanup, smoothing and arc conversion are passed to the polys reached by
 * FirstStrictPolys, which descends through nested layers but not into a poly's SubLayer. Nest,
 * UnNest, Collapse and SetPaintOrder rebuild the hierarchy from containment or bounds. Coalesce
 * joins open polys of equal style end to end. OptimizeStyle moves values shared by all children up
 * into this layer's style. Add builds preset shapes sized to the interior of an enclosing poly.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

using FMCore;
using FMGeometry;
using System.ComponentModel;

namespace FMLayer
{
  [DebuggerDisplay("Layer ({Count})")]
  public class Layer : Unit
  {
    public const double PixelCloseness = 0.86;

    #region Members

    protected List<Unit> _Units = new List<Unit>();

    #endregion

    #region Construction

    public Layer()
    {
    }

    public Layer(IEnumerable<Unit> list)
      : this()
    {
      AddRange(list);
    }

    public Layer(params Unit[] list)
      : this(list.AsEnumerable())
    {
    }

    /// <summary>
    /// Builds the tree from a NestedPath: each child path becomes a Poly that keeps its Hole flag,
    /// and a child with further children gets a SubLayer built recursively from that child.
    /// </summary>
    public Layer(NestedPath np) : this()
    {
      foreach (NestedPath npe in np.NestedPaths)
      {
        var p = new Poly(npe.Path) { Hole = npe.Hole };
        AddUnit(p);
        if (npe.NestedPaths.Count > 0)
          p.SubLayer = new Layer(npe);
      }
    }

    /// <summary>
    /// Each shape is cloned before wrapping, so the new non-hole polys do not share the caller's
    /// shapes.
    /// </summary>
    public Layer(List<Shape> shapes) : this(shapes.Select(s=> new Poly(s.Clone(),hole:false)))
    {

    }

    /// <summary>
    /// Only Unit senders are forwarded, with the name prefixed, so a child's "Style" change
    /// surfaces here as "Units.Style".
    /// </summary>
    public override void OnSubChange(object? sender, string propertyName)
    {
      if (sender is Unit)
        RaisePropertyChanged("Units." + propertyName);
    }

    /// <summary>
    /// Deep copy: the settings come from CloneSettings, then each child's clone is added through
    /// AddUnit, which sets its Parent to the new layer.
    /// </summary>
    public override Unit Clone()
    {
      Layer ret = CloneSettings(); //Copy settings
      foreach (Unit u in Units)
        ret.AddUnit(u.Clone());
      return ret;
    }

    public Layer CloneSettings()
    {
      // Copies only settings onto a fresh, empty Layer; no children are copied.
      return (Layer)CopySettings(new Layer());
    }

    #endregion

    #region Properties

    [SerializableProperty()]
    public List<Unit> Units
    {
      // The setter sets Parent on every item of the new list but raises no change and does not
      // clear Parent on the old items; RemoveAll clears those itself before assigning.
      [DebuggerStepThrough]
      get => _Units;
      [DebuggerStepThrough]
      protected set
      {
        _Units = value;
        _Units.ForEach(unit => unit.Parent = this);
      }
    }

    public override int ChildIndex(object child)
    {
      // Returns -1 when the unit is not a direct child, because List.IndexOf does so.
      if (child is not Unit u)
        throw new ArgumentException("ChildIndex: must be Unit");
      return Units.IndexOf(u);
    }

    /// <summary>
    /// The index is clamped into range, e.g. 7 with three children returns Units[2].
    /// </summary>
    public override ISelectable? ChildFromIndex(int inx) => Units[Math2.MinMax(inx, 0, Count - 1)];

    public override IEnumerable<Poly> FirstPolys() => Units.SelectMany(u => u.FirstPolys());

    /// <summary>
    /// Units that are neither Layer nor Poly are skipped; layers recurse, and a poly returns itself
    /// without visiting its SubLayer.
    /// </summary>
    public IEnumerable<Poly> FirstStrictPolys() => Units.Where(u => u is Layer || u is Poly).
      SelectMany(u => { Layer? l = u as Layer; return l == null ? new Poly?[] { u as Poly } : l.FirstStrictPolys(); }).
      Where(p => p != null).Cast<Poly>();

    public IEnumerable<Poly> PolyUnits() => Units.OfType<Poly>();

    public override IEnumerable<Poly> AllPolys() => Units.SelectMany(u => u.AllPolys());

    public override IEnumerable<Poly> AllEditablePolys() => Units.SelectMany(u => u.AllEditablePolys());

    /// <summary>
    /// This layer itself is yielded first, ahead of every child's own AllUnits.
    /// </summary>
    public override IEnumerable<Unit> AllUnits() => (new Layer[] { this }).
      Concat(Units.SelectMany(u => u.AllUnits()));

    public IEnumerable<Poly> AllStrictPolys() => AllUnits().OfType<Poly>();

    public override IEnumerable<object> SubEntities() => Units;

    #endregion

    #region Unit Collection

    [DebuggerStepThrough]
    public bool Remove(Unit unit)
    {
      // Parent is cleared and a change raised only when the unit was really a child.
      bool ret = Units.Remove(unit);
      if (ret)
      {
        unit.Parent = null;
        RaisePropertyChanged("Units");
      }
      return ret;
    }

    public void Remove(IEnumerable<Unit> list)
    {
      // Raises one change for the whole batch, even when nothing was removed.
      foreach (Unit u in list)
        if (Units.Remove(u))
          u.Parent = null;
      RaisePropertyChanged("Units");
    }

    public void RemovePolys(Func<Poly, bool> action)
    {
      // ToList takes a snapshot first so Units is not modified while being enumerated.
      Remove(Units.OfType<Poly>().Where(p => action(p)).ToList());
    }

    public List<Unit> RemoveAll()
    {
      // Parent is cleared before the swap; the old list instance itself is returned to the caller.
      Units.ForEach(u => u.Parent = null);
      List<Unit> ret = Units;
      Units = new List<Unit>();
      RaisePropertyChanged("Units");
      return ret;
    }

    public override object? DetachChild(object? sel)
    {
      // Returns its argument even when it is not a Unit or was not a child.
      if (sel is Unit unit)
        Remove(unit);
      return sel;
    }

    public void AddAfter(Unit unit, Unit newUnit)
    {
      // If unit is not a child, IndexOf gives -1, so newUnit goes to the front.
      Units.Insert(Units.IndexOf(unit) + 1, newUnit);
      newUnit.Parent = this;
      RaisePropertyChanged("Units");
    }

    public void Insert(int index, Unit unit)
    {
      Units.Insert(index, unit);
      unit.Parent = this;
      RaisePropertyChanged("Units");
    }
    public override
    void AddUnit(Unit unit)
    {
      // A Folder is never added itself; its units are added directly to this layer.
      if (unit is Folder folder)
      {
        AddRange(folder.Units);
      }
      else
      {
        Units.Add(unit);
        unit.Parent = this;
        RaisePropertyChanged("Units");
      }
    }

    public void AddRange(IEnumerable<Unit> list)
    {
      // An empty list raises no change; otherwise one change covers all added units.
      if (list.Any())
      {
        foreach (Unit u in list)
        {
          Units.Add(u);
          u.Parent = this;
        }

        RaisePropertyChanged("Units");
      }
    }

    public Unit? this[string name] => Find(name);

    public void MoveUnitUp(Unit unit)
    {
      int inx = Units.IndexOf(unit);
      // No-op for the first unit (0) or a unit that is not a child (-1).
      if (inx <= 0)
        return;
      Units.RemoveAt(inx);
      Units.Insert(inx - 1, unit);
      RaisePropertyChanged("Units");
    }

    public void MoveUnitDown(Unit unit)
    {
      int inx = Units.IndexOf(unit);
      // No-op for a unit that is not a child or is already last; e.g. with Count 4, index 3
      // exceeds 2 and returns.
      if (inx < 0 || inx > Count - 2)
        return;
      Units.RemoveAt(inx);
      Units.Insert(inx + 1, unit);
      RaisePropertyChanged("Units");
    }

    public Unit? Find(string name)
    {
      // Exact, case-sensitive name match; the first match wins.
      foreach (Unit unit in Units)
        if (unit.Name == name)
          return unit;
      return null;
    }

    public virtual void Clear()
    {
      // Removing one unit at a time clears each Parent and raises one change per removal plus a
      // final one.
      while (Count > 0)
        Remove(First);
      RaisePropertyChanged("Units");
    }

    public int Count => Units?.Count ?? 0;

    public Unit? First => Units.FirstOrDefault();

    public Unit? Last => Units.LastOrDefault();

    #endregion

    #region Utilities

    public override string ToString()
    {
      if (!string.IsNullOrWhiteSpace(Name))
        return "Layer (" + Name + ")";
      return "Layer";
    }

    public void SetDirection(DIR direction) => FirstStrictPolys().Do(p => p.SetDirection(direction));

    /// <summary>
    /// Only direct Poly children change; polys inside nested layers or sublayers keep their flag.
    /// </summary>
    public void SetHoles(bool hole) => PolyUnits().Do(p => p.Hole = hole);

    public int NumSegs => FirstPolys().Sum(p => p.NumSegs);

    public override void ReplaceUnit(Unit unit, IEnumerable<Unit>? newUnits)
    {
      // A null list means plain removal.
      if (newUnits == null)
      {
        Remove(unit);
        return;
      }
      // New units go right after unit; unit is removed only if the list does not contain it, so a
      // list that includes unit keeps it in place with the others following. InsertRange throws if
      // unit is not a child.
      InsertRange(newUnits.Where(u => u != unit), unit);
      if (!newUnits.Contains(unit))
        Remove(unit);
    }

    public void InsertRange(IEnumerable<Unit?> newUnits, Unit? unitAfter = null)
    {
      int inx;
      // A null anchor inserts at the front; otherwise insertion follows unitAfter, and a missing
      // anchor makes IndexOf + 1 equal 0, which throws.
      if (unitAfter == null)
        inx = 0;
      else
      {
        inx = Units.IndexOf(unitAfter) + 1;
        if (inx == 0)
          throw new ArgumentException("Unit not found");
      }
      // Null entries are skipped for both parenting and insertion; no change is raised here.
      foreach (Unit u in newUnits.Where(u => u != null))
        u!.Parent = this;
      Units.InsertRange(inx, newUnits.Where(u => u != null).Cast<Unit>());
    }

    public void Transfer(Layer layer, Unit? unitAfter = null)
    {
      // Moves every unit of the other layer into this one in order; with an anchor, each moved
      // unit becomes the next anchor, so A,B,C after X gives X,A,B,C.
      while (layer.Count > 0)
      {
        Unit u = layer.First!;
        layer.Remove(u);
        if (unitAfter != null)
        {
          AddAfter(unitAfter, u);
          unitAfter = u;
        }
        else
          AddUnit(u);
      }
    }

    public void TransferTo(Layer layer, int index = 0) //Index after transfer
    {
      // Takes units from the end and inserts each at the same index, which keeps their order:
      // A,B,C into index 0 inserts C, then B before it, then A, giving A,B,C.
      while (layer.Count > 0)
      {
        Unit u = layer.Last!;
        layer.Remove(u);
        Insert(index, u);
      }
    }

    public void TransferRange(IEnumerable<Poly> polys)
    {
      // Each poly is detached from its current parent before it is appended here.
      foreach (Poly poly in polys)
        AddUnit(poly.Detach());
    }

    public override Rect2 Bounds
    {
      get
      {
        // Starts from Rect2.Empty, so a layer with no children returns Rect2.Empty.
        Rect2 ret = Rect2.Empty;
        foreach (Unit unit in Units)
          ret.Enclose(unit.Bounds);
        return ret;
      }
    }

    public override Rect2 VisibleBounds
    {
      get
      {
        Rect2 ret = Rect2.Empty;
        // A hidden layer returns Rect2.Empty whatever its children hold.
        if (Visible)
          foreach (Unit unit in Units)
            ret.Enclose(unit.VisibleBounds);
        return ret;
      }
    }

    public IEnumerable<Segment> Segments()
    {
      foreach (Unit unit in Units)
      {
        // Polys contribute AllSegments, nested layers recurse, and other unit kinds add nothing.
        if (unit is Poly poly)
        {
          foreach (Segment seg in poly.AllSegments())
            yield return seg;
        }
        else if (unit is Layer lay)
        {
          foreach (Segment seg in lay.Segments())
            yield return seg;
        }
      }
    }

    #endregion

    #region Transformation

    public override void Fix(int places)
    {
      foreach (Unit unit in Units)
        unit.Fix(places);
    }

    public override void Transform(Matrix2 mat)
    {
      // Inside a SuppressChange scope, the layer's own transform is applied first, then each
      // child's.
      using (SuppressChange)
      {
        base.Transform(mat);
        foreach (Unit unit in Units)
          unit.Transform(mat);
      }
    }

    public void Fit(Rect2 rc)
    {
      // Fits the current bounds into rc without stretching, then condenses at 0.001.
      Transform(rc.FitMatrixNoStretch(Bounds));
      Condense(0.001);
    }

    #endregion

    #region Editing

    public void Attach(Segment seg, Style ds = null!)
    {
  
      // A full arc always becomes its own closed poly and is never joined to an open path.
      if (seg is Arc arc && arc.IsFull)
      {
        AddUnit(new Poly(seg) { Closed = true, Style = ds });
        return;
      }

      // The first open strict poly with a matching style whose path accepts the segment within
      // 0.001 takes it; otherwise a new open poly is added.
      foreach (Poly poly in FirstStrictPolys().Where(p => !p.Closed))
        if (Style.Matches(poly.Style, ds))
          if (poly.Path.Attach(seg, 0.001))
            return;

      AddUnit(new Poly(seg){Style=ds});
    }

    /// <summary>
    /// Each of these editing methods runs the same poly method on every strict poly.
    /// </summary>
    public void CleanUp(double epsilon) => FirstStrictPolys().Do(p => p.CleanUp(epsilon));

    public void SmoothLines(double epsilon) => FirstStrictPolys().Do(p => p.SmoothLines(epsilon));

    public void SmoothArcs(double epsilon) => FirstStrictPolys().Do(p => p.SmoothArcs(epsilon));

    public void MergeArcs(double epsilon) => FirstStrictPolys().Do(p => p.MergeArcs(epsilon));

    public void SmoothCurves(double epsilon) => FirstStrictPolys().Do(p => p.SmoothCurves(epsilon));

    public void Condense(double epsilon = 0.001) => FirstStrictPolys().Do(p => p.Condense(epsilon));

    public void Trim() => FirstStrictPolys().Do(p => p.Trim());

    public void Coalesce()
    {
      //Coalesce all sublayers...
      foreach (Layer layer in Units.OfType<Layer>())
        layer.Coalesce();
      // Empty polys are dropped before joining so their missing endpoints are never compared.
      RemovePolys(p => p.Count == 0);
      // Only polys of equal style are joined; each group repeats full scans until a scan joins
      // nothing.
      foreach (var grp in PolyUnits().GroupBy(p => p.Style, new Style.StyleComparer())) //group by visual style and coalesce
      {
        List<Poly> list = grp.ToList();
        bool changed;
        do
        {
          changed = false;
          foreach (Poly start in list)
            if (!start.Closed && start.Count > 0)
            {
              foreach (Poly next in list)
              {
                if (start == next)
                  continue;
                if (next.Closed || next.Count == 0)
                  continue;

                // Reversing on a start-start or end-end match turns it into an end-start match,
                // which one of the two checks below then catches.
                if (start.StartPoint.FuzzyClose(next.StartPoint, 0.001) || start.EndPoint.FuzzyClose(next.EndPoint, 0.001))
                  next.Reverse();

                if (start.EndPoint.FuzzyClose(next.StartPoint, 0.001))
                {
                  // The shared endpoint is snapped to start's exact point before joining, so the
                  // joined path has no gap left over from the 0.001 tolerance.
                  next.StartPoint = start.EndPoint;
                  start.Append(next);
                  changed = true;
                  break;
                }
                if (start.StartPoint.FuzzyClose(next.EndPoint, 0.001))
                {
                  next.EndPoint = start.StartPoint;
                  start.Prepend(next);
                  changed = true;
                  break;
                }
              }
              // After a join the scan restarts, because start and next have changed;
              // CheckSetEndClosed closes start if its two ends now meet.
              if (changed)
              {
                start.CheckSetEndClosed(0.001);
                break;
              }
            }
        } while (changed);
      }
      // Polys left empty by the joins are removed here.
      RemovePolys(p => p.Count == 0);
    }

    public override bool ContainedBy(Poly poly) =>
      FirstPolys().All(p => poly.Path.Contains(p.Path));

    public override bool NestUnit(Unit unit)
    {
      // A Layer argument is split: each of its units is nested on its own, then the emptied layer
      // is detached.
      if (unit is Layer layer)
      {
        foreach (Unit u in layer.Units.ToList())
          NestUnit(u);
        layer.Detach();
      }
      else
      {
        // The first child that accepts the unit takes it; if none does, existing children are
        // offered to the unit, and the unit is then added here.
        foreach (Unit u in Units) //try and push the unit inside each subunit
          if (u.NestUnit(unit))
            return true;
        foreach (Unit u in Units.ToList()) //try and push us inside the unit
          unit.NestUnit(u);
        AddUnit(unit.Detach()); // Add us directly
      }
      return true;
    }

    public Layer Nest()
    {
      // The loop depends on every NestUnit call taking First out of this layer. The units are
      // rebuilt in a temporary layer, moved back, and this layer is returned.
      var ret = new Layer();
      while (Count > 0)
        ret.NestUnit(First!);
      Transfer(ret, null); //Push it to the top once renestified from an intermediate layer
      return this;
    }

    public void UnNest()
    {
      using (SuppressChange)
      {
        // Gathers non-layer units whose parent's parent is a hole poly, i.e. units inside a hole's
        // sublayer; the list is materialized before moving them to this layer.
        var list = AllUnits().Where(u =>
          !(u is Layer) && //we don't unnest layers
          u.Parent!.Parent is Poly poly && //not top level nesting
          poly.Hole).ToList();
        foreach (var u in list)
          AddUnit(u.Detach());
      }
    }

    public void SetPaintOrder()
    {
      using (SuppressChange)
      {
        var lst = new List<Unit>();
        foreach (Unit unit in Units)
        {
          // Sublayers are ordered first, bottom up.
          if (unit is Layer layer)
            layer.SetPaintOrder();
          else if (unit is Poly poly)
            poly.SubLayer?.SetPaintOrder();
          //find the first encloser or enclosee. By selecting the first
          //we guarantee that the chains will remain intact.
          var chk = lst.FirstOrDefault(u => unit.Bounds.Contains(u.Bounds));
          // Each unit goes before the first placed unit whose bounds it contains, so containers
          // come before what they contain: [small, big] with big enclosing small gives [big,
          // small].
          if (chk == null)
            lst.Add(unit);
          else
            lst.Insert(lst.IndexOf(chk), unit);
        }
        // Clear and AddRange rebuild Units in the new order inside the suppression scope.
        Clear();
        AddRange(lst);
      }
    }
    #endregion

    #region Enumerators

    //Reduce number of full enumerations...
    public void DoAllStrictPolysEvenOdd(Action<Poly, bool> action, bool odd = true)  //call with the odd-even state of this layer
    {
      // The flag flips only when descending into a poly's SubLayer; plain nested layers keep it.
      // An outer poly gets true, a hole inside it false, an island in the hole true.
      foreach (Unit unit in Units)
      {
        if (unit is Poly poly)
        {
          action(poly, odd);
          poly.SubLayer?.DoAllStrictPolysEvenOdd(action, !odd);
        }
        else if (unit is Layer layer)
          layer.DoAllStrictPolysEvenOdd(action, odd);
      }
    }

    public void DoAllStrictPolysNonZero(Action<Poly, bool> action, int cnt = 0)
    {
      foreach (Unit unit in Units)
      {
        if (unit is Poly poly)
        {
          // Running winding count: CCW adds 1 and any other direction subtracts 1. CCW outer gives
          // 1 (true), CW hole inside it 0 (false), CCW island 1 (true).
          var inc = cnt + (poly.Direction == DIR.CCW ? 1 : -1);
          action(poly, inc != 0);
          poly.SubLayer?.DoAllStrictPolysNonZero(action, inc);
        }
        else if (unit is Layer layer)
          layer.DoAllStrictPolysNonZero(action, cnt);
      }
    }

    public void DoAllStrictPolysCount(Action<Poly, int> action, int cnt = 0)
    {
      foreach (Unit unit in Units)
      {
        if (unit is Poly poly)
        {
          // cnt is the number of enclosing polys: top level 0, inside one poly 1.
          action(poly, cnt);
          poly.SubLayer?.DoAllStrictPolysCount(action, cnt + 1);
        }
        else if (unit is Layer layer)
          layer.DoAllStrictPolysCount(action, cnt);
      }
    }

    #endregion

    #region Selection

    public override double PointSelect(Vector2 point, out ISelectable? selectable, double radius)
    {
      selectable = null;
      // A hidden layer reports double.MaxValue with nothing selected; otherwise the strictly
      // smallest distance wins, so ties keep the earlier child.
      double ret = double.MaxValue;
      if (!Visible)
        return ret;
      foreach (Unit unit in Units)
      {
        double dist = unit.PointSelect(point, out ISelectable? select, radius);
        if (dist < ret)
        {
          ret = dist;
          selectable = select;
        }
      }
      return ret;
    }

    public override IEnumerable<ISelectable> MarqueeSelect(Rect2 marquee)
    {
      // Hidden children are skipped; this layer's own Visible is not checked here.
      foreach (Unit unit in Units)
        if (unit.Visible)
          foreach (ISelectable sl in unit.MarqueeSelect(marquee))
            yield return sl;
    }

    #endregion

    #region Arc Conversions


    public void CurvesToLines() => FirstStrictPolys().Do(p => p.CurvesToLines());

    public void AtomizeCurves() => FirstStrictPolys().Do(p => p.AtomizeCurves());

    public void CurvesToCircArcs(double epsilon) => FirstStrictPolys().Do(p => p.CurvesToCircArcs(epsilon));

    public void ArcsToCurves() => FirstStrictPolys().Do(p => p.ArcsToCurves());

    #endregion

    #region Plotting

    public IEnumerable<PlotCursor> Plot(PlotDevice plotDev)
    {
      if (!Visible)
        yield break;
      // Only direct Poly children are plotted; nested layers are not.
      foreach (Poly poly in PolyUnits())
        foreach (PlotCursor c in poly.Plot(plotDev))
          yield return c;
    }

    public Layer Rasterize(long scale)
    {
      // The device flips Y; the later Scale(1,-1) undoes only the flip, not the magnitude.
      PlotDevice plotDev = new PlotDevice(Matrix2.ScaleMatrix(new Vector2(scale, -scale)));
      var ret = Rasterize(plotDev);
      ret.Scale(new Vector2(1, -1));
      return ret;
    }

    public Layer Rasterize(PlotDevice plotDev)
    {
      // Settings-only copy that receives a rasterized version of each direct Poly child; nested
      // layers are not carried over.
      Layer layer = CloneSettings();
      foreach (Poly poly in PolyUnits())
      {
        layer.AddUnit(poly.Rasterize(plotDev));
      }
      return layer;
    }

    #endregion

    #region Containment 

    public void Untangle()
    {
      // ToList snapshots the children, since untangling may change Units.
      foreach (Unit unit in Units.ToList()) //don't do an enum here
      {
        if (unit is Poly poly)
          poly.Untangle();
        else if (unit is Layer layer)
          layer.Untangle();
      }
    }

    public Unit Purify()
    {
      using (SuppressChange)
      {
        // Untangle, Condense and Trim run on this layer's strict polys before each child is
        // purified.
        Untangle();
        Condense();
        Trim();
        foreach (Unit unit in Units.ToList())
        {
          if (unit is Layer layer)
            layer.Purify();
          else if (unit is Poly poly)
            poly.Purify();
        }
      }
      return this;
    }

    public Layer Collapse()
    {
      // Depth first: a child layer is flattened, its units moved in right after it, then the empty
      // layer detached, so [A, L1[B, L2[C]], D] becomes [A, B, C, D].
      void collapseLayers(Layer l) //Collapse all the lower layers
      {
        Layer[] lays = l.Units.OfType<Layer>().ToArray();
        foreach (Layer lay in lays)
        {
          collapseLayers(lay);
          l.Transfer(lay, lay); //Remove layers to make this a flat list
          lay.Detach();
        }
      }

      using (SuppressChange)
        collapseLayers(this);
      return this;
    }
    #endregion

    #region Rendering

    /// <summary>
    /// Description attributes give display text for the multi-word kinds.
    /// </summary>
    public enum UnitKind
    {
      Gear,
      [Description("Rack Gear")]
      RackGear,
      [Description("Internal Gear")]
      InternalGear,
      [Description("Regular Poly")]
      RegularPoly,
      Text,
      [Description("Path Text")]
      PathText
    };

    public override void RealizeStyle()
    {
      // After the children realize their styles, this layer's line and fill styles are cleared.
      base.RealizeStyle();
      Units.Do(u => u.RealizeStyle());
      Style.ClearLineStyles(false);
      Style.ClearFillStyles(false);
    }

    /// <summary>
    /// If every child shares one non-empty value, it moves to the parent and the children get
    /// empty; e.g. three red fills leave the children empty and the parent red. If children differ
    /// and none is empty, the parent's value is emptied. Any other case changes nothing.
    /// </summary>
    protected static void OptimizeProperty<TSource>(Style style, IEnumerable<Style> styles, Func<Style, TSource> selector, Func<TSource, TSource, bool> comparer, TSource empty, Action<Style, TSource> assign)
    {
      var values = styles.Select(selector).Distinct(comparer); //get unique values
      if (values.Count() == 1) //one type
      {
        TSource val = values.First();
        if (!Equals(val, empty))
        {
          styles.Do(s => assign(s, empty));
          assign(style, val);
        }
      }
      else if (values.All(c => !Equals(c, empty))) //no nulls
        assign(style, empty);
    }

    public override void OptimizeStyle()
    {
      // Children are optimized first so shared values bubble up level by level.
      base.OptimizeStyle();
      Units.Do(u => u.OptimizeStyle());
      IEnumerable<Style> styles = Units.Select(u => u.Style);
      OptimizeProperty(Style, styles, s => s.LineColor, (a, b) => ColorHelper.Matches(a, b), Color.Empty, (s, v) => { s.LineColor = v; });
      OptimizeProperty(Style, styles, s => s.LineWidth, (a, b) => a == b, null, (s, v) => { s.LineWidth = v; });
      //Line Style and Pixel Width 
      if (!LayeredStyle().LineStyleEnabled)
        if (styles.All(s => !s.LineStyleEnabled))
          Style.ClearLineStyles(false);
      // Fill color, Top and Bottom ignore hole polys; the line values above use every child.
      styles = Units.Where(u => !(u is Poly poly && poly.Hole)).Select(u => u.Style);//ignore holes
      OptimizeProperty(Style, styles, s => s.FillColor, (a, b) => ColorHelper.Matches(a, b), Color.Empty, (s, v) => { s.FillColor = v; });
      OptimizeProperty(Style, styles, s => s.Top, (a, b) => a == b, null, (s, v) => { s.Top = v; });
      OptimizeProperty(Style, styles, s => s.Bottom, (a, b) => a == b, null, (s, v) => { s.Bottom = v; });
    }

    public void ResetStyle()
    {
      // Resets the styles of this layer and its whole subtree; line color black and width -1 are
      // set here only where the layered style has none.
      Style = null!;
      Style o = LayeredStyle();
      if (o.LineColor.IsEmpty)
        Style.LineColor = Color.Black;
      if (o.LineWidth == null)
        Style.LineWidth = -1;
      foreach (Unit unit in Units)
        if (unit is Layer lay)
          lay.ResetStyle();
        else
        {
          // Non-layer children lose their style; polys also stop being holes, and their sublayers
          // are reset.
          unit.Style = null!;
          if (unit is Poly poly)
          {
            poly.Hole = false;
            poly.SubLayer?.ResetStyle();
          }
        }
    }
    #endregion

    #region Editing

    /// <summary>
    /// Each read of this property calls the factory again.
    /// </summary>
    public static GFont DefaultFont => GFont.Factory.Create("Arial Rounded MT Bold", 100, GFontStyle.Regular);

    public Unit Add(UnitKind unitKind)
    {
      // Default target, centered at the origin; gears keep it unless the parent is a Poly.
      Rect2 rect = new Rect2(-1,-1,2,2); //default

      Unit unit;
      if (unitKind == UnitKind.Gear)
      {
        var gear = new Gear();
        unit = gear;
        if (Parent is Poly) //size to Parent
        {
          rect = getUnitRect(1);
          gear.TipDiameter = rect.Width;
        }
      }
      else if (unitKind == UnitKind.RackGear)
      {
        var gear = new RackGear();
        unit = gear;
        if (Parent is Poly) //size to Parent
        {
          // Tries aspect ratios from 16 down to 1. Teeth drop to a minimum of 3, then the module
          // shrinks by 5% steps down to 0.2, then the height is clamped to the target.
          rect = getUnitRect(16, 12, 8, 4, 1);
          while (gear.Bounds.Width > rect.Width && gear.NumberOfTeeth > 3)
            gear.NumberOfTeeth -= 1;

          while (gear.Bounds.Width > rect.Width && gear.Module > 0.2) //min module
            gear.Module *= 0.95; //shrink it
          if (gear.Height > rect.Height)
            gear.Height = rect.Height;
        }
      }
      else if (unitKind == UnitKind.InternalGear)
      {
        var gear = new InternalGear();
        unit = gear;
        if (Parent is Poly) //size to Parent
        {
          rect = getUnitRect(1);
          gear.OuterDiameter = rect.Width;
        }
      }
      else if (unitKind == UnitKind.RegularPoly)
      {
        rect = getUnitRect(1);
        // Half the diagonal of a square of that width, e.g. width 10 gives about 7.07.
        unit = new RegularPolygon() { Radius = rect.Width * Math.Sqrt(2)/2 }; //so it inscribes the size...
      }
      else if (unitKind == UnitKind.Text)
      {
        Text text = new Text(Vector2.Zero, 25, "Text", DefaultFont);
        unit = text;
        rect = getUnitRect(text.Bounds.Aspect); //force the target aspect ratio
        // The height is scaled by the smaller axis factor of the fit, so the text fits both ways.
        text.Height *= rect.FitMatrix(text.Bounds).Scaling.MinXY;
      }
      else if (unitKind == UnitKind.PathText)
      {
        var poly = new Poly();
        var curve = new Curve(new Vector2(-20, -10), new Vector2(-15, 12), new Vector2(15, 12), new Vector2(20, -10));
        poly.AddLast(curve);
        var pt= new PathText(poly, "Path Text", DefaultFont, 5);
        // Sized and centered from the backing unit's bounds, with gray fill; it returns early,
        // skipping the default colors below.
        rect = getUnitRect(pt.BackingUnit.Bounds.Aspect);
        var scale = rect.FitMatrix(pt.BackingUnit.Bounds).Scaling.MinXY;
        pt.ScaleAt(scale,pt.BackingUnit.Bounds.Center);
        pt.Translate(rect.Center - pt.BackingUnit.Bounds.Center);
        pt.Style.FillColor = Color.Gray;
        AddUnit(pt);
        return pt;
      }
      else
        throw new ArgumentOutOfRangeException(nameof(unitKind));

      // Every other kind is centered on the target rect and gets the default fill and a black
      // line.
      unit.Translate(rect.Center - unit.Bounds.Center);
      unit.Style.FillColor = DefaultFillColor;
      unit.Style.LineColor = Color.Black;
      AddUnit(unit);
      return unit;

      Rect2 getUnitRect(params double[] aspectRatios)
      {
        Poly? poly = Parent as Poly;
        // The target is the parent poly's bounds, or this layer's bounds when not inside a poly.
        Rect2 container = poly != null ? poly.Bounds : Bounds; //bounds is immediate container bounds
        if (poly != null) //inside a poly
        {
          Rect2 rect = poly.Path.LargestContainedRect(15, 0, 0, 20, null, aspectRatios).Item1;
          if (!rect.IsEmpty)
            container = rect;
        }
        // An empty container falls back to a 100 by 100 square around the origin. Otherwise, e.g.
        // for 100 by 60, it is inflated by -6 (10% of the smaller side), then by 0.5, then fixed.
        if (container.IsEmpty)
          container = new Rect2(new Vector2(-50, -50), new Vector2(50, 50));
        else
        {
          container.Inflate(container.Size.MinXY * -0.1);
          container.Inflate(0.5);
          container = container.Fix();
        }
        return container;
      }
    }


    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool AddEnable => !IsProxied && ((Parent is Poly poly && poly.Count > 0 && poly.Closed) || !(Parent is Poly));

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsProxied => Parent is Poly poly && poly.Parent is ProxyUnit;

    public void RemoveLayer()
    {
      Layer? layer = Parent as Layer;
      if (layer != null)
      {
        // Children take this layer's style merged into theirs, then replace this layer in the
        // parent layer.
        Units.ForEach(u => u.Style = u.Style.Merge(Style)); //self override
        layer.ReplaceUnit(this, Units.ToList());
        return;
      }
      Poly? poly = Parent as Poly;
      if (poly != null)
      {
        layer = poly.Parent as Layer;
        if (layer != null)
        {
          // For a poly's sublayer, the children go into the poly's parent layer right after the
          // poly; the emptied layer stays as the poly's sublayer.
          Units.ForEach(u => u.Style = u.Style.Merge(Style));
          List<Unit> list = RemoveAll();
          layer.InsertRange(list, poly);
        }
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool RemoveLayerEnable => Parent is Layer || Parent is Poly;

    public void AutoHeight(double inc, double start = 0)
    {
      // Non-layer units in AllUnits order; each compares only with those before it.
      List<Unit> list = AllUnits().Where(u => u is not Layer).ToList(); //optimize list first...
      if (list.Count == 0)
        return;
      inc = Math.Abs(inc);
      // With start 0 and inc 2, the lowest Top assigned is 2.
      start += inc; //always make it above the chip value
      var ct = new ContainmentTracker();
      using (SuppressChange)
        foreach (Unit unit in list)
        {
          if (unit is Poly poly && poly.Hole) //ignore holes
            continue;
          Style st = unit.RenderStyle(default, true);
          if (!st.FillStyleEnabled)
            continue;
          var color = st.FillColor;
          unit.Style.Top = start;
          // Nearest preceding unit first; the first qualifying overlap sets Top one step above it,
          // e.g. 4 over a unit at 2. Each such unit already got a Top on its own earlier pass.
          foreach (Unit test in list.Take(list.IndexOf(unit)).Reverse()) //from top down... comparing above
          {
            if (test is Poly poly2 && poly2.Hole) //ignore holes
              continue;
            Style st2 = test.RenderStyle(default, true);
            if (!st2.FillStyleEnabled)
              continue;
            // Same-color fills are skipped, so touching areas of one color stay at the same
            // height.
            if (ColorHelper.Matches(color,st2.FillColor))
              continue;
            if (!unit.Bounds.FuzzyIntersectsWith(test.Bounds)) //might as well only check ones that intersect
              continue;
            if(unit is Poly polya && test is Poly polyb) //more precise...
            {
              var cont = ct.Containment(polya.Path,polyb.Path);
              // Containment results above ESurrounds count as no overlap.
              if (cont > ContainmentTracker.Containments.ESurrounds)
                continue;
              unit.Style.Top = test.Style.Top!.Value + inc;
              break;
            }
            // Units that are not both polys overlap only when either bounds contains the other.
            if (!test.Bounds.Contains(unit.Bounds))
            {
              if(!unit.Bounds.Contains(test.Bounds))
                continue;
            }
            //overlap
            unit.Style.Top = test.Style.Top!.Value + inc;
            break;
          }
        }
    }

    #endregion
  }
}
