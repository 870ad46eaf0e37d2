using System;
using System.Collections.Generic;
using IxdeTo.Exchange;

namespace FenreRio
{
    /// <summary>
    /// The materials a layering may assign to parts, in display order. Every preset holds the
    /// default material and the two masks: an external mask paints its area in the background
    /// colour, an internal mask keeps only what lies inside it.
    /// </summary>
    public class LayeringPreset
    {
        public static readonly string InternalMaskName = IxdeTo.I18n.Tr("Internal mask");
        public static readonly string ExternalMaskName = IxdeTo.I18n.Tr("External mask");
        public static readonly string InternalMaskNameLegacy = "INTRNLMSK";
        public static readonly string ExternalMaskNameLegacy = "XTRNLMSK";
        public static readonly Guid InternalMaskId = new Guid("6c0f2a4e-5b1d-4e37-9a8c-0d2f6b91e3a1");
        public static readonly Guid ExternalMaskId = new Guid("a7e4c913-28d6-4f0b-b5e2-93c1f0d47b58");

        public List<Material> Materials { get; } = new List<Material>();

        public LayeringPreset()
        {
            Materials.Add(Material.DefaultMaterial);
            Materials.Add(new Material(InternalMaskName, System.Drawing.Color.White) { Id = InternalMaskId });
            Materials.Add(new Material(ExternalMaskName, System.Drawing.Color.White) { Id = ExternalMaskId });
        }

        public Material GetMaterial(Guid id)
        {
            return Materials.Find(m => m.Id == id);
        }

        public Material GetMaterial(string name)
        {
            return Materials.Find(m => m.Name == name);
        }

        public bool Contains(string name)
        {
            return GetMaterial(name) != null;
        }

        /// <summary>
        /// A material whose id is already in the preset is not added twice.
        /// </summary>
        public void AddMaterial(Material material)
        {
            if (GetMaterial(material.Id) == null)
                Materials.Add(material);
        }

        public void RemoveMaterial(Guid id)
        {
            Materials.RemoveAll(m => m.Id == id);
        }
    }
}
