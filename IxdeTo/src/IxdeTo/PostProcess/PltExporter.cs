using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using IxdeTo.Parts;

namespace IxdeTo.PostProcess;

/// <summary>
/// Writes a plain-text plotter file: document name, item count, one header per part with a usable
/// boundary in every size, then one outline block for each header.
/// </summary>
class PltExporter : IExporter
{
    private const string ThirteenSpaces = "             ";

    public bool AllowsCustomConfigs => false;

    public string FileExtension => ".plt";

    public string FileFilter => "SatraSumm PLT (*.plt)|*.plt";

    public string Identifier => "SATRASUMM.plt";

    public bool SupportsNesting => false;

    public bool Export(string filename, RhinoDoc doc, ExportConfig config,
        Dictionary<string, List<PatternPart>> sizePartMapping)
    {
        if (Utility.IsFileLocked(filename))
        {
            RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
            return false;
        }
        
        // The result is not used below; the file is built straight from sizePartMapping.
        var patternParts = PostProcessor.GetPartsToExport(sizePartMapping);
        
        // NOTE: When making changes to the plt file format,
        // it might be useful to compare new and old .plt-files.
        // Comparison programs for binary files should work.

        // first line should be a name 
        var builder = new StringBuilder(doc.Name + "\n");
        
        // this should write the number of items in file correctly.
        var countIndex = builder.Length;

        var polylines = new List<PolylineCurve>();
        var progress = new RhinoCustomProgressReporter(0, sizePartMapping.Count, "SatraSumm progress..");
        // All headers are written before any outline, so headers and outlines are matched only by
        // order; a skipped part writes neither.
        foreach (var size in sizePartMapping.Keys)
        {
            foreach (var part in sizePartMapping[size])
            {
                if (part is not PatternPart p)
                    continue;
                
                var boundary = p.GetExternalBoundary();
                if (boundary == null)
                    continue;
                
                Curve boundaryCurve;
                // With size codes on, the cached curve for the size is used; otherwise the
                // geometry is rebuilt with a null argument.
                if (config.ExportSizeCode)
                    boundaryCurve = boundary.GetCachedCurve(size);
                else
                    boundaryCurve = boundary.CreateGeometry(null, size);
                
                // Curves shorter than 0.01 document units are dropped unless the config asks for
                // degenerate parts.
                if (boundaryCurve.IsShort(0.01) && !config.ExportDegenerate)
                    continue;
                
                var polyline = GeometryUtility.CurveToPolyline(boundaryCurve);
                _ = polyline.GetBoundingBox(true);
                WritePartHeader(ref builder, part, size);
                polylines.Add(polyline);
            }

            // Progress advances once per size, matching the total passed to the reporter.
            progress.ReportProgress(1);
        }

        builder.Insert(countIndex, ThirteenSpaces + polylines.Count + "\n");

        foreach (var polyline in polylines)
        {
            WritePartDescription(ref builder, polyline, doc.ModelUnitSystem);
        }

        progress.HideReportProgress();

        try
        {
            // Any write failure is logged and reported as false; the progress bar is already
            // hidden at this point.
            File.WriteAllText(filename, builder.ToString());
        }
        catch (Exception)
        {
            Logger.Error("Couldn't write .plt file");
            return false;
        }

        return true;
    }

    private void WritePartHeader(ref StringBuilder builder, PartLike part, string size)
    {
        builder.Append(" " + part.Name + "\n");
        builder.Append(FormatSizeName(size));
        builder.Append("\n");
        builder.Append("             0\n" // operation number (applies to a type of PP system)
                    + " 0.000000\n"
                    + " 0.000000\n"
                    + " 0.000000\n"
                    + " 0.000000\n"
                    + " 0.000000\n");
    }
    
    private void WritePartDescription(ref StringBuilder builder, PolylineCurve polyline, UnitSystem modelSystem)
    {
        // Document units are converted to inches, then multiplied by 10. For a 200 mm part, 200 mm
        // is about 7.874 in, so the written value is ceil(78.74) = 79.
        var scale = RhinoMath.UnitScale(modelSystem, UnitSystem.Inches);
        var boundingBox = polyline.GetBoundingBox(false);
        
        // Only the larger of the width and height is written, so the box is treated as square.
        var sizeX = Math.Max( boundingBox.Diagonal.X, boundingBox.Diagonal.Y ) * scale;
        sizeX *= 10; // without this things get scaled too small by a factor of 10
        
        builder.Append((int) Math.Ceiling(sizeX));
        builder.Append("\n");

        // these are said to be size of a bounding box around part, doesn't appear relevant
        builder.Append("10000\n");
        builder.Append("10000\n");

        // number of points
        // the assumption is that the first point and the last is the same - so we don't write the last item
        var numOfPoints = polyline.PointCount - 1;
        builder.Append(numOfPoints + "\n");

        // shift the points by 10 units
        const double shiftInInches = 10;
        
        // The origin is the lower corner of the box minus 10. The 10 is in inches after scaling,
        // not millimetres.
        var lowestX = boundingBox.Min.X * scale - shiftInInches;
        var lowestY = boundingBox.Min.Y * scale - shiftInInches;
        
        for (var i = 0; i < numOfPoints; i++)
        {
            var point = polyline.Point(i);
            // Offsets are scaled by 1000 and written with no decimals. A point 0.5 in from the
            // origin is written as 500.
            var pointX = (point.X * scale - lowestX) * 1000;
            var pointY = (point.Y * scale - lowestY) * 1000;

            // "F0" here uses the current culture, unlike the size code, which uses the invariant
            // culture.
            var convertedX = pointX.ToString("F0");
            var convertedY = pointY.ToString("F0");

            builder.Append(convertedX + " " + convertedY + "\n");
        }
    }

    /// <summary>
    /// Builds the size line from the digits, commas and dots in the size name; underscores count as
    /// commas. Size "4_5" becomes 4,5; if that parses to 4.5, the line is " 045 00".
    /// </summary>
    private string FormatSizeName(string size)
    {
        size = size.Replace('_', ',');
        var referenceNumber = "";
        foreach (var t in size)
        {
            if (char.IsDigit(t) || t == ',' || t == '.')
                referenceNumber += t;
        }

        var returnString = new StringBuilder();
        var number = referenceNumber.ToDouble(double.NaN);
        // A name with no parseable number falls back to the fixed code " 085 00".
        if (Double.IsNaN(number))
        {
            returnString.Append(" 085 00");
        }
        else
        {
            // A leading 0 pads values below 10 to three digits. Size 38 gives " 380 00".
            returnString.Append( number < 10 ? " 0" : " " );
            returnString.Append((number * 10).ToInvariantString("F0"));
            returnString.Append(" 00");
        }

        return returnString.ToString();
    }

    public List<ExportConfig> GetConfigurations()
    {
        return new List<ExportConfig>();
    }

    public bool ExportNestedParts(string filename, RhinoDoc doc, ExportConfig config, string size, 
        Dictionary<PatternPart, Transform> partsDict, Eto.Drawing.Size sheet)
    {
        return false;
    }
}
