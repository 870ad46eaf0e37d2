/*
 * Declares a JSON round-trip contract and a three-valued processing semantic whose None is zero.
 */
using Rhino.Geometry;
using SimpleJSON;

namespace IxdeTo.Parts
{
    public interface IJSONSerializable
    {
        JSONObject ToJson();
        void FromJson(JSONObject jObj);
    }

    public enum ProcessingSemantic
    {
        None = 0,
        Processing = 1,
        QualityArea = 2
    }
}
