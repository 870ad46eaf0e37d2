// Replacement of the netDxf library: the drawing units (netDxf.Units.DrawingUnits).
namespace netDxf.Units
{
    /// <summary>
    /// The $INSUNITS values; each value is its DXF code.
    /// </summary>
    public enum DrawingUnits
    {
        Unitless = 0,
        Inches = 1,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6
    }
}
