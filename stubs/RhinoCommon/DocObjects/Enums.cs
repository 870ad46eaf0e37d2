// Stand-in of the CAD host's library (RhinoCommon): enums of Rhino.DocObjects.
using System;

namespace Rhino.DocObjects
{
  [Flags]
  public enum ObjectType : uint
  {
    None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100,
    Annotation = 0x200, InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Grip = 0x4000,
    Detail = 0x8000, Hatch = 0x10000, MorphControl = 0x20000, SubD = 0x40000, BrepLoop = 0x80000,
    PolysrfFilter = 0x200000, EdgeFilter = 0x400000, PolyedgeFilter = 0x800000, MeshVertex = 0x01000000,
    MeshEdge = 0x02000000, MeshFace = 0x04000000, Cage = 0x08000000, Phantom = 0x10000000, ClipPlane = 0x20000000,
    Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF
  }

  public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
  public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3, FromObject = LinetypeFromObject }
  public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
  public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }
  public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }

  [Flags]
  public enum ObjectDecoration { None = 0, StartArrowhead = 8, EndArrowhead = 16, BothArrowhead = 24 }

  public enum SelectionMethod { MousePick = 1, WindowBox = 2, CrossingBox = 3, Other = 4 }
  public enum CoordinateSystem { World = 0, Camera = 1, Clip = 2, Screen = 3 }

  public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Auto = 3 }
  public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }
}
