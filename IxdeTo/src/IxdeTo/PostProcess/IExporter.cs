/*
 * Describes a file exporter with two export calls that each return a success flag. One call takes
 * parts keyed by size string. The other takes a single size's parts with a transform for each part
 * and a sheet size. The exporter also reports its filter, extension, identifier and
 * configurations.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using IxdeTo.Parts;

namespace IxdeTo.PostProcess
{
    /// <summary>
    /// Writes pattern parts to an output file format.
    /// </summary>
    public interface IExporter
    {
        bool Export(string filename, RhinoDoc doc, ExportConfig config, Dictionary<string, List<PatternPart>> sizePartMapping);
        bool ExportNestedParts(string filename, RhinoDoc doc, ExportConfig config, string size, Dictionary<PatternPart, Transform> partsDict, Eto.Drawing.Size sheet);
        string FileFilter { get; }
        string FileExtension { get; }
        string Identifier { get; }
        bool AllowsCustomConfigs { get; }
        List<ExportConfig> GetConfigurations();
        bool SupportsNesting { get; }
    }

    /// <summary>
    /// Internal three-value node classification numbered from zero.
    /// </summary>
    internal enum NodeType
    {
        Base = 0,
        Stab = 1,
        Marker = 2
    }
}
