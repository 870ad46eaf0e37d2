/*
 * Writes a materials visibility report as an RTF file. For each material way in the dictionary it
 * adds a heading, the way's image embedded as hex-encoded PNG, and one coloured line per material
 * with its share and the matching visible area. The static ExportPortrait and OneWayPerPage flags
 * must be set before Write, which reads them for the A4 page setup and for page breaks between
 * ways.
 */
using IxdeTo;
using IxdeTo.Exchange;
using RTF;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Color = System.Drawing.Color;

namespace FenreRio
{
    internal static class RTFLayeringReportWriter
    {
        public static bool ExportPortrait;
        public static bool OneWayPerPage;

        internal static void Write(
          Dictionary<string, RTFLayeringReportWriter.ReportUnit> reportDict,
          string filename)
        {
            RTFBuilder rtfBuilder = new RTFBuilder(RTFFont.Arial, 24f);
            // A4 paper in twips (1440 per inch) with half-inch margins; portrait and landscape
            // swap the height and width.
            if (ExportPortrait)
                rtfBuilder.AppendRTF("\\portrait\\paperh16838\\paperw11906\\margl720\\margr720\\margt720\\margb720");
            else
                rtfBuilder.AppendRTF("\\landscape\\paperh11906\\paperw16838\\margl720\\margr720\\margt720\\margb720");
            rtfBuilder.FontSize(30f).FontStyle(FontStyle.Bold).AppendLine(I18n.Tr("Materials visibility report"));
            rtfBuilder.Clear();
            rtfBuilder.AppendLine();
            List<string> materialWayNames = new List<string>(reportDict.Keys);
            for (int index = 0; index < reportDict.Count; ++index)
            {
                string key = materialWayNames[index];
                RTFLayeringReportWriter.ReportUnit reportUnit = reportDict[key];
                rtfBuilder.FontSize(25f).FontStyle(FontStyle.Bold).AppendLine(I18n.Tr("Material way") + ": " + key);
                Image sourceImage = reportUnit.Image;
                // Raising the DPI by width/575 gives every image the same displayed width. For
                // example, a 1150 px image at 96 dpi becomes 192 dpi, about 6 inches wide.
                float resolutionScale = (float)sourceImage.Width / 575f;
                Bitmap image = new Bitmap(sourceImage);
                image.SetResolution(sourceImage.HorizontalResolution * resolutionScale, sourceImage.VerticalResolution * resolutionScale);
                // The unit's image is disposed here, so it cannot be used again after Write.
                sourceImage.Dispose();
                MemoryStream memoryStream = new MemoryStream(image.Width * image.Height * 4);
                image.Save(memoryStream, ImageFormat.Png);
                rtfBuilder.AppendPara();
                // picw/pich are in hundredths of a millimetre (2540 per inch) and
                // picwgoal/pichgoal are in twips, both taken from the adjusted DPI.
                int picWidth = (int)(image.Width / image.HorizontalResolution * 2540f);
                int picHeight = (int)(image.Height / image.VerticalResolution * 2540f);
                int goalWidth = (int)(image.Width / image.HorizontalResolution * 1440f);
                int goalHeight = (int)(image.Height / image.VerticalResolution * 1440f);
                // BitConverter produces dash-separated hex pairs, and removing the dashes leaves
                // the plain hex stream used for RTF picture data.
                rtfBuilder.AppendRTF("{\\pict\\pngblip\\picw" + picWidth.ToString() + "\\pich" + picHeight.ToString() + "\\picwgoal" + goalWidth.ToString() + "\\pichgoal" + goalHeight.ToString() + " " + BitConverter.ToString(memoryStream.ToArray(), 0).Replace("-", "") + "}\r\n");
                rtfBuilder.AppendLine().AppendLine();
                rtfBuilder.Clear();
                rtfBuilder.AppendPara();
                rtfBuilder.Reset();
                // Names that the preset lacks are skipped. Example: a share of 0.25 of a visible
                // area of 1000.7 prints '25.00%' and an area of 250.
                foreach (KeyValuePair<string, double> materialShare in reportUnit.MaterialsDict)
                {
                    Material material = reportUnit.Preset.GetMaterial(materialShare.Key);
                    if (material != null)
                    {
                        Color back = material.GetColor();
                        Color foreColorFromBack = Utility.GetForeColorFromBack(back);
                        rtfBuilder.BackColor(back).ForeColor(foreColorFromBack).Append(material.Name);
                        string invariantString = (materialShare.Value * 100.0).ToInvariantString("F2");
                        string areaLabel = I18n.Tr("Area");
                        double area = reportUnit.VisibleArea * materialShare.Value;
                        string modelUnitString = reportUnit.Doc.GetUnitSystemName(true, false, false, true);
                        area = Math.Truncate(area);
                        string shareText = ": " + invariantString + "% (" + areaLabel + ": " + area.ToInvariantString("F0") + "  " + modelUnitString + "2)\n";
                        rtfBuilder.Append(shareText);
                        rtfBuilder.AppendLine();
                    }
                }
                // A page break goes only between ways, never after the last one.
                if (RTFLayeringReportWriter.OneWayPerPage && index != reportDict.Count - 1)
                {
                    rtfBuilder.AppendRTF("\\pagebb");
                    rtfBuilder.AppendPage();
                    rtfBuilder.Reset();
                }
            }
            // Any exception while writing is logged and swallowed, so the caller is not told of
            // the failure.
            try
            {
                File.WriteAllText(filename, rtfBuilder.ToString());
            }
            catch (Exception)
            {
                Logger.Error("Couldn't write RTF color report");
            }
        }

        /// <summary>
        /// One material way's input: ordered (material name, share) pairs, the preset that resolves
        /// the names, the image, the visible area and the document whose units label the areas.
        /// </summary>
        internal class ReportUnit
        {
            public List<KeyValuePair<string, double>> MaterialsDict;
            public LayeringPreset Preset;
            public Image Image;
            public double VisibleArea;
            public RhinoDoc Doc;

            public ReportUnit()
            {
            }
        }
    }
}
