/*
 * Exports an Excel cost sheet, built with EPPlus, for the pattern parts of a Rhino document. Init
 * must run before Write: it resets and assigns the static column indexes and header texts for the
 * chosen info keys. Write then reads that shared state, and so does WritePart for each row. Column
 * 1 always holds the part thumbnail, so data columns start at 2. Rows 1–4 hold document info, row
 * 6 the headers, and row 7 onward one row per requested part, followed by a total row.
 */
using IxdeTo;
using IxdeTo.Exchange;
using IxdeTo.Grade;
using IxdeTo.Parts;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;
using Rhino;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace FenreRio;

public static class XLSTechPackWriter
{
  /// <summary>
  /// Runs once, so the area header keeps the unit system of the document that was active at first
  /// use. A unit name such as mm gives the suffix " (sqmm)".
  /// </summary>
  static XLSTechPackWriter()
  {
    var areaUnit = $" (sq{RhinoDoc.ActiveDoc.GetUnitSystemName(true, false, true, true)})";
    InfoDict.Add(IdKey, I18n.Tr("ID"));
    InfoDict.Add(NameKey, I18n.Tr("PART NAME"));
    InfoDict.Add(AreaKey, I18n.Tr("PART AREA") + areaUnit);
    InfoDict.Add(ProcessingsKey, I18n.Tr("PROCESSINGS"));
    InfoDict.Add(MaterialKey, I18n.Tr("MATERIAL"));
    InfoDict.Add(MatUnitKey, I18n.Tr("MATERIAL UNIT"));
    InfoDict.Add(CostsKey, I18n.Tr("COSTS"));
  }

  /// <summary>
  /// Fills columns in the fixed order of the blocks below, whatever order infoToExport has. For
  /// example, {"cost", "name"} gives name in column 2 and the five cost columns in 3–7. An index of
  /// -1 means the column is not exported.
  /// </summary>
  public static void Init(List<string> infoToExport)
  {
    m_headers.Clear();
    IdColIdx = -1;
    NameColIdx = -1;
    AreaColIdx = -1;
    ProcessingsColIdx = -1;
    MaterialColIdx = -1;
    MatUnitColIdx = -1;
    PartCostColIdx = -1;
    PiecesPerPairColIdx = -1;
    EfficiencyColIdx = -1;
    WasteColIdx = -1;
    CostPerPairColIdx = -1;

    if (infoToExport.Contains(IdKey))
    {
      IdColIdx = m_headers.Count + 2;
      m_headers.Add(InfoDict[IdKey], IdColIdx);
    }

    if (infoToExport.Contains(NameKey))
    {
      NameColIdx = m_headers.Count + 2;
      m_headers.Add(InfoDict[NameKey], NameColIdx);
    }

    if (infoToExport.Contains(AreaKey))
    {
      AreaColIdx = m_headers.Count + 2;
      m_headers.Add(InfoDict[AreaKey], AreaColIdx);
    }

    if (infoToExport.Contains(ProcessingsKey))
    {
      ProcessingsColIdx = m_headers.Count + 2;
      m_headers.Add(InfoDict[ProcessingsKey], ProcessingsColIdx);
    }

    if (infoToExport.Contains(MaterialKey))
    {
      MaterialColIdx = m_headers.Count + 2;
      m_headers.Add(InfoDict[MaterialKey], MaterialColIdx);
    }

    if (infoToExport.Contains(MatUnitKey))
    {
      MatUnitColIdx = m_headers.Count + 2;
      m_headers.Add(InfoDict[MatUnitKey], MatUnitColIdx);
    }

    // One "cost" key expands into five consecutive columns. WritePart relies on all five being set
    // whenever PartCostColIdx is not -1.
    if (infoToExport.Contains(CostsKey))
    {
      PartCostColIdx = m_headers.Count + 2;
      m_headers.Add(I18n.Tr("COST/PIECE"), PartCostColIdx);
      PiecesPerPairColIdx = m_headers.Count + 2;
      m_headers.Add(I18n.Tr("PIECES/PAIR"), PiecesPerPairColIdx);
      EfficiencyColIdx = m_headers.Count + 2;
      m_headers.Add(I18n.Tr("EFFICIENCY"), EfficiencyColIdx);
      WasteColIdx = m_headers.Count + 2;
      m_headers.Add(I18n.Tr("WASTE"), WasteColIdx);
      CostPerPairColIdx = m_headers.Count + 2;
      m_headers.Add(I18n.Tr("COST/PAIR"), CostPerPairColIdx);
    }
  }

  /// <summary>
  /// If the file is locked, only a message is printed and nothing is written. Otherwise
  /// FileMode.Create truncates any existing file.
  /// </summary>
  public static void Write(string filename, RhinoDoc doc, List<string> partsNames)
  {
    if (Utility.IsFileLocked(filename))
    {
      RhinoApp.WriteLine(I18n.Tr("File is locked, probably is open"));
      return;
    }

    var file = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
    var excel = new ExcelPackage(file);
    var techpackWorkSheet = excel.Workbook.Worksheets.Add(I18n.Tr("Costs"));

    var cells = techpackWorkSheet.Cells;

    WriteHeaderInfos(doc, cells);

    // Rows 1–4 are taken by WriteHeaderInfos and row 5 stays blank.
    int headerRowIdx = 6;
    int firstRowIdx = headerRowIdx + 1;

    // write headers
    PartManager manager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
    // m_lastColumnIdx is left at the column of the last header visited. WritePart uses it as the
    // right edge for borders, and the width loop below uses it too.
    foreach (var pair in m_headers)
    {
      int columnIdx = pair.Value;
      if (columnIdx != -1)
      {
        cells[headerRowIdx, columnIdx].Value = pair.Key;
        cells[headerRowIdx, columnIdx].Style.Font.Bold = true;
        m_lastColumnIdx = columnIdx;
      }
    }

    int curRowIdx = firstRowIdx;
    foreach (var partName in partsNames)
    {
      WritePart(manager.Get(partName) as PatternPart, cells, curRowIdx);
      // (120 + 4) × 3/4 gives a row height of 93 points, so the 120-pixel thumbnail fits with a
      // small margin.
      techpackWorkSheet.Row(curRowIdx).Height = (ImageSize + 4) * DotsToHeightPoints;
      ++curRowIdx;
    }

    // The total goes in the row just below the last part. For three parts with cost/pair in column
    // G, G10 gets =SUMIF(G7:G9,">0"), which adds only positive values.
    if (CostPerPairColIdx != -1)
    {
      var totalStr = cells[firstRowIdx, CostPerPairColIdx, curRowIdx - 1, CostPerPairColIdx].Address;
      cells[curRowIdx, CostPerPairColIdx].Formula = "=SUMIF(" + totalStr + ",\">0\")";
    }

    // adjust columns width
    techpackWorkSheet.Column(1).Width = (ImageSize + 12) * DotsToWidthPoints;
    // Column 1 was just set to (120 + 12) × 7/48 = 19.25 character widths so the thumbnail fits.
    // Each data column is auto-fitted to its content.
    for (int i = 2; i <= m_lastColumnIdx; i++)
      techpackWorkSheet.Column(i).AutoFit();

    // The package is saved and disposed before the stream is closed, because this method opened
    // the stream and owns it.
    excel.Save();
    excel.Dispose();
    file.Close();
  }

  /// <summary>
  /// Fills the title in D1 and two info rows, 3 and 4. Labels sit in columns 2, 4 and 6, each with
  /// its value one column to the right. Last ID and model name come from the document's pattern
  /// properties when they exist.
  /// </summary>
  private static void WriteHeaderInfos(RhinoDoc doc, ExcelRange cells)
  {
    string lastId = "";
    string techpackName = "";
    string fileName = doc.Name;
    if (PatternProps.AreContained(doc))
    {
      var props = PatternProps.Read(doc);
      props.TryGetValue("Last ID", out lastId);
      props.TryGetValue("Model Name", out techpackName);
    }

    string sampleSizeName = "";
    if (GradeProcessor.ExistsForDoc(doc))
    {
      var gd = GradeProcessor.FromDoc(doc);
      // The sample size is written only when the grade table is valid; otherwise the cell stays
      // empty.
      if (gd.IsTableValid(false))
      {
        sampleSizeName = gd.Table.SampleSizeName;
      }
    }

    // header
    int headerRowIdx = 1;
    int firstCol = 4;
    cells[headerRowIdx, firstCol].Value = (techpackName + " " + I18n.Tr("Cost Breakdown Sheet"));

    // row with information
    int row0 = headerRowIdx + 2;
    int row1 = headerRowIdx + 3;
    int col0 = 2;
    int col1 = 3;

    cells[row0, col0].Value = I18n.Tr("LastID"); cells[row0, col0].Style.Font.Bold = true;
    cells[row0, col1].Value = lastId;
    cells[row1, col0].Value = I18n.Tr("Shoe Name"); cells[row1, col0].Style.Font.Bold = true;
    cells[row1, col1].Value = techpackName;

    col0 += 2;
    col1 += 2;

    cells[row0, col0].Value = I18n.Tr("Pattern ID"); cells[row0, col0].Style.Font.Bold = true;
    cells[row0, col1].Value = fileName;
    cells[row1, col0].Value = I18n.Tr("StockId"); cells[row1, col0].Style.Font.Bold = true;

    col0 += 2;
    col1 += 2;

    cells[row0, col0].Value = I18n.Tr("Gender"); cells[row0, col0].Style.Font.Bold = true;
    cells[row1, col0].Value = I18n.Tr("Sample Size"); cells[row1, col0].Style.Font.Bold = true;
    cells[row1, col1].Value = sampleSizeName;
  }

  private static void WritePart(PatternPart part, ExcelRange cells, int rowIdx)
  {
    var opt = new PartThumbnailOptions()
    {
      Side = (int)ImageSize,
      Rotation = -1.0,
      Marks = PartThumbnailOptions.Mark.None,
      Monochrome = false,
      DrawProcessings = true,
      BackgroundColor = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor
    };

    var bmp = part.GetThumbnailSmooth(opt);
    // Under Mono (libgdiplus) a new bitmap has a resolution of 0, from which EPPlus cannot size the
    // picture (it loops for ever); it gets the screen's 96 dpi that Windows gives it.
    if (bmp.HorizontalResolution == 0)
      bmp.SetResolution(96, 96);
    // The current drawing count is appended so that parts sharing a name still get distinct
    // picture names.
    var drw = cells.Worksheet.Drawings.AddPicture(part.Name + cells.Worksheet.Drawings.Count, bmp);
    // Offsets are zero-based: row rowIdx-1 and column 0 place the picture in column A of this
    // part's row, 2 pixels in from the corner.
    drw.SetPosition(rowIdx - 1, 2, 0, 2);

    // fill cost table
    if (IdColIdx != -1)
      cells[rowIdx, IdColIdx].Value = "";

    if (NameColIdx != -1)
      cells[rowIdx, NameColIdx].Value = part.Name;

    if (AreaColIdx != -1)
      cells[rowIdx, AreaColIdx].Value = part.Area.ToString("F4");

    if (ProcessingsColIdx != -1)
    {
      // Names are deduplicated through the set and joined with ", ". A part without processings
      // leaves the cell empty.
      var procApplications = part.GetProcApplications(ProcessingSemantic.Processing);
      if (procApplications.Count > 0)
      {
        HashSet<string> procNames = new HashSet<string>();
        foreach (ProcessingApplication app in procApplications)
          procNames.Add(app.Processing.Name);
        string allProcessings = string.Join(", ", procNames);
        cells[rowIdx, ProcessingsColIdx].Value = allProcessings;
      }
    }

    if (MaterialColIdx != -1)
    {
      var material = part.GetMaterial();
      cells[rowIdx, MaterialColIdx].Value = material != null ? material.Name : "";
    }

    if (MatUnitColIdx != -1)
      cells[rowIdx, MatUnitColIdx].Value = "";

    if (PartCostColIdx != -1)
    {
      // Cost per piece starts at 1, so the row formula has a value to compute with.
      cells[rowIdx, PartCostColIdx].Value = 1;

      // Pieces per pair defaults to 2. A failed parse would leave 0, so the value is reset to 2.
      double piecesPerPair = 2;
      if (part.Properties.HasProperty(PatternPart.PerPairPropName) &&
          !double.TryParse(part.Properties[PatternPart.PerPairPropName], out piecesPerPair))
        piecesPerPair = 2;

      cells[rowIdx, PiecesPerPairColIdx].Value = piecesPerPair;
      // The efficiency value is treated as a percentage and scaled to a fraction for the % format;
      // 80 becomes 0.8 and shows as 80.0%.
      cells[rowIdx, EfficiencyColIdx].Value = part.GetMaxEfficiency() * 0.01;
      cells[rowIdx, EfficiencyColIdx].Style.Numberformat.Format = "0.0%";
      cells[rowIdx, WasteColIdx].Value = 0.05;
      cells[rowIdx, WasteColIdx].Style.Numberformat.Format = "0.0%";
      // Cost per pair is cost × pieces ÷ (efficiency − waste). With 1, 2, 0.8 and 0.05 this gives
      // 2 ÷ 0.75 ≈ 2.667.
      string formula = $"=({cells[rowIdx, PartCostColIdx].Address}*{cells[rowIdx, PiecesPerPairColIdx].Address})" +
                       $"/({cells[rowIdx, EfficiencyColIdx].Address}-{cells[rowIdx, WasteColIdx].Address})";
      cells[rowIdx, CostPerPairColIdx].Formula = formula;
      cells[rowIdx, CostPerPairColIdx].Style.Numberformat.Format = "0.000$";
    }

    // Borders and vertical centering span from the picture column to the last header column.
    if (m_lastColumnIdx != -1)
    {
      cells[rowIdx, 1, rowIdx, m_lastColumnIdx].Style.Border.BorderAround(ExcelBorderStyle.Thin);
      cells[rowIdx, 1, rowIdx, m_lastColumnIdx].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
    }
  }

  /// <summary>
  /// Maps each header text to its 1-based column; Init rebuilds it on every call.
  /// </summary>
  static Dictionary<string, int> m_headers = [];
  static int m_lastColumnIdx = -1;

  /// <summary>
  /// Keyed by the export keys below and filled by the static constructor with the translated header
  /// texts.
  /// </summary>
  public static Dictionary<string, string> InfoDict = [];

  /// <summary>
  /// Each index is set by Init; -1 means the column is skipped in every row.
  /// </summary>
  static int IdColIdx = -1;
  static int NameColIdx = -1;
  static int AreaColIdx = -1;
  static int ProcessingsColIdx = -1;
  static int MaterialColIdx = -1;
  static int MatUnitColIdx = -1;
  static int PartCostColIdx = -1;
  static int PiecesPerPairColIdx = -1;
  static int EfficiencyColIdx = -1;
  static int WasteColIdx = -1;
  static int CostPerPairColIdx = -1;

  /// <summary>
  /// These are the key strings callers pass to Init to choose columns.
  /// </summary>
  const string IdKey = "id";
  const string NameKey = "name";
  const string AreaKey = "area";
  const string ProcessingsKey = "processings";
  const string MaterialKey = "material";
  const string MatUnitKey = "material_unit";
  const string CostsKey = "cost";

  /// <summary>
  /// This is the thumbnail side in pixels.
  /// </summary>
  const double ImageSize = 120.0;
  /// <summary>
  /// Pixels to points at 96 dpi: 72/96 = 3/4.
  /// </summary>
  const double DotsToHeightPoints = 3.0 / 4.0;
  /// <summary>
  /// Pixels to Excel column width units: 7/48.
  /// </summary>
  const double DotsToWidthPoints = 7.0 / 48.0;
}
