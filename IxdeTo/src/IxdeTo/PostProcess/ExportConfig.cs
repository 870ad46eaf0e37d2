using IxdeTo.Parts;
using Rhino.Geometry;
using System.Collections.Generic;

namespace IxdeTo.PostProcess
{
    /// <summary>
    /// Base class that represents togglable options that apply to an export filter.
    /// </summary>
    public abstract class ExportConfig
    {
        /// <summary>
        /// Marks whether a configuration is predefined by the application or made by the user.
        /// Configurations default to User.
        /// </summary>
        public enum DefinitionType
        {
            Application,
            User
        }

        internal const string AuthorKey = "author";

        public static string DefaultNewName { get { return "Default"; } }

        public bool LayoutParts { get; set; }
        public bool LayoutSizes { get; set; }

        /// <summary>
        /// Configuration name.
        /// </summary>
        public string Name { get; set; }
        public DefinitionType DefinedBy = DefinitionType.User;

        public bool ExportSizeCode { get; set; } = true;
        public bool ExportPrintBox { get; set; } = true;
        public bool ExportDegenerate { get; set; } = true;


        public abstract string GetConfigType();

        protected ExportConfig()
        { }

        public virtual ExportConfig Clone()
        {
            // This is a shallow copy, so reference-type fields stay shared. The clone's name gets
            // a translated "copy" suffix.
            ExportConfig newConfig = (ExportConfig)MemberwiseClone();
            newConfig.Name = newConfig.Name + " " + I18n.Tr("copy"); // translator: this is a suffix to indicate a copy
            return newConfig;
        }

        /// <summary>
        /// Compute the bounding box containing all the parts of the document in a given set of sizes.
        /// </summary>
        public BoundingBox GetAllPartsBoundingBox(Dictionary<string, List<PatternPart>> partsPerSize)
        {
            BoundingBox bbox = BoundingBox.Empty;
            foreach (KeyValuePair<string, List<PatternPart>> pair in partsPerSize)
            {
                foreach (PatternPart part in pair.Value)
                {
                    bbox.Union(part.GetBoundingBox(pair.Key, !ExportPrintBox));
                }
            }
            return bbox;
        }

        /// <summary>
        /// Compute the bounding box of one part across multiple sizes.
        /// </summary>
        public BoundingBox GetAllSizesPartBoundingBox(PatternPart part, IEnumerable<string> sizes)
        {
            BoundingBox bbox = BoundingBox.Empty;
            foreach (string size in sizes)
            {
                bbox.Union(part.GetBoundingBox(size, !ExportPrintBox));
            }
            return bbox;
        }
    }
}
