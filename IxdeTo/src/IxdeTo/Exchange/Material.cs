/*
 * Holds a material record (name, category, packed ARGB color, code, supplier and class) that
 * ZalmedexExchange stores under "jev_materials". SetColor and GetColor convert between the stored
 * int and System.Drawing.Color.
 */
using Rhino;
using System;
using System.Xml.Serialization;
using Eto.Forms;
using System.Drawing;
using LiteDB;

namespace IxdeTo.Exchange
{
    public class Material : ZalmedexExchange.Item
    {
        public static readonly string DefaultMaterialNameLegacy = "DFLTMTRL";
        public static readonly Guid DefaultMaterialId = Guid.Empty;
        public static readonly string DefaultMaterialName = JalriMex.LicensingI18n.Tr("Default Material");
        /// <summary>
        /// One mutable static instance shared by every caller, so changing its properties changes
        /// it everywhere.
        /// </summary>
        public static Material DefaultMaterial = new Material() { Id = DefaultMaterialId, Name = DefaultMaterialName };
        public string Name { get; set; }
        public string Category { get; set; } = "";
        public int Color { get; set; } = System.Drawing.Color.Black.ToArgb();
        public string Code { get; set; } = "";
        public string Supplier { get; set; } = "";
        public int Class { get; set; }

        static Material()
        {
            // Runs after the static field initializers, so DefaultMaterial already exists when
            // registration happens.
            ZalmedexExchange.RegisterType<Material>("jev_materials");
        }

        public Material()
        {
            Name = JalriMex.LicensingI18n.Tr("Material");
        }

        public Material(string name) : this(name, "")
        {
        }

        public Material(string name, string category)
        {
            Name = name;
            Category = category;
        }

        /// <summary>
        /// This overload does not chain, so Category keeps its "" default.
        /// </summary>
        public Material(string name, System.Drawing.Color col)
        {
            Name = name;
            Color = col.ToArgb();
        }

        [BsonCtor]
        public Material(string name, string category, int cls, int color, string code,  string supplier) : this(name, category)
        {
            Class = cls;
            Color = color;
            Code = code;
            Supplier = supplier;
        }

        public void SetColor(System.Drawing.Color col)
        {
            Color =  col.ToArgb();
        }

        public System.Drawing.Color GetColor()
        {
            // Alpha is kept, so Color.Black's default of -16777216 comes back as opaque black.
            return System.Drawing.Color.FromArgb(Color);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
