using System.Collections.Generic;

using DeepNestLib;
using SimpleJSON;

namespace WelroNor;

/// <summary>
/// Simple class to keep track of two extra shapes in the sheet that allow variation.
/// </summary>
public class LeatherContext
{
    /// <summary>
    /// Scale factor for leather area estimations.
    /// </summary>
    public double ScaleArea { get; set; }
    /// <summary>
    /// Shapes bounding leathers.
    /// </summary>
    public List<NFP> Polygons = new List<NFP>();
    /// <summary>
    /// Leather resolution.
    /// </summary>
    public NFP Parallelogram;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="scaleArea"></param>
    /// <param name="polygons"></param>
    /// <param name="parallelogram"></param>
    public LeatherContext(double scaleArea = 0, List<NFP> polygons = null, NFP parallelogram = null)
    {
        // Null arguments become empty lists or shapes, so Polygons and Parallelogram are non-null
        // after construction.
        Polygons     = polygons ?? new();
        Parallelogram = parallelogram ?? new();
        ScaleArea   = scaleArea;
    }

    /// <summary>
    /// Reads JSON Node into this object.
    /// </summary>
    /// <param name="node"></param>
    public void Read(JSONNode node)
    {
        if (node.HasKey("scaleArea"))
        {
            ScaleArea = (double)node["scaleArea"];
        }

        if (node.HasKey("leatherPolys"))
        {
            // Polygons are appended, not replaced, so reading twice into the same object
            // duplicates them.
            foreach (KeyValuePair<string, JSONNode> item in node["leatherPolys"].AsArray)
            {
                var nfp = new NFP();
                nfp.ReadFromJSON(item.Value);
                Polygons.Add(nfp);
            }
            // The parallelogram is read only when "leatherPolys" is present, matching Write, which
            // emits both keys together.
            var parallelagram = node["leatherParall"];
            Parallelogram = new NFP();
            Parallelogram.ReadFromJSON(parallelagram);
        }
    }
    
    /// <summary>
    /// Dumps this object into a JSONNode.
    /// </summary>
    /// <param name="node"></param>
    public void Write(JSONNode node)
    {
        node["scaleArea"] = new JSONNumber(ScaleArea);
        var arr = new JSONArray();
        foreach (var nfp in Polygons)
        {
            var nfpJson = nfp.ToJSON();
            arr.Add(nfpJson);
        }

        // With no parallelogram only "scaleArea" is written; the polygon array built above is
        // dropped.
        if (Parallelogram == null)
        {
            return ;
        }

        node["leatherPolys"]       = arr;
        node["leatherParall"] = Parallelogram.ToJSON();
    }
}
