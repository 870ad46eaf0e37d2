/*
 * Base for shapes to nest: a name, an id, width and height held in millimeters next to the unit
 * each was given in, and an outline as an NFPBase. WriteToJSON and ReadFromJSON use the same keys,
 * and reading also accepts older entries that store width and height in their own units.
 */
using System;

using DeepNestLib;

using SimpleJSON;

using Rhino.Geometry;

namespace WelroNor;

public class NestingShape
{
    public string      Name   { get; set; }
    /// <summary>
    /// Each instance starts with a new id, and ReadFromJSON replaces it with the stored one.
    /// </summary>
    public Guid        Id     { get; protected set; } = Guid.NewGuid();
    public virtual double        Height { get; set; }
    public virtual double        Width  { get; set; }
    public Units.System HeightUnit { get; set; } = Units.System.Millimeters;
    public Units.System WidthUnit  { get; set; } = Units.System.Millimeters;
    public virtual NFPBase ShapePath {
        get => m_shapePath;
        set => m_shapePath = value;
    }

    protected NFPBase m_shapePath;

    /// <summary>
    /// ShapePath.ToJSON gets no shared list, so the outline is always written with its points.
    /// </summary>
    internal virtual JSONNode WriteToJSON()
    {
        return new JSONObject
        {
            ["name"]                 = Name,
            ["shapeId"]              = Id.ToString(),
            ["customPath"]           = ShapePath.ToJSON(),
            ["widthInMillimeters"]   = Width,
            ["widthUnit"]            = WidthUnit.ToString(),
            ["heightInMillimeters"]  = Height,
            ["heightUnit"]           = HeightUnit.ToString()
        };
    }

    internal virtual void ReadFromJSON(JSONNode node)
    {
        if (node.IsObject)
        {
            Name = node["name"];
            // The read value is null if "name" is absent.
            Name = Name?.Trim();
            // An absent or malformed shapeId gives a new id.
            if (Guid.TryParse(node["shapeId"], out Guid guid))
            {
                Id = guid;
            }
            else
            {
                Id = Guid.NewGuid();
            }

            var pathNode = node["customPath"];
            // Without an object under customPath, the current path is kept.
            if (!pathNode.IsNull && pathNode.IsObject)
            {
                m_shapePath = new ();
                m_shapePath.ReadFromJSON(pathNode);
            }
            // A missing or unknown unit name gives Millimeters, the unit a new shape has.
            if (!Enum.TryParse(node["widthUnit"], out Units.System widthUnit))
                widthUnit = Units.System.Millimeters;
            if (!Enum.TryParse(node["heightUnit"], out Units.System heightUnit))
                heightUnit = Units.System.Millimeters;
            HeightUnit = heightUnit;
            WidthUnit  = widthUnit;
            // Only the width key decides the format. Older entries are multiplied by the unit
            // scale, so width 10 in Centimeters becomes 100.
            if (node.HasKey("widthInMillimeters"))
            {
                Width  = node["widthInMillimeters"];
                Height = node["heightInMillimeters"];
            }
            else
            {
                // legacy leather compatibility
                var widthNode = node["width"];
                Width = widthNode * Units.GetUnitScale(WidthUnit);
                var heightNode = node["height"];
                Height = heightNode * Units.GetUnitScale(HeightUnit);
            }
        }
    }
}
