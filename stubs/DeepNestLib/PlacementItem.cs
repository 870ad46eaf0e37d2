// Stand-in of DeepNestLib's PlacementItem (the DeepNest port's type, missing from the project): where one part goes on a sheet.
namespace DeepNestLib
{
    /// <summary>
    /// The part with Id <see cref="id"/> is turned by <see cref="rotation"/> degrees about the
    /// origin and then moved by (<see cref="X"/>, <see cref="Y"/>).
    /// </summary>
    public class PlacementItem
    {
        public int id;
        public double X;
        public double Y;
        public float rotation;

        public PlacementItem()
        {
        }
    }
}
