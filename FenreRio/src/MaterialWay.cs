using System;
using System.Collections.Generic;
using IxdeTo.Exchange;
using IxdeTo.Parts;

namespace FenreRio
{
    /// <summary>
    /// One assignment of materials and visibility to the layerable parts. The layer order of the
    /// parts is static and shared by all ways: index 0 is the topmost layer.
    /// </summary>
    public class MaterialWay
    {
        public static readonly string DefaultMaterialWayName = IxdeTo.I18n.Tr("Default");
        public static SortedList<int, string> OrderedPartList { get; } = new SortedList<int, string>();

        readonly Dictionary<string, bool> m_partVisibility = new Dictionary<string, bool>();
        readonly Dictionary<string, Material> m_partMaterials = new Dictionary<string, Material>();

        public string Name { get; private set; }
        public LayeringPreset CurrentPreset { get; set; }

        /// <summary>
        /// The way starts with every layerable part of the manager, visible, with the part's own
        /// material. Without a preset a new one with the default material and masks is used.
        /// </summary>
        public MaterialWay(PartManager manager, string name, LayeringPreset preset)
        {
            Name = name;
            CurrentPreset = preset ?? new LayeringPreset();
            if (manager == null)
                return;
            foreach (var part in manager.GetPatternParts(PartManager.VisibleState.Visible))
                AddPartAndMaterial(part.Name, true, part.GetMaterial(), -1, true);
        }

        public bool? GetPartVisibility(string partName)
        {
            if (m_partVisibility.TryGetValue(partName, out bool visible))
                return visible;
            return null;
        }

        public Material GetPartMaterial(string partName)
        {
            return m_partMaterials.TryGetValue(partName, out Material mat) ? mat : null;
        }

        /// <summary>
        /// The material is looked up by name in the current preset; an unknown name leaves the part
        /// unchanged.
        /// </summary>
        public void SetPartMaterial(string partName, string materialName)
        {
            var mat = CurrentPreset.GetMaterial(materialName);
            if (mat != null && m_partMaterials.ContainsKey(partName))
                m_partMaterials[partName] = mat;
        }

        /// <summary>
        /// With addToOrder the part is put in the shared layer order when it is not there yet: at
        /// the given index if free, otherwise after the last one.
        /// </summary>
        public void AddPartAndMaterial(string partName, bool isVisible, Material material, int index, bool addToOrder)
        {
            m_partVisibility[partName] = isVisible;
            m_partMaterials[partName] = material ?? Material.DefaultMaterial;
            if (!addToOrder || OrderedPartList.ContainsValue(partName))
                return;
            if (index < 0 || OrderedPartList.ContainsKey(index))
                index = OrderedPartList.Count == 0 ? 0 : OrderedPartList.Keys[OrderedPartList.Count - 1] + 1;
            OrderedPartList.Add(index, partName);
        }

        public List<string> GetPartsHavingMaterial(string materialName)
        {
            var parts = new List<string>();
            foreach (var pair in m_partMaterials)
                if (pair.Value.Name == materialName)
                    parts.Add(pair.Key);
            return parts;
        }

        /// <summary>
        /// Name, visibility and material of each part, in layer order first, then the parts that are
        /// not in the order.
        /// </summary>
        public List<Tuple<string, bool, Material>> GetPartsMaterials()
        {
            var result = new List<Tuple<string, bool, Material>>();
            foreach (var name in OrderedPartList.Values)
                if (m_partMaterials.ContainsKey(name))
                    result.Add(Tuple.Create(name, m_partVisibility[name], m_partMaterials[name]));
            foreach (var pair in m_partMaterials)
                if (!OrderedPartList.ContainsValue(pair.Key))
                    result.Add(Tuple.Create(pair.Key, m_partVisibility[pair.Key], pair.Value));
            return result;
        }

        /// <summary>
        /// The layering material of a part is the id stored under the layering material property.
        /// </summary>
        public bool GetLayeringMaterialForPart(PatternPart part, out Guid materialId)
        {
            materialId = Guid.Empty;
            var value = part.Properties.GetValue(LayeringManager.MaterialPropertyName);
            return !string.IsNullOrEmpty(value) && Guid.TryParse(value, out materialId);
        }

        /// <summary>
        /// Clears this way and the shared layer order, so the parts can be added again in a new
        /// order.
        /// </summary>
        public void ClearPartsAndMaterials()
        {
            m_partVisibility.Clear();
            m_partMaterials.Clear();
            OrderedPartList.Clear();
        }

        public MaterialWay CloneWithName(string name)
        {
            var clone = new MaterialWay(null, name, CurrentPreset);
            foreach (var pair in m_partMaterials)
                clone.AddPartAndMaterial(pair.Key, m_partVisibility[pair.Key], pair.Value, -1, false);
            return clone;
        }
    }
}
