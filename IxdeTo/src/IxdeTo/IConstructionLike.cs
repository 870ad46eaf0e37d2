using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Input.Custom;

using SimpleJSON;
using Rhino.UI;
namespace IxdeTo
{
    /// <summary> Something that creates construction geometry on a target curve. </summary>
    public interface IConstructionLike
    {
        double Length { get; set; }
        double Angle { get; set; }
        double DistanceFromStart { get; set; }
        bool BothSides { get; set; }
        double NormalizedCache { get; set; }
        /// <summary>
        /// An empty size name requests geometry for the current size.
        /// </summary>
        Curve CreateGeometry(Curve target, string targetSize = "");
    }
}
