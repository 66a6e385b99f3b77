/*
 * Poly wraps a SegPath as a drawable Unit and adds a nested SubLayer of child units, an optional
 * point cloud, a Hole flag and lazily built geometry caches. Most editing calls forward to the
 * path. Geometric passes recurse into the SubLayer before the path and run under SuppressChange. A
 * physical property change raised through RaisePropertyChanged clears the cached bounds, coverage,
 * fill and GeoCache. Border, Coverage, Fill and Mask combine Shape boolean operations across the
 * tree, and Purify with its helpers turns stroked outlines into filled polys that replace this
 * unit in its parent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using FMCore;
using FMGeometry;
using static FMGeometry.SegPath;
using static System.Math;

namespace FMLayer
{
	[DebuggerDisplay("Poly ({" + nameof(Count) + "})")]
	public class Poly : Unit, ISubChange
	{
		/// <summary>
		/// Backing field for Path; only the Path setter assigns it, so ownership and Id stay in
		/// step with the path.
		/// </summary>
		private SegPath _Path;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Layer _SubLayer;

		[SerializableProperty]
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private List<Vector2> _Cloud;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _Hole;

		/// <summary>
		/// Holds arbitrary cached objects for substitution. It is created on the first AddCache and
		/// emptied on every physical property change and by CurveSegmentLengthChanged.
		/// </summary>
		private List<object> GeoCache;

		/// <summary>
		/// Rect2.Empty marks the bounds as not yet computed. Bounds fills it on demand and
		/// RaisePropertyChanged resets it.
		/// </summary>
		protected Rect2 _Bounds = Rect2.Empty;

		public Poly()
		{
			// Goes through the Path setter, so even an empty poly owns its path and takes its Id.
			Path = new SegPath();
		}

		public SegPath Path
		{
			get => _Path;
			// Assigning the same path again does nothing. The style is cloned from a previous Poly
			// owner before Owner is overwritten, because after that assignment the old owner can
			// no longer be read.
			set
			{
				if (_Path == value) return;
				_Path = value;
				Id = Path.Id;
				if (Path.Owner is Poly ownerPoly) Style = ownerPoly.Style.Clone();
				Path.Owner = this;
			}
		}

		[SerializableProperty]
		public IEnumerable<Segment> Segments
		{
			get => Path.Segments;
			// Builds a fresh SegPath from the segments and routes it through the Path setter, so
			// ownership and Id are reassigned.
			protected set => Path = new SegPath(value);
		}

		public override int ChildIndex(object child)
		{
			// Segments map to their position in the path, and the sublayer maps to the sentinel
			// int.MaxValue, which ChildFromIndex turns back into the sublayer. Any other object
			// throws.
			if (child is Segment seg) return Path.IndexOf(seg);
			if (child is Layer && child == SubLayer) return int.MaxValue;
			throw new ArgumentException("ChildIndex: invalid child object");
		}

		public override ISelectable ChildFromIndex(int inx)
		{
			if (inx == int.MaxValue) return SubLayer;
			return Path[inx];
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public int Count => Path.Count;

		public Segment First => Path.First;

		public Segment Last => Path.Last;

		public void SetFirst(Segment seg) { Path.SetFirst(seg); }

		public void AddFirst(Segment seg) { Path.AddFirst(seg); }

		public void AddLast(Segment seg) { Path.AddLast(seg); }

		public void AddLast(params Segment[] list)
		{
			Path.AddLast(list);
		}

		public void AddRange(IEnumerable<Segment> items)
		{
			Path.AddRange(items);
		}

		public Poly ExtractRange(Segment first = null, Segment last = null)
		{
			// The extracted range becomes a new Poly that takes Hole and the base settings of this
			// one through CopySettings.
			return (Poly)CopySettings(new Poly(Path.ExtractRange(first, last)));
		}

		/// <summary>
		/// Both joins pass a tolerance of 1e-3 to the path.
		/// </summary>
		public void Prepend(Poly p) => Path.Prepend(p.Path, 1e-3);

		public void Append(Poly p) => Path.Append(p.Path, 1e-3);

		public void Reverse() => Path.Reverse();

		public IEnumerable<Segment> Traverse(DIR dir)
			=> Path.Traverse(dir);

		public void Clear() => Path.Clear();

		public bool Contains(Segment seg) => Path.Contains(seg);

		public override Unit Clone()
		{
			// The path is cloned, and cloud points are added to a new list on the clone. The
			// sublayer is cloned only when it holds units, so an empty sublayer is not carried
			// over.
			var clone = (Poly)CopySettings(new Poly(Path.Clone()));

			if (_Cloud != null) clone.AddCloudPoints(_Cloud);
			if (HasSubLayer) clone.SubLayer = (Layer)SubLayer.Clone();
			return clone;
		}

		public override IEnumerable<Poly> FirstPolys()
		{
			// Only this poly counts as a first-level poly; AllPolys below also walks the sublayer
			// tree.
			yield return this;
		}

		public override IEnumerable<Poly> AllPolys()
		{
			yield return this;
			if (HasSubLayer) foreach (var l in SubLayer.AllPolys()) yield return l;
		}

		public override IEnumerable<Poly> AllEditablePolys()
		{
			yield return this;
			if (HasSubLayer) foreach (var l in SubLayer.AllEditablePolys()) yield return l;
		}

		public override IEnumerable<Unit> AllUnits()
		{
			yield return this;
			if (HasSubLayer) foreach (var l in SubLayer.AllUnits()) yield return l;
		}

		public override IEnumerable<object> SubEntities()
		{
			// The sublayer is yielded before the segments.
			if (HasSubLayer) yield return SubLayer;
			foreach (var s in Segments) yield return s;
		}

		public override void AddUnit(Unit unit)
		{
			// Creates the sublayer on first use, so adding a unit never fails for lack of one.
			ForceSubLayer.AddUnit(unit);
		}

		protected override void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			// Caches are cleared before the base raise, so listeners that read Bounds, Coverage or
			// Fill during the notification get fresh values.
			if (Unit.PhysicalPropertyChange(propertyName))
			{
				_Bounds = Rect2.Empty;
				_Coverage = null;
				_Fill = null;
				GeoCache?.Clear();
			}
			base.RaisePropertyChanged(propertyName);
		}

		public void CurveSegmentLengthChanged()
		{ GeoCache?.Clear();}

		public Poly CloneSettings() { return (Poly)CopySettings(new Poly()); }

		public override Unit CopySettings(Unit unit)
		{
			// Hole is copied here because base.CopySettings handles only the shared Unit settings.
			if (unit is Poly poly)
				poly.Hole = Hole;
			return base.CopySettings(unit);
		}

		public Poly(SegPath path)
		{
			// The Path setter has already set Id; Name and Id are then taken from the path
			// explicitly.
			Path = path;
			Name = path.Name;
			Id = path.Id;
		}

		public Poly(NestedPath np)
		{
			Path = np.Path;
			Name = np.Path.Name;
			Id = np.Path.Id;
			Hole = np.Hole;
			// Builds the child polys recursively. A sublayer is created only when nested paths
			// exist, so HasSubLayer stays false for a flat path.
			if (np.NestedPaths.Any()) (SubLayer = new Layer()).AddRange(np.NestedPaths.Select(n => new Poly(n)));
		}

		public Poly(Shape shape, bool hole = false)
		{
			Path = shape.Path;
			Name = shape.Path.Name;
			Id = shape.Path.Id;
			Hole = hole;
			// Hole alternates by depth: a non-hole shape makes hole children, their children are
			// not holes, and so on.
			if (shape.SubShapes.Any()) (SubLayer = new Layer()).AddRange(shape.SubShapes.Select(p => new Poly(p, !hole)));
		}

		public Poly(IEnumerable<Vector2> vlist, bool close)
			: this(new SegPath(vlist, close))
		{ }


		public Poly(params Segment[] list)
			: this(new SegPath(list))
		{ }

		/// <summary>
		/// Yields an empty path that carries one cloud point.
		/// </summary>
		public Poly(Vector2 v) : this()
		{ AddCloudPoint(v); }

		public Poly(IEnumerable<Segment> list)
			: this(new SegPath(list))
		{ }

		public Poly(Rect2 rc) : this(new SegPath(rc.Points(), true))
		{ }

		public override void OnSubChange(object sender, string propertyName)
		{
			// Path and segment changes are both reported under a "Segments." prefix, and sublayer
			// changes under "SubLayer.". Any other sender raises nothing.
			if (sender is SegPath)
				RaisePropertyChanged("Segments." + propertyName);
			else if (sender is Segment)
				RaisePropertyChanged("Segments." + propertyName);
			else if (sender is Layer && sender == SubLayer)
				RaisePropertyChanged("SubLayer." + propertyName);
		}

		[SerializableProperty]
		public Layer SubLayer
		{
			get => _SubLayer;
			set
			{
				// The old layer is unparented before the new one is parented to this poly, so a
				// layer is never parented to two polys at once.
				if (_SubLayer == value) return;
				if (_SubLayer != null)
					_SubLayer.Parent = null;
				_SubLayer = value;
				if (_SubLayer != null)
					_SubLayer.Parent = this;

				RaisePropertyChanged(nameof(SubLayer));
			}
		}

		public Layer ForceSubLayer
		{
			// Assigns through the SubLayer setter, so a newly created layer gets its Parent and a
			// change is raised.
			get => SubLayer ?? (SubLayer = new Layer());
		}

		/// <summary>
		/// Emphasize that we are checking the SubLayer
		/// </summary>
		public bool HasSubLayer
		{
			// An existing but empty layer also counts as no sublayer.
			get { return _SubLayer != null && _SubLayer.Count > 0; }
		}

		public void Remove()
		{
			// With no sublayer the poly is simply detached. Otherwise it dissolves: sublayer holes
			// are unmarked, each unit's style is merged with the combined sublayer and poly style,
			// and the units take this poly's place in the parent layer.
			if (!HasSubLayer)
			{
				Detach();
				return;
			}

			SubLayer.PolyUnits().Where(p => p.Hole).Do(p =>
				{
					p.Hole = false;
				});

			var compStyle = SubLayer.Style.Merge(Style);
			SubLayer.Units.Do(u => u.Style = u.Style.Merge(compStyle));

			ParentLayer.ReplaceUnit(this, SubLayer.Units);
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public bool RemoveEnable => HasSubLayer && Parent is Layer;

		public Unit Add(Layer.UnitKind unit)
		{ return ForceSubLayer.Add(unit); }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public bool AddEnable => Count > 0 && Closed && Parent is Layer;

		/// <summary>
		/// Null until a cloud point is first added.
		/// </summary>
		public IReadOnlyCollection<Vector2> Cloud => _Cloud?.AsReadOnly();

		[SerializableProperty]
		public bool Closed
		{
			get => Path.Closed;
			set => Path.Closed = value;
		}

		public DIR Direction
		{
			get => Path.Direction;
			set => Path.Direction = value;
		}

		public void SetDirection(DIR dir)
		{
			// Holes and islands in the sublayer receive the opposite direction, so nested outlines
			// alternate winding.
			Direction = dir;
			SubLayer?.SetDirection(BasicHelper.@not(dir));
		}

		[SerializableProperty]
		public bool Hole
		{
			get => _Hole;
			set => SetProperty(ref _Hole, value, nameof(Hole));

		}

		public Poly ParentPoly
		{
			get
			{
				// Walks up past non-Poly ancestors such as layers and returns the first Poly, or
				// null at the root.
				Unit p = this;

				for (;;)
				{
					if ((p = p.Parent) == null) return null;
					if (p is Poly poly) return poly;
				}
			}
		}

		public Poly GrandParentPoly => ParentPoly?.ParentPoly;

		/// <summary>
		/// Nearest Ancestor Poly that is not a Hole
		/// </summary>
		public Poly ParentFace
		{
			get
			{
				// Hole polys are skipped, so a face inside a hole inside a face resolves to the
				// outer face.
				Unit p = this;

				while (true)
				{
					if ((p = p.Parent) == null) return null;
					if (p is Poly poly && !poly.Hole) return poly;
				}
			}
		}

		/// <summary>
		/// Constructs a style based on 'style' that reflects how this poly will be rendered
		/// given the current style of the poly and its holes.
		/// </summary>
		/// <returns>The rendered style of the poly</returns>
		public Style RenderDC(Style style, bool ignoreDepth = false)
		{
			// If it has no points
			if (Count == 0) return new Style().ClearLineStyles(true).ClearFillStyles(true).Merge(style);

			// If its not closed, there's nothing to fill
			if (!Closed) return new Style().ClearFillStyles(true).Merge(style);

			// The caller's style is cloned, not changed. For example, Depth 0 without ignoreDepth
			// gives an outline only, while a positive depth with no fill color gets
			// UnspecifiedFillColor.
			var st = style.Clone();

			// If the depth is zero, only draw an outline
			if (!ignoreDepth && st.Depth <= 0) st.ClearFillStyles(true);
			else if (st.FillColor.IsEmpty) st.FillColor = UnspecifiedFillColor;
			return st;
		}

		/// <summary>
		/// If the object has a Proxy as an Ancestor, return it; else null 
		/// </summary>
		public ProxyUnit OwnerProxy()
		{
			// Climbs the whole parent chain and returns the nearest ProxyUnit.
			for (var p = Parent; p != null; p = p.Parent)
				if (p is ProxyUnit proxy) return proxy;

			return null;
		}

		public Style GetDepthStyle(bool local, bool top)
		{
			// Local lookup uses the owning proxy's style, or this poly's own style when there is
			// none.
			if (local)
			{
				var proxy = OwnerProxy();
				if (proxy == null) return Style;
				return proxy.Style;
			}
			else
			{
				Unit p = this;
				for (;;)
				{
					// Since && binds tighter than ||, the walk stops at the root or at the first
					// unit whose style defines Top when top is true, or Bottom when it is false.
					if (p.Parent == null || top && p.Style.Top != null || !top && p.Style.Bottom != null)
						return p.Style;
					p = p.Parent;
				}
			}
		}

		/// <summary>
		/// Returns the perimiter length of the Poly
		/// </summary>
		public double Length => Path.Length;

		/// <summary>
		/// Returns the area of the Poly
		/// </summary>
		public double Area() => Path.Area();

		public IEnumerable<SegVertex> Vertices()
		{ return Path.Vertices(); }

		public override object DetachChild(object sel)
		{
			// A segment is removed from the path and the sublayer is dropped. Other objects are
			// returned with no effect.
			if (sel is Segment seg)
				Path.Remove(seg);
			else if (sel is Layer && sel == SubLayer)
				SubLayer = null;
			return sel;
		}

		public void AddCloudPoint(Vector2 point)
		{
			// The list is created on first use, and every addition raises a Cloud change.
			if (_Cloud == null) _Cloud = new List<Vector2>();
			_Cloud.Add(point);
			RaisePropertyChanged(nameof(Cloud));
		}

		public void AddCloudPoints(IEnumerable<Vector2> points)
		{
			if (_Cloud == null) _Cloud = new List<Vector2>();
			_Cloud.AddRange(points);
			RaisePropertyChanged(nameof(Cloud));
		}

		public void RemoveCloudPoint(Vector2 point) 
		{
			// List.Remove drops the first equal point. The change is raised whether or not a point
			// matched.
			if (_Cloud != null)
			{
				_Cloud.Remove(point);
				RaisePropertyChanged(nameof(Cloud));
			}
		}

		public void ClearCloud() 
		{
			if (_Cloud != null)
			{
				_Cloud.Clear();
				RaisePropertyChanged(nameof(Cloud));
			}
		}

		public IEnumerable<Segment> AllSegments()
		{
			// Own segments come first, then every segment in the sublayer tree.
			foreach (var seg in Segments) yield return seg;
			if (HasSubLayer)
				foreach (var seg in SubLayer.Segments()) yield return seg;
		}

		public void RecalcClosed()
		{
			Path.RecalcClosed();
		}

		public void CheckSetEndClosed(double epsilon = 1e-3)
		{
			Path.CheckSetEndClosed(epsilon);
		}

		public override string ToString()
		{
			if (!string.IsNullOrWhiteSpace(Name)) return "Poly (" + Name + ")"; 
			return "Poly";
		}

		/// <summary>
		/// Counts this path's segments plus all segments counted by the sublayer.
		/// </summary>
		public int NumSegs => Count + (SubLayer?.NumSegs ?? 0);

		// Is poly totally contained in 'poly'?
		public override bool ContainedBy(Poly poly)
		{
			// Containment is tested only against the other poly's outline path.
			return poly.Path.Contains(Path);
		}

		// If poly is contained within this poly, put poly within this polys sublayer
		// else do nothing
		public override bool NestUnit(Unit unit)
		{
			// Nesting delegates to the sublayer's NestUnit, which may place the unit deeper in the
			// tree.
			if (unit.ContainedBy(this))
			{
				ForceSubLayer.NestUnit(unit);
				return true;
			}
			return false;
		}

		public override Rect2 Bounds
		{
			get
			{
				// Computed once and then cached until a physical change empties _Bounds. It
				// includes the whole sublayer.
				if (_Bounds.IsEmpty)
				{
					_Bounds = Path.Bounds;

					if (HasSubLayer) _Bounds.Enclose(SubLayer.Bounds);
				}
				return _Bounds;
			}
		}

		public override Rect2 VisibleBounds
		{
			get
			{
				// Not cached. A hidden poly reports empty bounds; otherwise its own path plus only
				// the visible parts of the sublayer.
				if (!Visible) return Rect2.Empty;

				var rv = Path.Bounds;

				if (HasSubLayer) rv.Enclose(SubLayer.VisibleBounds);

				return rv;
			}
		}

		#region EndPoints

		public Vector2 StartPoint
		{
			get => Path.StartPoint;
			set => Path.StartPoint = value;
		}

		public Vector2 EndPoint
		{
			get => Path.EndPoint;
			set => Path.EndPoint = value;
		}

		#endregion

		public override void Fix(int places)
		{
			// The same rounding places are applied to the path and the whole sublayer.
			Path.Fix(places);
			SubLayer?.Fix(places);
		}

		#region Cache
		// Cache used for substitution
		public void AddCache(object item)
		{
			// The list is created lazily; FindCache and RemoveCache tolerate its absence.
			if (GeoCache == null) GeoCache = new List<object>();
			GeoCache.Add(item);
		}

		public object FindCache(Predicate<object> test)
		{
			// Returns null when no cache exists or nothing matches.
			return GeoCache?.Find(test);
		}

		public void RemoveCache(Predicate<object> test)
		{
			// Removes only the first match.
			GeoCache?.Remove(GeoCache.FirstOrDefault(o => test(o)));
		}
		#endregion


		#region Geometric Operations

		public override void Transform(Matrix2 mat)
		{
			// Changes are suppressed while style, path, sublayer and cloud are transformed
			// together. The cloud is replaced by a new list of transformed points.
			using (SuppressChange)
			{
				// Transform style
				base.Transform(mat);

				Path.Transform(mat);

				SubLayer?.Transform(mat);

				if (_Cloud != null) _Cloud = _Cloud.Select(p => p.TransformPoint(mat)).ToList();
			}
		}

		public void CleanUp(double epsilon)
		{
			// Lines are smoothed before arcs.
			SmoothLines(epsilon);
			SmoothArcs(epsilon);
		}

		public void Simplify(double epsilon = 1e-3)
		{
			Path.Simplify(epsilon);
		}

		public void Normalize()
		{
			// The path may split into several paths. A null result leaves the poly unchanged.
			var list = Path.Normalize(1e-3);

			if (list == null) return;

			// The piece with the most segments becomes this poly's path.
			Path = list.Aggregate((curMax, x) => (curMax == null || x.Count > curMax.Count) ? x : curMax);

			// The remaining pieces become sibling polys with cloned styles only when the parent is
			// a layer; otherwise they are not kept.
			if (Parent is not Layer) return;

			list.Remove(Path);

			foreach (var seg in list)
				ParentLayer.AddAfter(this, new Poly(seg) { Style = Style.Clone() });
		}

		public void SmoothLines(double epsilon)
		{
			using (SuppressChange)
			{
				// As in the other passes below, the sublayer is processed before the own path.
				SubLayer?.SmoothLines(epsilon);
				Path.SmoothLines(epsilon);
			}
		}

		public void SmoothArcs(double epsilon)
		{
			using (SuppressChange)
			{
				SubLayer?.SmoothArcs(epsilon);
				Path.SmoothArcs(epsilon);
			}
		}

		public void MergeArcs(double epsilon)
		{
			using (SuppressChange)
			{
				SubLayer?.MergeArcs(epsilon);
				Path.MergeArcs(epsilon);
			}
		}

		public void SmoothCurves(double epsilon)
		{
			using (SuppressChange)
			{
				SubLayer?.SmoothCurves(epsilon);
				Path.SmoothCurves(epsilon);
			}
		}

		public void Condense(double epsilon = 1e-3)
		{
			using (SuppressChange)
			{
				SubLayer?.Condense(epsilon);
				Path.Condense(epsilon);
			}
		}

		public void Connect()
		{
			// Only open polys are connected, at their first and last segments, against Folder.
			if (Closed) return;

			using (SuppressChange)
			{
				First.ConnectSeg(Folder);
				Last.ConnectSeg(Folder);
			}
		}

		public void RemoveNullSegments()
		{
			using (SuppressChange)
				foreach (var seg in Segments.Where(s => s.LengthEQ0).ToList()) seg.Remove();
		}

		public void RemoveLoopSegments()
		{
			// A poly with one segment keeps it even if it loops, so the poly is not emptied.
			if (Count <= 1) return;

			using (SuppressChange)
				foreach (var seg in Segments.Where(s => s.IsLoop).ToList())
				{
					seg.Remove();
					if (Parent is Layer)
					{
						// When this poly sits in a layer, each removed loop becomes a closed poly
						// with the same settings. It nests inside this poly as a hole when
						// contained, or else becomes a sibling after this poly.
						var newPoly = (Poly)CopySettings(new Poly(seg) { Closed = true });
						if (NestUnit(newPoly)) newPoly.Hole = true;
						else ParentLayer.AddAfter(this, newPoly);
					}
				}
		}

		public void Trim()
		{
			using (SuppressChange)
			{
				SubLayer?.Trim();
				Path.Trim();
			}
		}

		/// <summary>
		/// Returns the distance from the closest point to 'point' on the first segment
		/// </summary>
		/// <param name="point">The point to check from</param>
		/// <param name="element">The closest element the Poly (segment or poly)</param>
		public override double PointSelect(Vector2 point, out ISelectable element, double radius)
		{
			// A hidden poly returns double.MaxValue and a null element.
			element = null;

			double subdist = double.MaxValue;
			if (!Visible)
				return subdist;

			// The sublayer is queried first. Its distance wins unless the own path is at least as
			// close, or the sublayer's best hit is a segment beyond the radius.
			if (HasSubLayer)
				subdist = SubLayer.PointSelect(point, out element, radius);

			double dist = Path.PointSelect(point, out ISelectable el, radius);

			// Example with radius 2: a sublayer segment at 5 and the own path at 7 take this
			// branch. Since 7 is over 2, only a closed outline containing the point returns this
			// poly, with 7.
			if (dist <= subdist || (subdist > radius && element is Segment))
			{
				// A click inside a closed outline and beyond the radius still selects the whole
				// poly, with the true distance returned, so callers can rank it against other
				// units.
				if (Closed && dist > radius)
				{
					if (Path.Contains(point) == CONTAIN.INSIDE)
					{
						element = this;
						return dist;
					}
				}
				// A miss on an open path, or outside a closed one, selects nothing and reports
				// double.MaxValue.
				if (dist > radius)
				{
					element = null;
					return double.MaxValue;
				}
				element = el;
				return dist;
			}

			return subdist;
		}

		public override IEnumerable<ISelectable> MarqueeSelect(Rect2 marquee)
		{
			// Sublayer hits are yielded before this poly's own.
			if (HasSubLayer)
				foreach (var el in SubLayer.MarqueeSelect(marquee))
					yield return el;

			// In segment hit mode the path's segments inside the marquee are reported; otherwise
			// the whole poly counts only when the marquee holds all of its bounds.
			if (FMLayer.Folder.HitSegments)
				foreach (var el in Path.MarqueeSelect(marquee))
					yield return el;

			else if (marquee.Contains(Bounds))
				yield return this;
		}

		#region CURVES
		public void CurvesToLines()
		{
			using (SuppressChange)
			{
				SubLayer?.CurvesToLines();
				// The path uses this poly's own curve segment length, while the sublayer resolves
				// its own.
				Path.CurvesToLines(GetCurveSegmentLength());
			}
		}

		public void AtomizeCurves()
		{
			using (SuppressChange)
			{
				SubLayer?.AtomizeCurves();
				Path.AtomizeCurves();
			}
		}

		public void CurvesToCircArcs(double epsilon = 0.1)
		{
			using (SuppressChange)
			{
				SubLayer?.CurvesToCircArcs(epsilon);
				Path.CurvesToCircArcs(epsilon);
			}
		}

		public void ArcsToCurves()
		{
			using (SuppressChange)
			{
				SubLayer?.ArcsToCurves();
				Path.ArcsToCurves();
			}
		}
		#endregion

		#region Polygon filleting

		public void RoundCorners(double radius)
		{ Path.RoundCorners(radius); }

		#endregion


		public Segment Replace(Segment seg, IEnumerable<Segment> segs, bool connect = true)
		{ return Path.Replace(seg, seg, segs, connect); }


		public List<Shape> Border()
		{
			// A hidden poly has no border. A hole, or a poly without children, is bounded by its
			// path alone.
			if (!Visible) return new List<Shape>();

			var rv = new List<Shape>() { new Shape(Path) };

			if (Hole || !HasSubLayer) return rv;

		    // Only the direct child polys that are visible holes are cut out.
		    return Shape.Not(rv, SubLayer.FirstPolys().Where(p => p.Visible && p.Hole).Select(p => new Shape(p.Path)));
		}
		#endregion

		/// <summary>
		/// Cached shape lists for Coverage and Fill, cleared by RaisePropertyChanged.
		/// </summary>
		List<Shape> _Coverage;
		List<Shape> _Fill;

		public List<Shape> Coverage()
		{
			// A hidden poly covers nothing.
			if (!Visible) return new List<Shape>();

			if (_Coverage == null)
			{
				if (Hole)
				{
					// A hole without children covers nothing. With children, its coverage is the
					// union of the children's coverage clipped to its outline.
					if (!HasSubLayer) return new List<Shape>();

					var border = new List<Shape>() {new Shape(Path)};

					// Need the following because the holes may not overlap the border properly for Shape.Not()
					var submerge = new List<Shape>();
					foreach (var p in SubLayer.FirstPolys())
					{
						var subc = Shape.Intersection(p.Coverage(), border);
						var merge = submerge.Concat(subc).ToList();
						// When Union returns null, the concatenated list is kept.
						submerge = Shape.Union(merge) ?? merge;
					}

					_Coverage = submerge;
					return _Coverage;
				}

				var border1 = new List<Shape>() {new Shape(Path)};
				// The plain outline is returned without being stored, so this case is rebuilt on
				// each call.
				if (!HasSubLayer) return border1;

				var border2 = new List<Shape>() {new Shape(Path)};
				foreach (var p in SubLayer.FirstPolys())
				{
					// Each child's border is cut from the running coverage and its own coverage,
					// clipped to the outline, is merged back. For an island inside a hole, the
					// hole is cut first and the island then restored.
					border2 = Shape.Not(border2, p.Border());

					var subc = Shape.Intersection(p.Coverage(), border1);

					var merge = border2.Concat(subc).ToList();
					border2 = Shape.Union(merge) ?? merge;
				}
				_Coverage = border2;
			}

			return _Coverage;
		}

		public List<Shape> Fill()
		{
			// Holes and hidden polys have no fill of their own.
			if (Hole || !Visible) return new List<Shape>();

			if (_Fill == null)
			{
				var border = Border();

				if (!HasSubLayer) _Fill = border;
				else
				{
					// Only non-hole direct children are subtracted; holes are already removed by
					// Border.
					var coverage = SubLayer.FirstPolys().Where(p => !p.Hole).SelectMany(p => p.Coverage())
	                        .ToList();

					_Fill = Shape.Not(border, coverage);
				}
			}

			return _Fill;
		}

		public List<Shape> Mask()
		{
			// Intersects the outline with every ancestor poly's outline, recursively up the
			// ParentPoly chain.
			var rv = new List<Shape>() { new Shape(Path) };

			if (ParentPoly == null) return rv;

			rv = Shape.Intersection(rv, ParentPoly.Mask());

			return rv;
		}

		public IEnumerable<PlotCursor> Plot(PlotDevice plotDev)
		{
			// A hidden poly plots nothing, including its sublayer.
			if (!Visible) yield break;

			// Pen moves to start of Path

			var screen = plotDev.TransformPoint((Vector3)StartPoint);
			// The move to the start carries z 0 and the final move to the end carries z 1.
			// Rasterize relies on these z values.
			yield return plotDev.MoveTo(new Vector3l(screen.x, screen.y, 0));

			// Plotter touches down
			// Device moves to points up to and including End

			foreach (var s in Segments)
				foreach (var plot in s.Plot(plotDev))
					yield return plot;

			// Device moves to end in straight line

			screen = plotDev.TransformPoint((Vector3)EndPoint);

			// The sublayer is plotted only after this path's closing move.
			yield return plotDev.MoveTo(new Vector3l(screen.x, screen.y, 1));

			// Plot SubLayer

			if (HasSubLayer)
				foreach (var plot in SubLayer.Plot(plotDev))
					yield return plot;
		}

		public Poly Rasterize(PlotDevice plotDev)
		{
			// The result copies this poly's settings but none of its segments.
			var rv = CloneSettings();


			foreach (var line in Plot(plotDev))
			{
				// Only steps whose previous and current cursors both have z 0 and a nonzero step
				// become line segments.
				if (line.Cursor.z == 0 && line.LastCursor.z == 0)
				{
					if (!line.StepDir.IsZero)
					{
						rv.AddLast(new Line((Vector2)line.LastCursor, (Vector2)line.Cursor, LINETYPE.ISBEHAVIOR));
					}
				}
			}
			return rv;
		}
		#region File io

		protected override void OnLoadXml(XElement polyElem)
		{
			// The sublayer is read from a "layer" element, or from a "Unit" element when that is
			// absent. With neither, the sublayer is left as it is.
			var subs = polyElem.Element("layer") ?? polyElem.Element("Unit");
			if (subs == null) 
				return;
			var subLayer = new Layer();
			subLayer.LoadXml(subs);
			SubLayer = subLayer;
		}
		#endregion

		public PathText PathText()
		{
			// The layer and index are captured first, because the poly is detached further down.
			var layer = ParentLayer;
			var index = layer.Units.IndexOf(this);

			// The path keeps only its line look: fill is cleared, a missing width becomes -3 and a
			// missing color black.
			RealizeStyle();
			Style.ClearFillStyles(true);
			if (!Style.LineWidth.HasValue)
				Style.LineWidth = -3;
			if (Style.LineColor == Color.Empty)
				Style.LineColor = Color.Black;

			Detach();
			Direction = DIR.ISBEHAVIOR;
			Hole = true;

			// Text size is a tenth of the smaller bounds dimension, for example 2 for a 50 by 20
			// poly.
			var size = Bounds.Size.MinXY / 10;
			var txt = new PathText(this, "Text", Layer.DefaultFont, size, 0, 0, 0.1, false, true);
			
			layer.Insert(index, txt);

			return txt;
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public bool PathTextEnable => !HasSubLayer && Parent is Layer;

		public void Untangle()
		{
			// The sublayer is untangled first, using the rule from this poly's rendered fill mode.
			SubLayer?.Untangle();

			var rule = RuleFromFillMode(RenderStyle(null, false).FillMode);
			var loops = Untangled(rule);
			// Nothing is replaced when untangling fails, yields nothing, or yields only this poly.
			if (loops == null || loops.Count == 0 || loops.Count == 1 && loops[0] == this) return;
			ParentLayer.ReplaceUnit(this, loops);
		}

		public bool IsDegenerate()
		{
			return Path.IsDegenerate();
		}

		public override void RealizeStyle()
		{
			// Holes and open polys receive only the line part of the layered style, while filled
			// closed polys receive all of it.
			if (Hole || !Closed)
				Style.LineStyle = LayeredStyle();
			else
				Style = LayeredStyle();

			SubLayer?.RealizeStyle();
		}

		public override void OptimizeStyle()
		{
			// Holes with a non-transparent fill and open polys are optimized against the parent's
			// layered style using only their line style.
			if ((Hole && Style.FillColor != Color.Transparent) || !Closed)
				Style = Parent?.LayeredStyle().Optimize(Style.LineStyle);
			else
				Style = Parent?.LayeredStyle().Optimize(Style);

			SubLayer?.OptimizeStyle();
		}

		public Unit Purify()
		{
			// Turns the stroke into filled geometry. totalWidth is 0 when line styles are
			// disabled, and a null width counts as 0.
			var compStyle = ActualDrawStyle();
			var rStyle = RenderStyle(compStyle, false);

			var totalWidth = compStyle.LineStyleEnabled
				? (float)(compStyle.LineWidth ?? 0)
				: 0;

			if (IsDegenerate())
			{
				// A degenerate poly with no segments or no visible width is detached, and null is
				// returned.
				if (Count == 0 || totalWidth <= 0)
				{
					// Remove vertices that don't have a thickness
					Detach();
					return null;
				}

				// Otherwise the poly becomes an open hole stroke, with round caps when the join is
				// round and flat caps otherwise.
				Last.Detach(); // Remove lines that don't have a thickness
				Closed = false;
				Hole = true;
				compStyle.StartCap = compStyle.EndCap =
					compStyle.LineJoin == CLineJoin.Round
						? CLineCap.Round
						: CLineCap.Flat;
			}

			var hasLines = totalWidth > 0;

			if (hasLines)
			{
				var joinType = compStyle.LineJoin.GetValueOrDefault();
				// The miter limit defaults to 10 and is never below 1.
				var miterLimit = Max(1, compStyle.MiterLimit ?? 10);


				var hasFill = rStyle.FillStyleEnabled;
				// True only when a parent poly exists and its rendered fill matches this line
				// color.
				var samePolyFillColor = ParentPoly?.RenderStyle(null, false).FillColor.Matches(compStyle.LineColor) ?? false;

				if (!Closed)
				{
					Poly expandedPath;
					try
					{
						// An open stroke is expanded by half its width on each side, with its
						// caps. If that fails, the poly keeps a red marker style and is returned
						// unchanged.
						expandedPath = Expand(totalWidth / 2, joinType, miterLimit, compStyle.StartCap.GetValueOrDefault(), compStyle.EndCap.GetValueOrDefault());
					}
					catch (Exception)
					{
						Style = new Style() {LineColor = Color.Red, LineWidth = -5, FillColor = compStyle.LineColor, Visible = Style.Visible};
						return this;
					}
					return expandedPath;
				}

				if (hasFill)
				{
					// When line and fill share a color, expanding the whole shape by half the
					// width gives one filled poly.
					if (rStyle.FillColor.Matches(compStyle.LineColor)) // Lines and fill the same color
					{ 
						Poly expandedPath;
						try
						{
							expandedPath = Expand(totalWidth / 2, joinType, miterLimit);
						}
						catch (Exception)
						{
							Style = new Style() { LineColor = Color.Red, LineWidth = -5, FillColor = compStyle.LineColor, Visible = Style.Visible };
							return this;
						}
						expandedPath.Style = Style.Clone();
						expandedPath.Style.ClearLineStyles(true);
						expandedPath.Hole = false;
						expandedPath.SubLayer?.Purify();

						return expandedPath;
					}

					// Lines and fill are different colors
					if (!samePolyFillColor)
					{
						// outer line and inner fill
						return PurifyOutline(totalWidth, compStyle.LineColor, rStyle.FillColor, joinType, miterLimit);
					}

					// Lines are the same as lower layer fill, but the fill is different
					// Shrink the canvas to accomodate the line

					return PurifyContract(totalWidth, rStyle.FillColor, joinType, miterLimit);
				}

				// Without fill, a line that matches the parent's fill is turned into a transparent
				// contraction; otherwise an outline is built whose empty fill makes the inner
				// polys holes.
				if (samePolyFillColor)
				{
					// Shrink fill
					return PurifyContract(totalWidth, Color.Transparent, joinType, miterLimit);
				}
				return PurifyOutline(totalWidth, compStyle.LineColor, Color.Empty, joinType, miterLimit);
			}

			// With no line width, only the sublayer is purified and the line styles are dropped.
			SubLayer?.Purify();
			Style.ClearLineStyles(true);
			return this;
		}

		// Generates an outline poly to accomodate the lines of the original. Also embeds the origonal in the
		// appropriate spot.
		private Poly PurifyOutline(double width, Color lineColor, Color fillColor, CLineJoin lineJoin, double miterLimit)
		{
			Poly outerPoly;

			// Children are purified first. The sublayer is then taken off, so that Outline, which
			// replaces this poly in its parent, does not nest the old children.
			SubLayer?.Purify();

			// Remove the sublayer and reattach it to the outer poly later so that ConnectedLine style bubbling
			// operations act on the outer line only
			var subLayer = SubLayer;
			var holes = SubLayer?.Units.ToList();
			SubLayer = null;

			try
			{
				outerPoly = Outline(width / 2, OutlineDirection.OUTERLEFT, lineJoin, miterLimit);
			}
			catch (Exception)
			{
				SubLayer = subLayer;
				Style = new Style
				{
					LineColor = Color.Red,
					LineWidth = -5,
					Visible = Style.Visible
				};
				return this;
			}

			
			// The outer ring is filled with the line color.
			outerPoly.Style = new Style
			{
				LineColor = Color.Transparent,
				FillColor = lineColor,
				Top = Style.Top,
				Bottom = Style.Bottom,
				Visible = Style.Visible
			};
			outerPoly.Hole = false;
			// Inner polys produced by the outline take the fill color, or become holes when it is
			// empty; for a hole, they become transparent holes.
			if (outerPoly.HasSubLayer)
				foreach (var o in outerPoly.SubLayer.PolyUnits())
					if (!Hole)
					{
						o.Style = new Style
						{
							LineColor = Color.Transparent,
							FillColor = fillColor,
							Top = Style.Top,
							Bottom = Style.Bottom,
							Visible = Style.Visible
						};
						o.Hole = fillColor.IsEmpty;
					}
					else
					{
						o.Style = new Style
						{
							LineColor = Color.Transparent,
							FillColor = Color.Transparent,
							Visible = Style.Visible
						};
						o.Hole = true;
					}

			// The original children are nested back into the outer poly.
			holes?.ForEach(u =>
			{
				outerPoly.ForceSubLayer.NestUnit(u);
			});

			return outerPoly;
		}

		// Shrink the fill to accomodate the lines and put the lines on top of the fill 
		private Unit PurifyContract(double width, Color fillColor, CLineJoin lineJoin, double miterLimit)
		{
			// Captured before Contract, so that nested originals keep their styles while the new
			// fill pieces are restyled.
			var holes = SubLayer?.Units.ToList();

			Unit contracted;

			try
			{
				contracted = Contract(width / 2, lineJoin, miterLimit);
			}
			catch (Exception)
			{ Style = new Style() { LineColor = Color.Red, LineWidth = -5, Visible = Style.Visible }; return this; }

			if (contracted is Poly fillPoly) 
				fillPoly.Style = new Style { LineColor = Color.Transparent, FillColor = fillColor, Visible = Style.Visible };
			else if (contracted is Layer l)
			{
				foreach (var u in l.Units)
					if (holes?.Contains(u) != true)
						// Probably incorrect for any cases other than 'Contract' where a line is split as a result of 'Contract'
						u.Style = new Style { LineColor = Color.Transparent, FillColor = fillColor, Visible = Style.Visible };

				l.Purify();
			}
			return contracted;

		}

		public Poly Outline(
			double offset,
			OutlineDirection direction,
			CLineJoin lineJoin,
			double miterLimit = 10
			)
		{
			// The outline shape becomes a new poly that keeps this poly's settings but no line
			// style, and its generated sub-polys lose their styles.
			var shape = Path.Outline(offset, direction, KeepLines(), lineJoin, miterLimit);
			var outerPoly = (Poly)CopySettings(new Poly(shape));
			outerPoly.Style.ClearLineStyles(true);
			outerPoly.Hole = false;

			outerPoly.SubLayer?.PolyUnits().Do(p => p.Style = null);

			// Every non-layer unit of the old sublayer tree is nested into the new poly, which
			// then replaces this one in the parent.
			if (HasSubLayer)
				SubLayer.AllUnits().Where(u => !(u is Layer)).ToList()
                .Do(u => outerPoly.NestUnit(u));

			Parent.ReplaceUnit(this, new Unit[] { outerPoly });
			return outerPoly;
		}

		public Poly Expand(
			double offset,
			CLineJoin lineJoin = default,
			double miterLimit = 10,
			CLineCap startCap = default,
			CLineCap endCap = default
			)
		{
			// The holes are included, because the shape is built by ToShape.
			var shape = ToShape().Expand(offset, KeepLines(), lineJoin, miterLimit, startCap, endCap);
			var outerPoly = (Poly)CopySettings(new Poly(shape));

			// An open stroke becomes a filled area in the layered line color, with any enclosed
			// pieces turned into holes.
			if (!Closed)
			{
				outerPoly.Hole = false;
				outerPoly.Style.ClearLineStyles(true);
				outerPoly.Style.FillColor = LayeredStyle().LineColor;
				outerPoly.SubLayer?.PolyUnits().Do(p => p.Hole = true);
				Parent.ReplaceUnit(this, new Unit[] { outerPoly });
				return outerPoly;
			}

			// For a closed poly, only non-hole, non-layer units are carried over; the holes are
			// already part of the expanded shape.
			if (HasSubLayer)
				SubLayer.AllUnits().Where(u => !(u is Layer) && !(u is Poly poly && poly.Hole)).ToList()
                .Do(u => outerPoly.NestUnit(u));

			Parent.ReplaceUnit(this, new Unit[] { outerPoly });
			return outerPoly;
		}

		public Unit Contract(double offset, CLineJoin lineJoin = default, double miterLimit = 10)
		{
			// Contraction may split the shape into several pieces, each becoming a poly with this
			// poly's settings.
			var fills = ToShape().Contract(offset, KeepLines(), lineJoin, miterLimit);
			var layer = new Layer(fills.Select(s => CopySettings(new Poly(s))));

			SubLayer?.AllUnits().Where(u => !(u is Poly poly && poly.Hole))
				.Do(u => layer.NestUnit(u));

			// One piece is returned as a poly, none as null, and several as a layer; the result
			// replaces this poly in the parent.
			Unit rv = layer.Count == 1 ? layer.First : layer.Count == 0 ? null : layer;
			Parent.ReplaceUnit(this, new Unit[] { rv });
			return rv;
		}

		private bool KeepLines()
		{
			// No fill keeps lines. With fill, lines are kept only when a positive-width line
			// differs in color from the fill, so a black line on a black fill is merged.
			var rStyle = RenderStyle(null, false);

			if (rStyle.FillStyleEnabled)
			{
				if (rStyle.LineStyleEnabled && rStyle.LineWidth > 0)
					return !rStyle.LineColor.Matches(rStyle.FillColor);
				return false;
			}
			return true;
		}

		private Poly Outline(
			double? widthIn = null,
			CLineJoin? lineJoinIn = null,
			double? miterLimitIn = null,
			CLineCap? startCapIn = null,
			CLineCap? endCapIn = null
		)
		{
			// Width comes from the argument or the rendered line width, and is clamped to at least
			// 0. A zero width returns null, and the tree is not changed.
			var rStyle = RenderStyle(null, false);

			var maxWidth = Max(0, widthIn ?? rStyle.LineWidth ?? 0);
			if (maxWidth == 0) return null;

			return new Poly(
				Path.Outline(
					maxWidth,
					KeepLines(),
					lineJoinIn ?? rStyle.LineJoin,
					miterLimitIn ?? rStyle.MiterLimit,
					startCapIn ?? rStyle.StartCap,
					endCapIn ?? rStyle.EndCap
					)
				);
		}

		/// <summary>
		/// Make two nonoverlapping polygons from one
		/// </summary>
		public List<Poly> Untangled(SegPath.POINTINSIDERULE? rule = null)
		{
			// A null from the path means untangling failed, and null is passed on.
			var borders = Path.Untangle(rule ?? RuleFromFillMode(RenderStyle(null, false).FillMode), KeepLines());
			if (borders == null) return null;

			if (HasSubLayer && Closed)
			{
				// If any vertices were removed, we have to rewrite some of the holes as filled polys. The easy way to do this
				// is to make a layer with all of polys and let 'RemoveAll' do the work.
				var use = new Layer(borders.Select(s => CopySettings(new Poly(s))));
				// Nesting the old child polys into a layer of the new borders, then calling
				// RemoveAll, lets the layer re-sort holes and fills.
				foreach (var p in SubLayer.PolyUnits().ToList())
					use.NestUnit(p);

				return use.RemoveAll().OfType<Poly>().ToList();
			}

			return borders.Select(s => (Poly)CopySettings(new Poly(s))).ToList();
		}

		// Return a shape that encloses this and all the holes
		public Shape ToShape()
		{
			// Only child polys flagged as holes become holes of the shape; with no sublayer the
			// shape has none.
			IEnumerable<SegPath> holes = SubLayer?.PolyUnits().Where(p => p.Hole).Select(p => p.Path);
			return new Shape(Path, holes);
		}

		public Unit BooleanOp(Poly poly, BoolOps op)
		{
			List<Shape> shapes;

			// Plain paths use the path operation, and anything with children uses the shape
			// operation.
			if (!HasSubLayer && !poly.HasSubLayer)
				shapes = SegPath.BooleanOp(Path, poly.Path, op).Result;
			else
			{
				shapes = Shape.BooleanOp(ToShape(), poly.ToShape(), op);
				// When the shape operation fails, the operand is detached, given this poly's
				// settings and kept as a sibling after it, and this poly is returned.
				if (shapes == null)
				{
					poly.DetachAndClearTree();
					CopySettings(poly);
					ParentLayer.AddAfter(this, poly);
					return this;
				}
			}

			poly.DetachAndClearTree();

			// Otherwise the operand is always consumed. No result removes this poly and returns
			// null, one shape replaces it with a poly, and several shapes replace it with a layer.
			if (shapes.Count == 0)
			{
				DetachAndClearTree();
				return null;
			} 
			if (shapes.Count == 1)
			{
				var pnew = new Poly(shapes.First());
				CopySettings(pnew);
				ParentLayer.ReplaceUnit(this, new Unit[] { pnew });
				return pnew;
			}

			var lyr = new Layer(shapes.Select(s => new Poly(s)));
			CopySettings(lyr);
			ParentLayer.ReplaceUnit(this, new Unit[] { lyr });
			return lyr;
		}
	}
}
