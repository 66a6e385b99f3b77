using FMCore;
using FMGeometry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using static FMCore.Flag;

namespace FMLayer
  {

  /// <summary>
  /// Base type for a group (Layer) or individual Poly
  /// </summary>
  public abstract class Unit : ITransformable, ISelectable, ILoadXml, INotifyPropertyChanged, IExpandableElement
    {
    public static Color DefaultFillColor = Color.FromArgb(128, Color.Gray);
    /// <summary>
    /// Fill color to be displayed for an unspecified fill color setting
    /// (not used for drawing)
    /// </summary>
    public static readonly Color UnspecifiedFillColor = Color.FromArgb(128, Color.DodgerBlue);
    public static int UnitId { get; set; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _Name;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Style _Style;

    /// <summary>
    /// Each new unit takes the next value of the shared static counter.
    /// </summary>
    public Unit() => Id = ++UnitId;
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raise property change event
    /// </summary>
    /// <param name="propertyName"></param>
    protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
      {
      // While suppressed, only the fact of a change is kept and the property name is dropped. When
      // suppression ends, CheckDeferredChange raises one change named "Unit" in its place.
      if (SuppressChangeFlag)
        {
        DeferredChange = true;
        return;
        }
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      // Changes bubble up, so every ancestor hears about a change anywhere below it through
      // OnSubChange.
      Parent?.OnSubChange(this, propertyName);
      }

    /// <summary>
    /// Set backing field to new value and raise property change event. Return true if field value changed.
    /// </summary>
    public bool SetProperty<T>(ref T field, T value,
      [CallerMemberName] string propertyName = null, Action act = null)
      {
      if (EqualityComparer<T>.Default.Equals(field, value))
        {
        return false;
        }

      field = value;
      // Runs after the field is assigned but before notification, so handlers see its side effect.
      act?.Invoke();
      RaisePropertyChanged(propertyName);
      return true;
      }

    /// <summary>
    /// Version of SetProperty allowing setting via a method
    /// </summary>
    public bool SetProperty<T>(T field, Action<T> set, T value,
      [CallerMemberName] string propertyName = null, Action act = null)
      {
      // Compares against the value the caller passes in, not a fresh read of the property.
      if (EqualityComparer<T>.Default.Equals(field, value))
        {
        return false;
        }

      set(value);
      act?.Invoke();
      RaisePropertyChanged(propertyName);
      return true;
      }

    /// <summary>
    /// Splits a dotted name into its last part and the part before that. For example,
    /// "Style.FillColor" gives ("FillColor", "Style"), "a.b.c" gives ("c", "b"), "Name" gives
    /// ("Name", ""), and null or whitespace gives ("", "").
    /// </summary>
    protected static (string name, string ns) GetPropNames(string nameCluster)
    {
        if (string.IsNullOrWhiteSpace(nameCluster))
        {
            return ("", "");
        }

        var names = nameCluster.Split('.');
        return names.Length > 1 ? (names.Last(), names[^2]) : (names.Last(), "");
    }

    /// <summary>
    /// Returns false for Name and for anything under Style. For example, "Style.FillColor" and
    /// "Name" give false, while "Points" gives true.
    /// </summary>
    protected static bool PhysicalPropertyChange(string nameCluster)
        {
            (string name, string ns) = GetPropNames(nameCluster);
            return name != nameof(Name) && ns != nameof(Style);
            }

    #region Change covering

    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly Flag SuppressChangeFlag = new();
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool DeferredChange;

    /// <summary>
    /// Temporarily disable property change monitoring/action
    /// via a using block
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FlagInterlock SuppressChange => SuppressChangeFlag.Interlock(() => CheckDeferredChange());

    /// <summary>
    /// Clear out a deferred change
    /// </summary>
    protected virtual void CheckDeferredChange()
      {
      // This runs when a SuppressChange interlock is released, and only fires once suppression is
      // no longer in effect.
      if (DeferredChange && !SuppressChangeFlag)
        {
        DeferredChange = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Unit)));
        Parent?.OnSubChange(this, nameof(Unit));
        }
      }

    #endregion SuppressChange

    #region Clone methods

    public abstract Unit Clone();

    /// <summary>
    /// Copy selected common settings from this to a cloned target
    /// </summary>
    /// <param name="unit">Cloned target</param>
    public virtual Unit CopySettings(Unit unit)
      {
      // Name is written to its field directly, so the clone raises no change event. Id is copied
      // so the clone keeps the source's identity.
      unit._Name = Name;
      // SetStyle moves the change subscription to the cloned style without raising an event.
      unit.SetStyle(_Style?.Clone());
      unit.Tag = Tag;
      unit.Id = Id;
      return unit;
      }
    #endregion Clone methods

    #region Accessors...

    /// <summary>
    /// This is the nearest Layer ancestor, skipping parents of other types such as Poly.
    /// </summary>
    public Layer AncestorLayer => ParentLayer ?? Parent?.AncestorLayer;

    public Layer ParentLayer => Parent as Layer;

    /// <summary>
    /// What is this, in a Folder - nominal containing layer
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public Layer RootLayer
      {
      get
        {
        // A Layer directly under a Folder is its own root. Any other unit directly under a Folder
        // gets the Folder. A unit with no Folder above it resolves to the topmost Layer, or null.
        if (Parent is Folder folder)
          {
          return this as Layer ?? folder;
          }

        return Parent?.RootLayer ?? this as Layer;
        }
      }

    /// <summary>
    /// The Folder check includes this unit itself.
    /// </summary>
    public Folder Folder => this as Folder ?? Parent?.Folder;

    public Unit Parent { get; internal set; }

    public abstract int ChildIndex(object child);

    public abstract ISelectable ChildFromIndex(int inx);

    /// <summary>
    /// True is this fully within poly
    /// </summary>
    /// <param name="poly"></param>
    /// <returns></returns>
    public abstract bool ContainedBy(Poly poly);

    /// <summary>
    /// Nest another layer as a child at the first level
    /// </summary>
    /// <param name="unit"></param>
    public abstract bool NestUnit(Unit unit);

    /// <summary>
    /// Attach a single unit to a Layer parent
    /// </summary>
    /// <param name="unit"></param>
    public virtual void AddUnit(Unit unit)
      {
      // The base refuses this. Only types that override it accept children.
      throw new InvalidOperationException();
      }

    /// <summary>
    /// Replace another unit in a single layer with a list of units
    /// </summary>
    /// <param name="unit"></param>
    /// <param name="newUnits"></param>
    public virtual void ReplaceUnit(Unit unit, IEnumerable<Unit> newUnits)
      {
      throw new InvalidOperationException();
      }

    public void ReplaceUnit(Unit unit, params Unit[] newUnits) => ReplaceUnit(unit, (IEnumerable<Unit>)newUnits);

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public Unit PrevUnit
      {
      get
        {
        if (Parent is Layer layer)
          {
          // First() cannot throw here because this unit is in the list. The result is null for the
          // first unit or when the parent is not a Layer.
          if (layer.Units.First() == this)
            {
            return null;
            }

          var inx = layer.Units.IndexOf(this);
          return layer.Units[inx - 1];
          }

        return null;
        }
      }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public Unit NextUnit
      {
      get
        {
        if (Parent is Layer layer)
          {
          // The result is null for the last unit or when the parent is not a Layer.
          if (layer.Units.Last() == this)
            {
            return null;
            }

          var inx = layer.Units.IndexOf(this);
          return layer.Units[inx + 1];
          }

        return null;
        }
      }

    /// <summary>
    /// Return the ancestry of a unit, nearest parent first
    /// </summary>
    /// <returns></returns>
    public IEnumerable<Unit> Ancestors()
      {
      // Evaluated lazily, so the chain is read as it stands when enumerated.
      for (var p = Parent; p != null; p = p.Parent)
        {
        yield return p;
        }
      }
    public virtual object DetachChild(object sel) => sel;

    [SerializableProperty]
    public string Name
      {
      [DebuggerStepThrough] get => _Name;
      [DebuggerStepThrough] set => this.SetProperty(ref _Name, value);
      }

    public virtual Unit Detach()
      {
      Parent?.DetachChild(this);
      return this;
      }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool DetachEnable => Parent != null || this is Folder;

    /// <summary>
    /// Remove ourselves, and walk up the container tree to detach those as well
    /// if they too become empty. Return this or highest detached ancestor.
    /// </summary>
    public Unit DetachAndClearTree()
      {
      // Parent is captured before Detach, since detaching may clear it.
      var parent = Parent;
      Detach();
      // An emptied container is detached in turn, climbing upward. If the parent still has
      // children, the parent is returned. With no parent, this unit is returned.
      if (parent is Poly poly)
        {
        if (poly.Count == 0)
          {
          return poly.DetachAndClearTree();
          }
        }
      else if (parent is Layer layer)
        {
        if (layer.Count == 0)
          {
          return layer.DetachAndClearTree();
          }
        }

      return parent ?? this;
      }

    #endregion Accessors...

    #region Style stuff

    /// <summary>
    /// If false, does not participate in rendering, but may participate in a
    /// few other things afterall.
    /// </summary>
    public bool Visible
      {
      // This reads only the unit's own style, not inherited settings. Renderable uses the merged
      // style instead.
      get => Style.Visible;
      set => Style.Visible = value;
      }

    public bool Renderable
      {
      get
        {
        var style = RenderStyle();
        return style.Visible && (style.FillStyleEnabled || style.LineStyleEnabled);
        }
      }

    /// <summary>
    /// The unit's own style. Never null.
    /// </summary>
    [SerializableProperty]
    public Style Style
      {
      get
        {
        // The style is created lazily and subscribed, so the getter never returns null.
        if (_Style == null)
          {
          _Style = new Style();
          _Style.PropertyChanged += Style_PropertyChanged;
          }

        return _Style;
        }

      set
        {
        // If the new style has matching settings, the instance is swapped without raising an
        // event. Otherwise the swap raises "Style.Style".
        if (Style.Matches(_Style, value))
          {
          if (_Style != value)
            {
            SetStyle(value);
            }

          return;
          }

        SetStyle(value);
        Style_PropertyChanged(null, new PropertyChangedEventArgs(nameof(Style)));
        }
      }

    private void SetStyle(Style value)
      {
      if (_Style != null)
        {
        _Style.PropertyChanged -= Style_PropertyChanged;
        }

      _Style = value;

      if (_Style != null)
        {
        _Style.PropertyChanged += Style_PropertyChanged;
        }
      }

    private void Style_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
      // The "Style." prefix lets PhysicalPropertyChange treat every style edit as non-physical.
      RaisePropertyChanged($"{nameof(Style)}.{e.PropertyName}");
      }

    /// <summary>
    /// Stash a tag for any use by the caller.
    /// Not serialized.
    /// </summary>
    public object Tag { get; set; }

    /// <summary>
    /// Track identity through copy/serialization operations.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Blank all unset style properties to the current layered style (expensive)
    /// </summary>
    public virtual void RealizeStyle() => Style = LayeredStyle();

    /// <summary>
    /// Clear style properties that are set the same while traversing up to the
    /// containing layer.
    /// </summary>
    public virtual void OptimizeStyle()
      {
      var ly = ParentLayer;
      if (ly != null && ly != this)
        {
        // Uses the parent layer's merged style, so settings this unit would inherit anyway are
        // cleared.
        Style = ly.LayeredStyle().Optimize(Style);
        }
      }

    /// <summary>
    /// Number of containing polys
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public int NestingDepth
      {
      get
        {
        var depth = 0;
        // Only Poly ancestors are counted, so Layers and Folders add nothing.
        for (var p = Parent; p != null; p = p.Parent)
          {
          if (p is Poly)
            {
            depth++;
            }
          }

        return depth;
        }
      }

    /// <summary>
    /// Merge this unit's style over the styles of its parents.
    /// </summary>
    public Style ActualDrawStyle()
      {
      Style actual;
      if (Parent != null)
        {
        // Recurses to the root, and each level's style is merged over its parent's. The root
        // starts from a new Style with Top 1 and Bottom 0.
        actual = Parent.ActualDrawStyle();
        }
      else
        {
        actual = new Style() { Top = 1, Bottom = 0 };
        }

      return Style.Merge(actual);
      }

    public Style RenderStyle(Style style = null, bool ignoreDepth = false)
      {
      var ret = style ?? ActualDrawStyle();
      // A hole is drawn with a transparent fill.
      if (this is Poly poly)
        {
        ret = poly.RenderDC(ret, ignoreDepth);
        if (poly.Hole)
          {
          ret.FillColor = Color.Transparent;
          }

        return ret;
        }

      // The clone keeps the display-only fill substitution out of the caller's style.
      ret = ret.Clone();
      if (!ret.FillStyleEnabled)
        {
        ret.FillColor = UnspecifiedFillColor;
        }

      return ret;
      }
    #endregion Style stuff

    /// <summary>
    /// Return polys whose visibility and editable is set.
    /// This is Poly specific stuff.
    /// </summary>
    public virtual IEnumerable<Poly> AllEditablePolys() => Enumerable.Empty<Poly>();

    /// <summary>
    /// An editing aid
    /// </summary>
    public virtual IEnumerable<object> SubEntities() => Enumerable.Empty<object>();

    /// <summary>
    /// Transform this graphical entity
    /// </summary>
    /// <param name="mat"></param>
    public virtual void Transform(Matrix2 mat)
      {
      // The base transforms only the style.
      Style.Transform(mat);
      }

    /// <summary>
    /// Non ITrans extension, defaults to working on "center"
    /// </summary>
    /// <param name="scale"></param>
    /// <param name="pt">scale from this point</param>
    public void ScaleAt(Vector2 scale, Vector2? pt = null) => ((ITransformable)this).ScaleAt(scale, pt ?? Center);

    public void ScaleAt(double scale, Vector2? pt = null) => ((ITransformable)this).ScaleAt(scale, pt ?? Center);

    public void RotateAt(double angle, Vector2? pt = null) => ((ITransformable)this).RotateAt(angle, pt ?? Center);

    /// <summary>
    /// Bounds of the unit if it is visible, otherwise empty.
    /// </summary>
    public virtual Rect2 VisibleBounds => Visible ? Bounds : Rect2.Empty;

    /// <summary>
    /// Calculate (or return) the _actual_ bounds of this unit.
    /// </summary>
    public abstract Rect2 Bounds { get; }

    /// <summary>
    /// AABB center point. Setting it translates the unit.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public virtual Vector2 Center
      {
      get => Bounds.Center;
      // Translates by the difference. For example, moving a center of (2,3) to (5,3) translates by
      // (3,0).
      set => this.Translate(value - Center);
      }

    /// <summary>
    /// Move this unit into a new Layer, which is added to the old parent.
    /// I.E. insert a layer "above" this unit in an organizer
    /// </summary>
    /// <returns>new Layer containing this unit</returns>
    public Layer InsertLayer()
      {
      // Returns null when the parent is not a Layer. The unit is detached before it is wrapped,
      // then the new layer is added to the old parent.
      if (Parent is Layer parent)
        {
        var cont = new Layer(Detach());
        parent.AddUnit(cont);
        return cont;
        }

      return null;
      }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool InsertLayerEnable => Parent is Layer;

    public Style LayeredStyle() => ActualDrawStyle();

    public void LoadXml(XElement node)
      {
      // Common properties are loaded first so OnLoadXml can rely on them.
      Xml3.LoadProperties(node, this);
      OnLoadXml(node);
      }

    /// <summary>
    /// Defered unit-specific XML loading after common properties have been loaded
    /// </summary>
    /// <param name="unitNode"></param>
    protected virtual void OnLoadXml(XElement unitNode)
      {
      }

    #region Hack region

    /// <summary>
    /// Falls back to 0.3 when there is no Folder above.
    /// </summary>
    public double GetCurveSegmentLength() => Folder?.CurveSegmentLength ?? .3;

    /// <summary>
    /// Set or toggle the unit directional bit
    /// </summary>
    public void ToggleDirectional() => Style.ToggleDirectional();

    #endregion Hack region

    /// <summary>
    /// Description or type name
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public virtual string DisplayName => GetType().Name;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string Description => GetType().Name;

    #region ISelectable...

    public abstract double PointSelect(Vector2 point, out ISelectable selectable, double radius);

    public abstract IEnumerable<ISelectable> MarqueeSelect(Rect2 marquee);
    #endregion ISelectable...

    public abstract IEnumerable<Poly> FirstPolys();
    public abstract IEnumerable<Poly> AllPolys();
    public abstract IEnumerable<Unit> AllUnits();

    /// <summary>
    /// Notification of a change in a child unit
    /// </summary>
    public abstract void OnSubChange(object sender, string propertyName);

    /// <summary>
    /// Round all the points to a certain number of places.
    /// </summary>
    public abstract void Fix(int places);
    }
  }
