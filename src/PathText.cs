/*
 * Places the characters of a text string one at a time along a polyline outline and exposes the
 * result as a layer of glyph polygons. Font settings live in a private TextBase, which also
 * renders one character at a time. The outline, shift, start position, padding, repeat and wrap
 * settings belong to the unit itself. Build moves a PathCursor along the outline through Increment
 * and rotates each glyph to the local tangent. Its result is cached in _Path until
 * RaisePropertyChanged clears it, and GetBackingUnit hands out a copy of that cache, while bounds,
 * selection and transforms work on the outline itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using FMCore;
using FMGeometry;

namespace FMLayer
{
    /// <summary>
    /// Holds at most one child, the outline: ChildIndex answers 0 for any child and ChildFromIndex
    /// answers the outline for any index.
    /// </summary>
    public class PathText : ProxyUnit
      {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Poly _Poly;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _Text;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double _VerticalShift;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double _HorizontalPosition;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double _CharacterPadding;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _Repeat;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _Wrap = true;
      /// <summary>
      /// Created by every constructor; Build overwrites its Text with each character in turn, so
      /// between builds only its font settings matter.
      /// </summary>
      private readonly TextBase TextBase;
      /// <summary>
      /// Cached layout from Build; null means it has not been built since the last change or there
      /// was nothing to lay out.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Layer _Path;

      [SerializableProperty]
      public Poly Poly
        {
        [DebuggerStepThrough]
        get => _Poly;
        // When the new outline is not null it is reparented to this unit and flagged as a hole.
        set => SetProperty(ref _Poly, value, nameof(Poly), () =>
          {
          if (_Poly != null)
            {
            _Poly.Parent = this;
            _Poly.Hole = true;
            }
          });
        }

      [SerializableProperty]
      public string Text
        {
        get => _Text;
        set => SetProperty(ref _Text, value, nameof(Text));
        }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [SerializableProperty]
      public GFont Font
        {
        get => TextBase.Font;
        private set => TextBase.Font = value;
        }

      public string FontName
        {
        get => TextBase.FontName;
        set => SetProperty(TextBase.FontName, v => TextBase.FontName = v, value, nameof(FontName));
        }

      public bool Bold
        {
        get => TextBase.Bold;
        set => SetProperty(TextBase.Bold, v => TextBase.Bold = v, value, nameof(Bold));
        }

      public bool Italic
        {
        get => TextBase.Italic;
        set => SetProperty(TextBase.Italic, v => TextBase.Italic = v, value, nameof(Italic));
        }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [SerializableProperty]
      public double Height
        {
        get => TextBase.Height;
        set => SetProperty(TextBase.Height, v => TextBase.Height = v, value, nameof(Height));
        }

      [SerializableProperty, DefaultValue(1d)]
      public double XScale
        {
        get => TextBase.XScale;
        set => SetProperty(TextBase.XScale, v => TextBase.XScale = v, value, nameof(XScale));
        }

      [SerializableProperty]
      public double VerticalShift
        {
        get => _VerticalShift;
        set => SetProperty(ref _VerticalShift, value, nameof(VerticalShift));
        }

      [SerializableProperty]
      public double HorizontalPosition
        {
        get => _HorizontalPosition;
        // Kept within 0 to 1, the range of the cursor parameter T that Build starts from and that
        // Increment compares against after wrapping.
        set => SetProperty(ref _HorizontalPosition, Math2.MinMax(value, 0, 1.0), nameof(HorizontalPosition));
        }

      [SerializableProperty]
      public double CharacterPadding
        {
        get => _CharacterPadding;
        // Negative padding is stored as 0, so the gap Build adds between characters is never
        // negative.
        set => SetProperty(ref _CharacterPadding, Math.Max(0, value), nameof(CharacterPadding));
        }

      [SerializableProperty]
      public bool Repeat
        {
        get => _Repeat;
        set => SetProperty(ref _Repeat, value, nameof(Repeat));
        }

      [SerializableProperty]
      public bool Wrap
        {
        get => _Wrap;
        set => SetProperty(ref _Wrap, value, nameof(Wrap));
        }

      public PathText()
        {
        // Starts with a 10-unit Arial regular font, X scale 1 and centred alignment; the outline
        // and text stay null.
        TextBase = new TextBase(10.0, "", "Arial", GFontStyle.Regular, 1.0, HorzAlignment.Center, VertAlignment.Center);
        }

      /// <summary>
      /// Takes the outline by detaching it from any former parent and reparenting it here; fields
      /// are assigned directly, so no change notifications are raised.
      /// </summary>
      public PathText(Poly poly, string text, string family, GFontStyle style, double height, double verticalShift = 0, double horizontalPosition = 0, double characterPadding = .1, bool repeat = false, bool wrap = true)
        {
        _Poly = poly;
        if (poly != null)
          {
          poly.Detach();
          poly.Parent = this;
          }
        TextBase = new TextBase(height, "", family, style, 1.0, HorzAlignment.Center, VertAlignment.Center);
        _Text = text;
        _VerticalShift = verticalShift;
        _HorizontalPosition = horizontalPosition;
        _Repeat = repeat;
        _Wrap = wrap;
        _CharacterPadding = characterPadding;
        }

      /// <summary>
      /// Same as the family-name constructor but takes the family name and style from the given
      /// font; a null font throws when its Name is read.
      /// </summary>
      public PathText(Poly poly, string text, GFont font, double height, double verticalShift = 0, double horizontalPosition = 0, double characterPadding = .1, bool repeat = false, bool wrap = true)
        {
        _Poly = poly;
        if (poly != null)
          {
          poly.Detach();
          poly.Parent = this;
          }
        TextBase = new TextBase(height, "", font.Name, font.Style, 1.0, HorzAlignment.Center, VertAlignment.Center);
        _Text = text;
        _VerticalShift = verticalShift;
        _HorizontalPosition = horizontalPosition;
        _Repeat = repeat;
        _Wrap = wrap;
        _CharacterPadding = characterPadding;
        }
      public override int ChildIndex(object child) => 0;
      public override ISelectable ChildFromIndex(int inx) => Poly;

      public override string ToString() => "Path Text";

      public override void Fix(int places)
        {
        }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private Layer Path => _Path ?? (_Path = Build());

      public override IEnumerable<Poly> AllEditablePolys()
        {
        if (Poly != null)
          yield return Poly;
        }

      public override IEnumerable<object> SubEntities() => AllEditablePolys();

      public override void AddUnit(Unit unit)
        {
        // A unit that is not a Poly gives null here and so clears the outline.
        Poly = unit as Poly;
        }

      public override object DetachChild(object sel)
        {
        // Only the held outline, matched by reference, is released; any other object is returned
        // untouched.
        if (sel is Poly poly && ReferenceEquals(poly, Poly))
          Poly = null;
        return sel;
        }

      public override void ReplaceUnit(Unit unit, IEnumerable<Unit> newUnits)
        {
        // Accepts exactly one replacement, either a Poly or a layer holding a single Poly; null,
        // several units or anything else ends in the exception below.
        if (newUnits != null && newUnits.Count() == 1)
          {
          Poly poly = newUnits.First() as Poly;
          if (poly == null)
            {
            if (newUnits.First() is Layer layer && layer.Count == 1)
              poly = layer.First as Poly;
            }
          if (poly != null)
            {
            Poly = poly;
            return;
            }
          }
        throw new InvalidOperationException("Invalid operation for Path Text Poly");
        }

      protected override void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
        // The cache is dropped before notifying, so code that reacts to the change, such as
        // GetBackingUnit, builds from the new values.
        _Path = null;
        base.RaisePropertyChanged(propertyName);
        }
 
      /// <summary>
      /// Advances the cursor by inc and returns true when layout must stop. With Wrap off it stops
      /// at the path end. With Wrap on it stops at the end a second time, or once the cursor has
      /// wrapped and is back at or past HorizontalPosition. The value from cursor.Increment is used
      /// as the distance still left over, which continues from the start after Reset. For example,
      /// with HorizontalPosition 0.25 and Wrap on, characters run from T 0.25 to the end, carry on
      /// from the start, and stop when T reaches 0.25 again.
      /// </summary>
      private bool Increment(double inc, PathCursor cursor, ref bool wrapped)
        {
        while (inc > 0)
          {
          inc = cursor.Increment(inc);
          // Nothing left over and short of the end means this step fitted; T of exactly 1.0 counts
          // as reaching the end even with nothing left over.
          if (inc <= 0 && cursor.T != 1.0)
            continue;
          if (!Wrap)
            return true;
          if (wrapped)
            return true;
          wrapped = true;
          cursor.Reset();
          }
        if (Wrap && wrapped && cursor.T >= HorizontalPosition)
          return true;
        return false;
        }

 
      /// <summary>
      /// Lays out one letter at a time, centring each on the path point half its width past the
      /// previous gap. Returns null when there is no outline, it is empty or there is no text.
      /// </summary>
      private Layer Build()
        {
        if (Poly == null || Poly.Count == 0 || string.IsNullOrEmpty(Text))
          return null;
        Layer path = new Layer();
        PathCursor pc = new PathCursor(Poly.Path, HorizontalPosition);
        // Gap added before every character except the first. For example, padding 0.1 with a cap
        // width of 8 and X scale 1 gives 0.8.
        double minSpace = CharacterPadding * TextBase.CapWidth * Math.Abs(TextBase.XYScale.x);
        double kernSpace = 0;
        bool wrapped = false;
        // A positive XScale reads the text forwards, otherwise from the last character backwards;
        // the index step below uses the same sign.
        int cinx = XScale > 0 ? 0 : Text.Length - 1;
        // Heights within 0.01 of zero become 0.01 of the same sign, so VerticalShift still has an
        // effect. For example, Height 12 with VerticalShift 0.5 moves each character 6 units along
        // the normal.
        double scale = (Math2.FuzzyEQ0(Height, .01)) ? Height >= 0 ? .01 : -.01 : Height;
        bool done;
        do
         {
          // Text is non-empty here.
          char c = Text[cinx];
          TextBase.Text = c.ToString();
          List<Shape> shapes = TextBase.Path;
          // Characters that render no shapes use the padded baseline, so they still take up width
          // along the path.
          Line bl = shapes.Count > 0 ? TextBase.UnpaddedBaseLine : TextBase.BaseLine;
          bl.Transform(TextBase.LocalXform);
          double textHalfWidth = bl.Length / 2;
          // Moves from the previous character's far edge, by the gap plus half this character's
          // width, to its centre; if that already stops layout, the character is not drawn.
          if (Increment(kernSpace + textHalfWidth, pc, ref wrapped))
              break;
          kernSpace = minSpace;
          // Captures the character's centre before the second half-width step moves the cursor on.
          SegRef pr = pc.Ref.Clone();
          // done records whether the far edge hit a stop; the character is still drawn and the
          // loop condition decides whether to go on.
          done = Increment(textHalfWidth, pc, ref wrapped);
          if (shapes.Count > 0)
           {
            Vector2 lp = pr.Seg.TtoPoint(pr.T);
            Vector2 offset = pr.Seg.NormalAtT(pr.T);
            lp = lp + offset.Normalize * VerticalShift * scale;
            offset = pr.Seg.TangentAtT(pr.T);
            // Angle that turns the baseline's own direction onto the path tangent.
            double rad = offset.Normalize.PolarAngle - bl.PolarAngle;
            Matrix2 mat = new Matrix2();
            Vector2 delta = lp - bl.MidPoint;
            // Combines a rotation about the baseline midpoint with a shift of that midpoint onto
            // the path point lp.
            mat.RotateAt(rad, bl.MidPoint, true);
            mat.Translate(delta, true);
            // Glyphs get the same LocalXform that was applied to bl, so the matrix built from bl
            // fits them.
            shapes.Do(s => s.Transform(TextBase.LocalXform));
            shapes.Do(s => s.Transform(mat));
            shapes.Do(s => path.AddUnit(new Poly(s, false)));
            }

          cinx += XScale > 0 ? 1 : -1;
          // At the end of the text, Repeat restarts from the first character in reading order;
          // without it layout ends after the last character even when path remains.
          if (XScale > 0 && cinx >= Text.Length || XScale < 0 && cinx < 0)
            {
          if (!Repeat)
              break;
            cinx = XScale > 0 ? 0 : Text.Length - 1;
            }
        } while (!done || Wrap);
        return path;
        }

      public override Unit Clone()
        {
        // Copies through the family-name constructor with a cloned outline, then lets CopySettings
        // apply the remaining settings to the copy.
        PathText pt = new PathText(Poly?.Clone() as Poly, Text, Font.Name, Font.Style, Height, VerticalShift, HorizontalPosition, CharacterPadding, Repeat, Wrap);
        return CopySettings(pt);
        }

      public override void Transform(Matrix2 mat)
        {
        base.Transform(mat);
        Poly?.Transform(mat);
        // Scales the character height by the matrix's scalar scale along with the outline; the
        // change raised for all properties afterwards also drops the cached layout.
        Height = (float)mat.ScaleScalar(Height);
        RaisePropertyChanged(null);
        }

      public override Rect2 Bounds
        {
        get
          {
          // Base bounds are widened to take in the outline.
          Rect2 r = base.Bounds;
          if (Poly != null)
            r.Enclose(Poly.Bounds);
          return r;
          }
        }

      public override Rect2 VisibleBounds
        {
        get
          {
          if (!Visible)
            return Rect2.Empty;
          return Bounds;
          }
        }

      public override Unit GetBackingUnit()
        {
        // Returns a copy of the cached layout set counter-clockwise, or an empty layer when there
        // is no layout.
        Layer result = Path?.Clone() as Layer ?? new Layer();
        result.SetDirection(DIR.CCW);
        result.Parent = this;
        return result;
        }

      public override double PointSelect(Vector2 point, out ISelectable selectable, double radius)
        {
        // Hidden path text, or path text without an outline, cannot be hit: the selection is null
        // and the distance is the largest possible.
        if (!Visible || Poly == null)
          {
          selectable = null;
          return double.MaxValue;
          }
        double dist = base.PointSelect(point, out _, radius);
        double polyDist = Poly.PointSelect(point, out selectable, radius);
        // The outline's own selection is used only when it is strictly closer; on a tie the whole
        // unit is selected.
        if (polyDist < dist)
          return polyDist;
        selectable = this;
        return dist;
        }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public override Vector2 Center
        {
        get => Bounds.Center;
        // Moves the unit by the difference between the requested centre and the current bounds
        // centre.
        set => this.Translate(value - Center);
        }

      public override IEnumerable<ISelectable> MarqueeSelect(Rect2 marquee)
      {
        if (!Visible || Poly == null)
          return Enumerable.Empty<ISelectable>();
        // A marquee that encloses the whole unit selects it; otherwise the outline decides what is
        // caught.
        if (marquee.Contains(Bounds))
          return new PathText[] { this };
        return Poly.MarqueeSelect(marquee);
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public override string DisplayName => "Path Text";
      }
}
