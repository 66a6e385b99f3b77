/*
 * Stands in for geometry that a subclass generates on demand. GetBackingUnit builds that geometry,
 * and the BackingUnit property caches it and parents it to the proxy. Bounds, polygon queries,
 * hit-testing and containment are then answered from the cache. RaisePropertyChanged drops the
 * cache whenever PhysicalPropertyChange accepts the change, so the next read rebuilds it.
 * Placement is held in the Xform matrix, which is saved as an element array and combined with
 * later transforms. Selection always reports the proxy itself, never anything inside the backing
 * unit.
 */
using FMCore;
using FMGeometry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace FMLayer
{

  // A ProxyUnit displays and acts like another unit, but does not save as such.
  // Instead, it saves its own reference, that may refer to
  // any other type of unit.
  public abstract class ProxyUnit : Unit
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected Unit _BackingUnit;

    // Get the backing unit, which it
    // is the subclasses responsibility to generate
    public abstract Unit GetBackingUnit();

    /// <summary>
    /// The unit passed in must be a ProxyUnit. It is given its own clone of this matrix rather than
    /// this Xform instance.
    /// </summary>
    public override Unit CopySettings(Unit unit) {
      base.CopySettings(unit);
      (unit as ProxyUnit).Xform = Xform.Clone();
      return unit;
    }

    public Unit BackingUnit {
      get {
        // The cache is empty on first use and after a physical property change, so a rebuild
        // happens at most once per change.
        if (_BackingUnit == null) {
          _BackingUnit = GetBackingUnit();
          _BackingUnit.Parent = this;
        }
        return _BackingUnit;
      }
    }

    /// <summary>
    /// Swaps the proxy in its layer for its first-level polys, each with a clone of the proxy's
    /// style, and returns the first. First throws InvalidOperationException if the backing unit
    /// yields no polys.
    /// </summary>
    public virtual Unit Explode() {
      var polys = FirstPolys().ToList();
      polys.Do(p=> p.Style = Style.Clone());
      ParentLayer.ReplaceUnit(this, polys);
      return polys.First();
    }

    #region Inheritable
    protected override void OnLoadXml(XElement unitNode) { }
    #endregion Inheritable

    #region Container

    // Disabled because ProxyUnits do not contain children
    public override int ChildIndex(object child) {
      throw new ArgumentException("ChildIndex: invalid call");
    }
    public override ISelectable ChildFromIndex(int inx) {
      throw new ArgumentException("ChildFromIndex: invalid call");
    }
    #endregion Container

    #region Notification
    /// <summary>
    /// The cache is cleared before listeners are notified, so any geometry they read during the
    /// notification is rebuilt from the new settings.
    /// </summary>
    protected override void RaisePropertyChanged([CallerMemberName] string propertyName = null) {
      if (PhysicalPropertyChange(propertyName)) {
        _BackingUnit = null;
      }
      base.RaisePropertyChanged(propertyName);
    }
    public override void OnSubChange(object sender, string propertyName) {
      // A sub-unit change named "Radius" is re-raised as "Units.Radius" and then goes through the
      // same cache check.
      RaisePropertyChanged("Units." + propertyName);
    }
    #endregion Notification

    #region Bounds
    public override bool ContainedBy(Poly poly) {
      return BackingUnit.FirstPolys().All(p=> p.ContainedBy(poly));
    }
    public override bool NestUnit(Unit unit) {
      return false;
    }
    public override IEnumerable<Poly> FirstPolys() {
      return BackingUnit.FirstPolys();
    }
    public override IEnumerable<Poly> AllPolys() {
      return BackingUnit.AllPolys();
    }
    public override IEnumerable<Unit> AllUnits() {
      // Only the proxy is enumerated; the generated units inside the backing unit stay hidden.
      yield return this;
    }
    public override Rect2 Bounds {
      get { return BackingUnit.Bounds; }
    }
    public override Rect2 VisibleBounds {
      // A hidden proxy reports Rect2.Empty, while Bounds still reports the full geometry.
      get { return Visible ? BackingUnit.VisibleBounds : Rect2.Empty; }
    }
    #endregion Bounds

    #region Transform
    // Saving properties
    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected double[] XformElements {
      get { return Xform.Elements; }
      // Loading replaces the whole matrix with one rebuilt from the saved elements.
      set { Xform = new Matrix2(value); }
    }

    /// <summary>
    /// The base transform runs first, then mat is folded into Xform, and the change is raised with
    /// no property name.
    /// </summary>
    public override void Transform(Matrix2 mat) {
      base.Transform(mat);
      Xform.Multiply(mat, true);
      RaisePropertyChanged(null);
    }

    public void ResetTransform() {
      Xform = new Matrix2();
      RaisePropertyChanged("Xform");
    }
    #endregion Transform

    #region Selectable
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override Vector2 Center {
      get { return Xform.Translation; }
      // Center is the matrix translation. Moving Center from (5,0) to (8,2) translates the unit by
      // (3,2).
      set { this.Translate(value - Center); }
    }
    public override double PointSelect(Vector2 point, out ISelectable selectable, double radius) {
      if (!Visible) {
        selectable = null;
        // An invisible proxy returns double.MaxValue, so any visible hit is nearer.
        return double.MaxValue;
      }
      // The distance is measured against the backing geometry, but the sub-item that was hit is
      // discarded and the proxy is reported instead.
      double dist = BackingUnit.PointSelect(point, out _, radius);
      selectable = this;
      return dist;
    }
    public override IEnumerable<ISelectable> MarqueeSelect(Rect2 marquee) {
      // Only fully enclosed visible items are selected; partial overlap never selects a proxy.
      if (Visible && marquee.Contains(Bounds)) {
        yield return this;
      }
    }
    #endregion Selectable

    public Matrix2 Xform { get; protected set; } = new Matrix2();

    protected ProxyUnit() { }
  }
}
