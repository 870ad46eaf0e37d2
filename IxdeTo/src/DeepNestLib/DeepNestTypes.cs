/*
 * Declares a one-method stringify contract and eight explicitly numbered placement strategies.
 */
namespace DeepNestLib
{
    public interface IStringify
    {
        string stringify();
    }

    public enum PlacementTypeEnum
    {
        Couple = 0,
        PackCouples = 1,
        CustomSheet = 2,
        MinX = 3,
        MinY = 4,
        MaxY = 5,
        MaxX = 6,
        MinBBoxArea = 7
    }
}
