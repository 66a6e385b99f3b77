using FMGeometry;

namespace FMLayer
{
  public class Gear : BaseGear
  {
    public override Unit Clone() {
      return CopySettings(new Gear());
    }

    // In mm
    public double TipDiameter {
      // Tips are one module outside the pitch circle, e.g. module 2 and 20 teeth give 44; setting it changes the module.
      get => Module * (NumberOfTeeth + 2);
      set => Module = value / (NumberOfTeeth + 2);
    }

    public override Poly GenerateGear(out GearWarnings warnings) {
      return new Poly(GearBase.GenerateSpurGear(Module, NumberOfTeeth, PressureAngle, Clearance, FilletRadius, out warnings));
    }
  }
}
