/*
 * Reads a line-based die text file into Rhino geometry in the z = 0 plane. Read scans for count
 * headers such as "num_of_points=N" and hands the next N lines to a section reader. That reader
 * adds a polyline, chained polylines or circles and returns the index of its last consumed line.
 * Lines outside any counted section are ignored.
 */
using System;
using Rhino.Geometry;
using Rhino;
using System.IO;
using System.Collections.Generic;
using IxdeTo;

namespace JPatternImport
{
  /// <summary>
  ///   Imports die data from a csv-like text file
  /// </summary>
  class DieImporter
  {
    string m_fileName;

    /// <summary>
    /// Record readers strip the prefix by its length only, without comparing its text.
    /// </summary>
    const string DrillInit = "num_of_drills=";
    const string DrillPoint = "drill=";

    const string PointInit = "num_of_points=";
    const string PointPt = "point=";

    const string CutsInit = "num_of_cpoints=";
    const string CutPoint = "cpoint=";

    const string HoleInit = "num_of_hpoints=";
    const string HolePoint = "hpoint=";

    const string SignInit = "num_of_sign=";
    const string SignPoint = "sign=";

    public DieImporter(string fileName)
    {
      m_fileName = fileName;
    }

    double ParseNumber(string str)
    {
      double val;
      // The invariant culture keeps "1.5" meaning one and a half under any locale; a field that
      // doesn't parse becomes RhinoMath.UnsetValue.
      if (double.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
      {
        return val;
      }
      else
        return RhinoMath.UnsetValue;
    }

    /// <summary>
    /// Reads a csv v1
    /// </summary>
    /// <param name="doc">Doc into where import the geometry</param>
    /// <returns>True iff reading is succesfull</returns>
    internal bool Read(RhinoDoc doc)
    {
      string[] lines = System.IO.File.ReadAllLines(m_fileName);

      for (int idx = 0; idx < lines.Length; idx++)
      {
        string line = lines[idx];
        if (line.StartsWith(DrillInit))
        {
          int drillCount;
          if (int.TryParse(line.Substring(DrillInit.Length), out drillCount))
          {
            idx = ReadDrills(doc, idx + 1, lines, drillCount);
          }
        }
        else if (line.StartsWith(CutsInit))
        {
          int pointCount;
          if (int.TryParse(line.Substring(CutsInit.Length), out pointCount))
          {
            idx = ReadPoints(doc, idx + 1, lines, pointCount, CutPoint);
          }
        }
        else if (line.StartsWith(PointInit))
        {
          int pointCount;
          if (int.TryParse(line.Substring(PointInit.Length), out pointCount))
          {
            idx = ReadPoints(doc, idx + 1, lines, pointCount, PointPt);
          }
        }
        else if (line.StartsWith(HoleInit))
        {
          int pointCount;
          if (int.TryParse(line.Substring(HoleInit.Length), out pointCount))
          {
            idx = ReadPoints(doc, idx + 1, lines, pointCount, HolePoint);
          }
        }
        else if (line.StartsWith(SignInit))
        {
          int pointCount;
          if (int.TryParse(line.Substring(SignInit.Length), out pointCount))
          {
            idx = ReadSigns(doc, idx + 1, lines, pointCount);
          }
        }
      }

      // Reaching this point always returns true; exceptions from reading the file or from short
      // records propagate.
      return true;
    }

    int ReadSigns(RhinoDoc doc, int initIdx, string[] lines, int ptCount)
    {
      List<Tuple<Point3d, Point3d>> pairs = new List<Tuple<Point3d, Point3d>>();
      for (int i = initIdx; i < initIdx + ptCount; i++)
      {
        string[] parts = lines[i].Substring(SignPoint.Length).Split(' ');
        pairs.Add(Tuple.Create<Point3d, Point3d>(new Point3d(ParseNumber(parts[0]), ParseNumber(parts[1]), 0), new Point3d(ParseNumber(parts[2]), ParseNumber(parts[3]), 0)));
      }

      List<Point3d> ptsPolyline = new List<Point3d>();
      foreach (var pair in pairs)
      {
        var pt0 = pair.Item1;
        var pt1 = pair.Item2;
        // Each record is one segment, x0 y0 x1 y1. A segment whose start differs exactly from the
        // last point flushes the current polyline and begins a new one, so (0,0)-(1,0),
        // (1,0)-(1,1), (5,5)-(6,6) give (0,0),(1,0),(1,1) and (5,5),(6,6).
        if (ptsPolyline.Count == 0)
        {
          ptsPolyline.Add(pt0);
        }
        else if (pt0 != ptsPolyline[ptsPolyline.Count - 1])
        {
          doc.Objects.Add(new Rhino.Geometry.PolylineCurve(ptsPolyline));
          ptsPolyline = new List<Point3d> { pt0 };
        }
        ptsPolyline.Add(pt1);
      }
      // The polyline still open when the loop ends is added here.
      doc.Objects.Add(new Rhino.Geometry.PolylineCurve(ptsPolyline));
      return initIdx + ptCount - 1;
    }

    /// <summary>
    /// All records of one section become a single polyline through their x y pairs in file order.
    /// </summary>
    int ReadPoints(RhinoDoc doc, int initIdx, string[] lines, int ptCount, string pointStr)
    {
      List<Point3d> vertices = new List<Point3d>();
      for (int i = initIdx; i < initIdx + ptCount; i++)
      {
        string[] parts = lines[i].Substring(pointStr.Length).Split(' ');
        vertices.Add(new Point3d(ParseNumber(parts[0]), ParseNumber(parts[1]), 0));
      }
      doc.Objects.Add(new Rhino.Geometry.PolylineCurve(vertices));

      return initIdx + ptCount - 1; ;
    }

    int ReadDrills(RhinoDoc doc, int initIdx, string[] lines, int drillcount)
    {
      for (int i = initIdx; i < initIdx + drillcount; i++)
      {
        // Leading and trailing whitespace is trimmed before the record is split; only the position
        // and type fields shape the output.
        string[] areas = lines[i].Substring(DrillPoint.Length).Trim().Split(' ');
        double hposition = ParseNumber(areas[0]);
        double vposition = ParseNumber(areas[1]);
        double pointDistance = ParseNumber(areas[2]);
        string pointType = areas[3];
        string lineColor = areas[4];
        // The type code picks the circle radius: 5 gives 0.5, 6 gives 1.0 and 8 gives 0.6. Any
        // other code adds nothing.
        switch (pointType)
        {
          case "5":
            doc.Objects.AddCircle(new Circle(new Point3d(hposition, vposition, 0), 0.5));
            break;
          case "6":
            doc.Objects.AddCircle(new Circle(new Point3d(hposition, vposition, 0), 1.0));
            break;
          case "8":
            doc.Objects.AddCircle(new Circle(new Point3d(hposition, vposition, 0), 0.6));
            break;
        }
      }

      return initIdx + drillcount - 1;
    }
  }
}
