using FMGeometry;
using System;

namespace FMLayer
{
  public class InternalGear : BaseGear
  {
    public double OuterDiameter { get => throw new NotImplementedException("missing.md §H"); set => throw new NotImplementedException("missing.md §H"); }

    public override Unit Clone() => throw new NotImplementedException("missing.md §H");

    public override Poly GenerateGear(out GearWarnings warnings) => throw new NotImplementedException("missing.md §H");
  }
}
