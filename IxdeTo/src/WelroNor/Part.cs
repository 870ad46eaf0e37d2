/*
 * Describes one part to nest, adding to the base shape a material, allowance, rotation settings,
 * quantity per pair, size, waste percentage, leather data, a prime flag, an optional second-cut
 * outline and custom fields. Setters clamp values into range, and the constructors and the JSON
 * reader go through them. Built from JSON, a part takes the first listed material that is empty or
 * loaded, and reports through missingMaterial the last unloaded name it passed. WriteToJSON writes
 * back the keys ReadFromJSON reads.
 */
using System;
using System.Collections.Generic;
using DeepNestLib;

using SimpleJSON;

using Rhino;

namespace WelroNor;

public class Part: NestingShape, IEquatable<Part>
{
    #region Constants
    const int k_defaultInitRotation = 0;
    const int k_defaultQuantityPerPair = 2;
    const int k_defaultAllowance = 0;
    #endregion

    #region Default Parameters Getters/Setters

    /// <summary>
    /// Starts at 0 until set. The field below copies it when a part is created, without the clamp
    /// that Rotations applies.
    /// </summary>
    internal static int DefaultRotations
    {
        get;
        set;
    }

    #endregion
    
    #region Parameters Getters/Setters

    private int m_rotations = DefaultRotations;
    public double Allowance
    {
        get => m_allowance;
        set => m_allowance = Math.Max(value, 0);
    }

    public int Rotations
    {
        get => m_rotations;
        // Clamped to 1..720, so 0 becomes 1 and 1000 becomes 720.
        set => m_rotations = Math.Min(720, Math.Max(value, 1));
    }

    public float InitialRotation
    {
        get => m_initRotation;
        // The C# remainder keeps the sign, so 370 gives 10 but -30 stays -30.
        set => m_initRotation = value % 360f;
    }

    public bool UseIdealNest { get; set; }

    public string AllowedMaterial => m_material;

    public double QuantityPerPair
    {
        get => m_quantity;
        // Never below 0.1, so 0 becomes 0.1.
        set => m_quantity = Math.Max(0.1, value);
    }

    public string Size { get; set; }

    public double WastePercentage { get; set; }
    public LeatherContext LeatherContext { get; set; } = new LeatherContext(0, null, null);
    public bool IsPrime { get; set; }
    public NFPBase SecondCut { get; set; }
    
    #endregion

    #region Private variables

    private double m_allowance;
    private float m_initRotation;
    private double m_quantity;
    private string m_material = ""; 

    #endregion
    
    public Dictionary<string, string> CustomFields { get; } = new Dictionary<string, string>();

    public Part(JSONNode node, List<string> loadedMaterials, out string missingMaterial)
    {
        missingMaterial = ReadFromJSON(node, loadedMaterials);
    }

    /// <summary>
    /// int.MinValue means DefaultRotations is used. The shape is kept, not copied, and its Mirrored
    /// flag is set here, so the caller's object changes.
    /// </summary>
    public Part(string name, string size, NFPBase shape, string material, double allowance = k_defaultAllowance, int rotations = int.MinValue, bool mirror = false)
    {
        Name = name;
        Size = size;
        shape.Mirrored = mirror;
        m_shapePath = shape;
        m_material = material;
        Allowance = allowance;
        Rotations = rotations == int.MinValue ? DefaultRotations : rotations;
        InitialRotation = k_defaultInitRotation;
        QuantityPerPair = k_defaultQuantityPerPair;
    }

    /// <summary>
    /// The copy gets the path points, the mirror flag, the numeric settings and the second cut, but
    /// not leather data, the prime flag, custom fields or the path's placement. The name is empty
    /// unless one is given.
    /// </summary>
    public Part Duplicate(string newName = "")
    {
        NFPBase newPathDup = m_shapePath.Duplicate();
        var newShape = new Part(newName, Size, newPathDup, AllowedMaterial, m_allowance, Rotations, m_shapePath.Mirrored)
        {
            InitialRotation = InitialRotation,
            QuantityPerPair = QuantityPerPair,
            WastePercentage = WastePercentage,
        };
        newShape.SecondCut = SecondCut != null ? SecondCut.Duplicate() : null;
        return newShape;
    }

    /// <summary>
    /// Copies settings but not the name, size, shape points, leather data or second cut; only the
    /// mirror flag of this part's path changes.
    /// </summary>
    public void CopyParametersFrom(Part part)
    {
        InitialRotation    = part.InitialRotation;
        m_material         = part.AllowedMaterial;
        m_allowance        = part.m_allowance;
        Rotations          = part.Rotations;
        QuantityPerPair    = part.QuantityPerPair;
        WastePercentage    = part.WastePercentage;
        m_shapePath.Mirrored = part.ShapePath.Mirrored;
    }
    
    public void SetMaterial(string material)
    {
        m_material = material;
    }

    string ReadFromJSON(JSONNode node, List<string> loadedMaterials)
    {
        base.ReadFromJSON(node);
        m_material = "";
        string missingMat = "";
        // The first entry that is empty or a loaded material wins. With only B loaded, [A, B]
        // gives material B and reports A. With no match the material stays empty.
        foreach (KeyValuePair<string, JSONNode> material in node["allowedCategories"].AsArray)
        {
            if (material.Value.IsString)
            {
                // Check if null or empty.
                // If is null or empty then has no material selected.
                if (string.IsNullOrEmpty(material.Value) || loadedMaterials.Contains(material.Value))
                {
                    m_material = material.Value;
                    break;
                }

                missingMat = material.Value;
            }
        }

        // Falls back to the quantity key when allowance is not a number.
        Allowance = node["allowance"].IsNumber ? node["allowance"] : node["quantity"];
        Rotations = node["rotations"];
        InitialRotation = node["initRotation"];
        // As legacy files read the percentage plainly.
        WastePercentage = node["matwaste"];
        // A missing key gives the default of 2.
        QuantityPerPair = node["quantityPerPair"] == null ? k_defaultQuantityPerPair : node["quantityPerPair"].AsDouble;
        Size = node["size"]?.Value ?? "";
        // Reset first, so Read fills a fresh context instead of appending polygons to the old
        // list.
        LeatherContext = new LeatherContext(0,null, null);
        LeatherContext.Read(node);
        if (node.HasKey("isPrime"))
        {
            IsPrime         = node["isPrime"];
        }

        if (node.HasKey("nfpSecondCut"))
        {
            SecondCut = new NFPBase();
            SecondCut.ReadFromJSON(node["nfpSecondCut"]);
        }

        CustomFields.Clear();
        // Custom fields.
        JSONNode custom = node["customFields"];
        if (!custom.IsObject)
        {
            return missingMat;
        }

        foreach (string key in custom.Keys)
        {
            CustomFields.Add(key, custom[key]!);
        }

        return missingMat;
    }
    
    internal override JSONNode WriteToJSON()
    {
        JSONNode partJson = base.WriteToJSON();

        var allowedCategories = new JSONArray();
        // Only the chosen material is written, as a one-element array.
        allowedCategories.Add(AllowedMaterial);
        partJson["allowedCategories"] = allowedCategories;
        partJson["allowance"]         = new JSONNumber(Allowance);
        partJson["rotations"]         = new JSONNumber(Rotations);
        partJson["initRotation"]      = new JSONNumber(InitialRotation);
        partJson["quantityPerPair"]   = new JSONNumber(QuantityPerPair);
        partJson["matwaste"]          = new JSONNumber(WastePercentage);
        partJson["size"]              = new JSONString(Size);
        LeatherContext.Write(partJson);
        partJson["isPrime"] = new JSONBool(IsPrime);

        if (SecondCut != null)
        {
            partJson["nfpSecondCut"] = SecondCut.ToJSON();
        }

        // customFields is written only when there are any; the reader treats a missing object as
        // empty.
        if (CustomFields.Count == 0)
        {
            return partJson;
        }

        var custom = new JSONObject();
        foreach (KeyValuePair<string, string> customField in CustomFields)
        {
            custom.Add(customField.Key, customField.Value);
        }

        partJson["customFields"] = custom;
        return partJson;
    }

    #region IEquatable<Part> Members

    /// <summary>
    /// Equality uses name and size only; shape, material and settings are ignored.
    /// </summary>
    public bool Equals(Part other)
    {
        return Name == other.Name && Size == other.Size;
    }

    #endregion

    public bool HasSecondCut()
    {
        return SecondCut != null;
    }
}
