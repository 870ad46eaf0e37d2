using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using IxdeTo.Exchange;

namespace IxdeTo.Parts
{
  public static class MaterialManager
  {
    // Contains the map from guid to material
    private static Dictionary<Guid, Material> m_materials = new Dictionary<Guid, Material>();

    /// <summary>
    /// Gets the global dictionary for materials
    /// </summary>
    public static Dictionary<Guid, Material> Materials
    {
      get
      {
        // The default material is added again on each access, so it stays available even after
        // Clear in ReadFromFile.
        if (!m_materials.ContainsKey(Material.DefaultMaterialId))
        {
          var defaultMaterial = Material.DefaultMaterial;
          m_materials.Add(defaultMaterial.Id, defaultMaterial);
        }

        return m_materials;
      }

      private set { m_materials = value; }
    }

    public static List<Material> GetSortedMaterials()
    {
      List<Material> sortedMaterials = new List<Material>();
      foreach(var m in Materials)
      {
        if(m.Value != null && !string.IsNullOrEmpty(m.Value.Name))
        sortedMaterials.Add(m.Value);
      }

      sortedMaterials.Sort(delegate (Material m1, Material m2)
      {
        return m1.Name.CompareTo(m2.Name);
      });

      return sortedMaterials;
    }

    public static string MaterialsFilePath
    {
      get
      {
        return Path.Combine(Utility.AcquireUserDataFolder(), "materials.json");
      }
    }

    /// <summary>
    /// Gets the default material object
    /// </summary>
    public static Material GetDefaultMaterial()
    {
      return Materials[Material.DefaultMaterialId];
    }

    /// <summary>
    /// Gets the material object corresponding to a specific name
    /// </summary>
    /// <param name="name">Name to search</param>
    /// <param name="addIfNotExisting">Adds the name to the material list if not existing</param>
    public static Material GetMaterialByName(string name, bool addIfNotExisting = false)
    {
      // Empty names map to the default material and are never added to the list.
      if (string.IsNullOrEmpty(name))
      {
        return Material.DefaultMaterial;
      }

      foreach (KeyValuePair<Guid, Material> pair in Materials)
      {
        if (pair.Value.Name == name)
        {
          return pair.Value;
        }
      }

      // Not found
      if (addIfNotExisting)
      {
        var newMaterial = new Material();
        newMaterial.Name = name;
        Materials.Add(newMaterial.Id, newMaterial);
        return newMaterial;
      }

      return null;
    }

    /// <summary>
    /// Imports a material. 
    /// </summary>
    /// <param name="name">Name of the material. If a material with this name is not existing, a new entry will be created</param>
    /// <param name="id">The Guid that should be associated to the material. If a material with this Guid is already in the database, a new one won't be created and the old one won't be modified</param>
    public static Material ImportMaterial(string name, Guid id = new Guid())
    {
      // Questa funzione potrei anche cablarla in un bool, ma non lo faccio perche' potrebbe servire per sapere se il material e' stato creato o meno
      if (id != Guid.Empty && Materials.ContainsKey(id))
      {
        Logger.Error("Trying to add a material with same Guid");
        return Materials[id];
      }

      Material foundMaterial = GetMaterialByName(name);
      Material returnedMaterial = null;

      if (foundMaterial == null)
      {
        // If it still doesn't exist, create a new one
        returnedMaterial = new Material { Name = name };
        // An empty id keeps whatever id the new Material gave itself.
        if (id != Guid.Empty)
        {
          returnedMaterial.Id = id;
        }
        Materials.Add(returnedMaterial.Id, returnedMaterial);
      }
      else
      {
        returnedMaterial = foundMaterial;
      }

      return returnedMaterial;
    }

    /// <summary>
    /// Imports a material using a guid as the property name i.e. if the part has a guid property, it will import the material named accordingly. If not guid, it uses the name.
    /// </summary>
    public static Material ImportMaterialFromPartProps(PatternPart part)
    {
      // part uses MaterialPropName for the export but this value in case is a string that contains the name of the material
      // If the material doesn't exist, it's added to the map
      string materialName = part.Properties[PatternPart.MaterialPropName]; // Exhist for backward compatibilty but it's no where else use now.
      if (string.IsNullOrEmpty(materialName))
      {
        // For some reason we don't have a material
        part.Properties.Set(PatternPart.MaterialGuidPropName, Material.DefaultMaterialId.ToString());
        part.Properties.Set(PatternPart.MaterialPropName, Material.DefaultMaterialName);
        return Material.DefaultMaterial;
      }

      var guidPropString = "";
      if(part.Properties.HasProperty(PatternPart.MaterialGuidPropName))
      {
        guidPropString = part.Properties[PatternPart.MaterialGuidPropName];
      }

      var materialID = Guid.Empty;
      
      if(!string.IsNullOrEmpty(guidPropString)){
        // A malformed guid leaves materialID empty, so the material is then found or created by
        // name alone.
        Guid.TryParse(guidPropString, out materialID);  // if not guid format then will set to empty guid.
      }
      
      // If the material doesn't exist, it's added to the map. But we have state the guid to use. If material doesn't have use, then it will create one.
      var material = ImportMaterial(materialName, materialID);
      // The part's guid property is rewritten to the id actually used, so later imports match by
      // id.
      part.Properties.Set(PatternPart.MaterialGuidPropName, material.Id.ToString());
      return material;
    }

    /// <summary>
    /// Reads the stored materials and puts all of them in the materials property
    /// </summary>
    /// <returns>false on error, true on success</returns>
    public static bool ReadFromFile()
    {
      List<Material> objs = null;

      using (var tr = ZalmedexExchange.Open())
      {
        objs = tr.GetAllObjects<Material>();
      }

      // On a read failure the current list is kept as it is.
      if (objs == null) return false;

      // Clearing first means the stored list fully replaces what was in memory; the default
      // material comes back on the next access.
      Materials.Clear();
      foreach (var m in objs)
      {
        Materials.Add(m.Id, m);
      }

      return true;
    }

    /// <summary>
    /// Stores all the materials except the default one
    /// </summary>
    public static void WriteToFile()
    {
      var listObjs = new List<Material>();

      foreach (KeyValuePair<Guid, Material> pair in Materials)
      {
        if (pair.Key == Material.DefaultMaterialId)
        {
          // Don't write the default material
          continue;
        }

        listObjs.Add(pair.Value);
      }

      using (var tr = ZalmedexExchange.Open())
      {
        tr.WriteMany<Material>(listObjs);
      }
    }
  }
}
