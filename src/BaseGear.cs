using FMCore;
using FMGeometry;
using System;

namespace FMLayer
{
  public abstract class BaseGear : ProxyUnit
  {
    public double Module { get => throw new NotImplementedException("missing.md §H"); set => throw new NotImplementedException("missing.md §H"); }
    public int NumberOfTeeth { get => throw new NotImplementedException("missing.md §H"); set => throw new NotImplementedException("missing.md §H"); }
    public double PressureAngle { get => throw new NotImplementedException("missing.md §H"); set => throw new NotImplementedException("missing.md §H"); }
    public double Clearance { get => throw new NotImplementedException("missing.md §H"); set => throw new NotImplementedException("missing.md §H"); }
    public double FilletRadius { get => throw new NotImplementedException("missing.md §H"); set => throw new NotImplementedException("missing.md §H"); }
    public double Addendum => throw new NotImplementedException("missing.md §H");
    public double WholeDepth => throw new NotImplementedException("missing.md §H");
    public virtual DRange ClearanceRange => throw new NotImplementedException("missing.md §H");

    protected virtual void OnDimensionChange() => throw new NotImplementedException("missing.md §H");

    public abstract Poly GenerateGear(out GearWarnings warnings);

    public override Unit GetBackingUnit() => throw new NotImplementedException("missing.md §H");

    public override void Fix(int places) => throw new NotImplementedException("missing.md §H");

    public override Unit CopySettings(Unit unit) => throw new NotImplementedException("missing.md §H");

    public static string GearValidate(BaseGear gear, double module, int numberOfTeeth, double pressureAngle, double filletRadius, double clearance, Func<string> unique) => throw new NotImplementedException("missing.md §H");

    public static Folder GearToFolder(BaseGear gear, double module, int numberOfTeeth, double pressureAngle, double filletRadius, double clearance, Action unique) => throw new NotImplementedException("missing.md §H");
  }
}
