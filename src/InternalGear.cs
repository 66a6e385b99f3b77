using FMCore;
using FMGeometry;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace FMLayer
{
  public class InternalGear : BaseGear
  {
    // Saving values
    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _OuterDiameter = 30;

    protected const double RimMargin = 1.1;

    public override Unit Clone() {
      var clone = new InternalGear() {
        _OuterDiameter = _OuterDiameter
      };
      return CopySettings(clone);
    }

    protected override void OnDimensionChange() {
      if (OuterDiameter < MinOuterDiameter) {
        OuterDiameter = MinOuterDiameter;
      }
    }

    // The rim stays 10% wider than the root circle, e.g. module 1, 20 teeth and clearance .25 need 24.75.
    private double MinOuterDiameter => (Module * (NumberOfTeeth + 2) + 2 * Clearance) * RimMargin;

    // In mm
    [DefaultValue(30.0)]
    public double OuterDiameter {
      get => _OuterDiameter;
      set {
        // A rim too small for the teeth shrinks the module and the clearance alike, so the gear fits the size it is given.
        if (value < MinOuterDiameter) {
          double scale = value / MinOuterDiameter;
          Module *= scale;
          Clearance *= scale;
        }
        SetProperty(ref _OuterDiameter, Math.Max(value, MinOuterDiameter));
      }
    }

    public override void Fix(int places) {
      base.Fix(places);
      _OuterDiameter = _OuterDiameter.Fix(places);
    }

    public override Poly GenerateGear(out GearWarnings warnings) {
      // The toothed hole goes into the poly's sublayer
      return new Poly(GearBase.GenerateInternalGear(Module, NumberOfTeeth, PressureAngle, Clearance, FilletRadius, OuterDiameter, out warnings));
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override string DisplayName => "Internal Gear";
  }
}
