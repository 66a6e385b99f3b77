/*
 * Models a rack gear, adding a height setting to the shared gear settings and drawing its outline
 * with GearBase.GenerateRackGear. Height is kept at or above 1.1 times the whole tooth depth in
 * two places: the setter clamps into HeightRange, and OnDimensionChange raises the height when
 * other dimensions deepen the teeth. Length, PitchHeight and RootHeight are derived views that
 * write back through Module and Height. The static helpers run the shared gear validation or
 * folder building on a fresh RackGear, passing a local function that checks or applies the height.
 */
using FMCore;
using FMGeometry;
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using static FMCore.Math2;
using static FMGeometry.GearBase;

namespace FMLayer
{
  public class RackGear : BaseGear
	{
		#region Settings

		// Saving values
		[SerializableProperty]
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double _Height = 10;

		#endregion

    /// <summary>
    /// The minimum height factor: a whole depth of 5 mm gives a minimum height of 5.5 mm.
    /// </summary>
    protected const double HeightMargin = 1.1;

    #region Construction

    public override Unit Clone() {
      var clone = new RackGear() {
				_Height = _Height
			};
			return CopySettings(clone);
    }

    #endregion

    #region Properties

    /// <summary>
    /// If WholeDepth becomes 10 while Height is 10, Height is raised to 11.
    /// </summary>
    protected override void OnDimensionChange() {
      if (Height < WholeDepth * HeightMargin) {
        Height = WholeDepth * HeightMargin;
      }
    }

    [DefaultValue(10.0)]
    public double Height {
			get => _Height;
			set {
				// The raw value is compared before clamping, so a value below the range is still
				// clamped up to the minimum and stored rather than rejected.
				if (value == Height) return;
				using (SuppressChange) {
					SetProperty(ref _Height, HeightRange.Constrain(value));
				}
			}
		}

		public DRange HeightRange => new DRange(WholeDepth * HeightMargin, double.MaxValue);

    /// <summary>
    /// Clearance may range from 0 to π/5 times the module, so a module of 2 allows up to about
    /// 1.257 mm.
    /// </summary>
    public override DRange ClearanceRange => new DRange(0, Math.PI/5 * Module);

    #endregion

    #region Core

    public override void Fix(int places) {
      base.Fix(places);
      _Height = _Height.Fix(places);
    }

    #endregion

    #region Dimensions

    // In mm      
    public double Length {
      // The pitch length is π times the module: module 2 gives about 6.283 mm, and setting a
      // length of 6.283 sets the module back to about 2.
      get => Math.PI * Module;
      set => Module = value / Math.PI;
    }

    public double PitchHeight {
      // Setting either height view writes Height, so the result is still clamped to HeightRange.
      get => Height - Addendum;
      set => Height = value + Addendum;
    }

    public double RootHeight {
      get => Height - WholeDepth;
      set => Height = value + WholeDepth;
    }

    #endregion

    public override Poly GenerateGear(out GearWarnings warnings) {
      return new Poly(GearBase.GenerateRackGear(Module, NumberOfTeeth, PressureAngle, Clearance, FilletRadius, Height, out warnings));
    }

    public static string RackGearValidate(double module, int numberOfTeeth, double pressureAngle, double filletRadius, double clearance, double height) {
      RackGear gear = new RackGear();
      // checkHeight returns an error message when the height is outside the gear's range;
      // otherwise it applies the height and returns null.
      return GearValidate(gear, module, numberOfTeeth, pressureAngle, filletRadius, clearance, checkHeight);
      string checkHeight() {
        if (!gear.HeightRange.Contains(height)) return $"Height value must be {gear.HeightRange.Min} mm or higher";
        gear.Height = height;
        return null;
      }
    }

    public static Folder RackGearToFolder(double module, int numberOfTeeth, double pressureAngle, double filletRadius, double clearance, double height) {
      RackGear gear = new RackGear();
      return GearToFolder(gear, module, numberOfTeeth, pressureAngle, filletRadius, clearance, setHeight);
      void setHeight() {
        gear.Height = height;
      }
    }

    // For debugging
    public override string ToString() {
      return "RackGear";
    }
    
    #region Display

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override string DisplayName => "Rack Gear";
    #endregion
  }
}
