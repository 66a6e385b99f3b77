/*
 * Makes a text proxy whose glyph outlines come from a TextBase. Text, alignment, height, scale and
 * font settings are forwarded to TextBase through SetProperty, so changes raise notifications and
 * can clear the cached backing geometry. The backing unit is a Layer built from TextBase.Path,
 * transformed first by TextBase's local transform and then by the proxy's Xform. Rotation and
 * location given at construction are stored in Xform, not in TextBase.
 */
using System.ComponentModel;
using FMGeometry;
using FMCore;
using static FMCore.Math2;

namespace FMLayer
{
  public class Text : ProxyUnit
  {

    #region Settings
    protected string _Text = "";
    private readonly TextBase TextBase;
    #endregion Settings

    #region Construction
    public Text() : this(Vector2.Zero, 10, ".", "Arial", GFontStyle.Regular, 0, 1, HorzAlignment.Left, VertAlignment.Baseline) {
    }

    public Text(Vector2 location, double height, string text, string family, GFontStyle style, double rotation = 0, double xscale = 1, HorzAlignment horzAlign = HorzAlignment.Left, VertAlignment vertAlign = VertAlignment.Baseline) {
      TextBase = new TextBase(height, text, family, style, xscale, horzAlign, vertAlign);
			// Rotation is applied before Center is set, because Center moves the translation by
			// its difference from the current one.
			Xform.Rotate(rotation, true);
      Center = location;
    }

    public Text(Vector2 location, double height, string text, GFont font, double rotation = 0, double xscale = 1, HorzAlignment horzAlign = HorzAlignment.Left, VertAlignment vertAlign = VertAlignment.Baseline) {
			TextBase = new TextBase(height, text, font, xscale, horzAlign, vertAlign);
			Xform.Rotate(rotation, true);
			Center = location;
		}

    public override Unit Clone() {
      // The clone starts at the origin with no rotation. CopySettings then gives it a clone of
      // this Xform, carrying position and rotation over. Only the font's name and style are
      // passed.
      var clone = new Text(new Vector2(), Height, TextString, TextBase.Font.Name, TextBase.Font.Style, 0, XScale, HorzAlign, VertAlign);
      return CopySettings(clone);
    }
    #endregion Construction

    #region Properties
    [SerializableProperty("Text"),DefaultValue("Text")]
    public string TextString {
      get => TextBase.Text;
      // A null or empty string is stored as ".", so there is always text to lay out.
      set => this.SetProperty(TextBase.Text, v=> TextBase.Text = v, string.IsNullOrEmpty(value) ? "." : value);
    }

    [SerializableProperty, DefaultValue(HorzAlignment.Left)]
    public HorzAlignment HorzAlign {
      get => TextBase.HorzAlign;
      set => this.SetProperty(TextBase.HorzAlign, v => TextBase.HorzAlign = v, value);
    }

    [SerializableProperty, DefaultValue(VertAlignment.Baseline)]
    public VertAlignment VertAlign {
      get => TextBase.VertAlign;
      set => this.SetProperty(TextBase.VertAlign, v => TextBase.VertAlign = v, value);
    }

    [SerializableProperty, DefaultValue(10.0)]
    public double Height {
      get => TextBase.Height; 
      set => this.SetProperty(TextBase.Height, v=> TextBase.Height = v, value);
    }

    [SerializableProperty, DefaultValue(1.0)]
		public double XScale {
      get => TextBase.XScale;
      set => this.SetProperty(TextBase.XScale, v=> TextBase.XScale = v, value);
    }
    #endregion Properties

    #region Core
    public override Unit GetBackingUnit() {
      Layer layer = new Layer(TextBase.Path);
      // The text layout transform comes first, then the proxy's placement.
      layer.Transform(TextBase.LocalXform);
      layer.Transform(Xform);
      return layer;
    }

    [SerializableProperty]
    public GFont Font { get => TextBase.Font; private set => TextBase.Font = value; }

    public string FontName { get => TextBase.FontName; set => this.SetProperty(TextBase.FontName, v=> TextBase.FontName = v, value); }
    public bool Bold { get => TextBase.Bold; set => this.SetProperty(TextBase.Bold, v => TextBase.Bold = v, value); }
    public bool Italic { get => TextBase.Italic; set => this.SetProperty(TextBase.Italic, v => TextBase.Italic = v, value); }
    #endregion Core

    /// <summary>
    /// Text has no stored values to round.
    /// </summary>
    public override void Fix(int places) { }

    public override string ToString() {
      return string.Format("Text [{0}]", TextString);
    }
  }
}
