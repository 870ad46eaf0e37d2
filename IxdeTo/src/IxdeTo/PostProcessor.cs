/*
 * Holds a static registry of exporters keyed by their identifiers, built once when the class is
 * first used. It also provides helpers that merge a size-to-parts mapping into unique parts,
 * material ids and categories. Those helpers keep the order of first appearance where they return
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using IxdeTo.Parts;
using IxdeTo.PostProcess;
using IxdeTo.Exchange;

namespace IxdeTo
{
  public static class PostProcessor
  {
    /// <summary>
    /// Keys come from each exporter's own Identifier property, not from the constants below. A
    /// duplicate identifier makes Dictionary.Add throw, which fails the static constructor and
    /// leaves the type unusable.
    /// </summary>
    private static Dictionary<string, IExporter> s_exporters;
    public static Dictionary<string, IExporter> Exporters { get => s_exporters; }

    /// <summary>
    /// Identifiers follow a "NAME.extension" form; these constants are for callers looking up
    /// entries in Exporters.
    /// </summary>
    public const string XGeomExporterId = "XGEOM.xgeom";
    public const string PcutExporterId = "PATTERNCUT.pcut";
    public const string DxfExporterId = "DXF.dxf";
    public const string SatrasummExporterId = "SATRASUMM.plt";
    public const string DieExporterId = "ATOM.die";
    public const string LectraExporterId = "LECTRA.l2n";
    public const string ElitronExporterId = "ELITRON.dxf";
    public const string PdfExporterId = "PDF.pdf";
    public const string HpglExporterId = "HPGL.plt";
    public const string RhinoExporterId = "RHINO.3dm";
    public const string CostingExporterId = "PECUNIA.jcp";
    public const string SvgExporterId = "SVG.svg";
    public const string YamlExporterId = "YAML.yaml";
    public const string CrpExporterId = "CRP.crp";
    public const string AiExporter = "ADOBE.ai";

    static PostProcessor()
    {
      s_exporters = new Dictionary<string, IExporter>();

      IExporter exp = new XGeomExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new PatternCutExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new DxfExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new PltExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new DieExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new LectraExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new PdfExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new HPGLExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new CostingExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new SVGExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new YAMLExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new RhinoExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new ElitronExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new CrpExporter();
      s_exporters.Add(exp.Identifier, exp);

      exp = new AiExporter();
      s_exporters.Add(exp.Identifier, exp);
    }

    /// <summary>
    /// Parts that appear under several sizes are added once, compared with Contains on a list, so
    /// the cost grows quadratically with part count.
    /// </summary>
    internal static List<PatternPart> GetPartsToExport(Dictionary<string, List<PatternPart>> sizePartMapping)
    {
      List<PatternPart> parts = new List<PatternPart>();
      foreach (string size in sizePartMapping.Keys)
      {
        foreach (PatternPart p in sizePartMapping[size])
        {
          if (!parts.Contains(p))
          {
            parts.Add(p);
          }
        }
      }
      return parts;
    }

    /// <summary>
    /// Each part occurrence calls GetMaterial, and the material id is added once, in first-seen
    /// order.
    /// </summary>
    internal static List<Guid> GetMaterialsToExport(Dictionary<string, List<PatternPart>> sizePartMapping)
    {
      List<Guid> materials = new List<Guid>();
      foreach (string size in sizePartMapping.Keys)
      {
        foreach (PatternPart p in sizePartMapping[size])
        {
          Exchange.Material m = p.GetMaterial();
          if (!materials.Contains(m.Id))
          {
            materials.Add(m.Id);
          }
        }
      }
      return materials;
    }

    /// <summary>
    /// The HashSet removes duplicate categories, so its order is not meaningful.
    /// </summary>
    internal static HashSet<string> GetCategoriesToExport(Dictionary<string, List<PatternPart>> sizePartMapping)
    {
      HashSet<string> categories = new HashSet<string>();
      foreach (string size in sizePartMapping.Keys)
      {
        foreach (PatternPart p in sizePartMapping[size])
        {
          string category = p.Category;
          categories.Add(category);
        }
      }
      return categories;
    }
  }

}
