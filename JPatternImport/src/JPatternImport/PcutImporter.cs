/*
 * Imports a PCUT text file into pattern parts. Read checks the header and collects part and size
 * names. For each part and size pair it acquires a part and lets ReadSinglePart consume that
 * section from the shared reader. ReadSinglePart reads the anchor, stab points, two line sections
 * and boundaries in a fixed order, joining segment records through ParseBezier, then places the
 * part when an anchor is given. A marker line out of place makes Read log an error and return
 * false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using IxdeTo;
using IxdeTo.Parts;

namespace JPatternImport
{
  class PcutImporter
  {
    string m_fileName;

    public PcutImporter(string filename)
    {
      m_fileName = filename;
    }

    internal bool Read(RhinoDoc doc)
    {
      if (!File.Exists(m_fileName))
      {
        return false;
      }
      using StreamReader reader = File.OpenText(m_fileName);

      // Size map group
      reader.ReadLine();
      // Part map group
      reader.ReadLine();
      // Notch name
      reader.ReadLine();

      // The three skipped header lines must be followed by a line holding only ".".
      if (reader.ReadLine() != ".")
      {
        Logger.Error("[PCUT import]: division point not found");
        return false;
      }
      int n;
      if (!int.TryParse(reader.ReadLine(), out n) || n <= 0)
      {
        Logger.Error("[PCUT import]: partCount not found");
        return false;
      }
      int m;
      if (!int.TryParse(reader.ReadLine(), out m) || m < 0)
      {
        Logger.Error("[PCUT import]: partSize not found");
        return false;
      }

      // A size count of 0 is read as one size, so one size name line is still consumed.
      if (m == 0)
        m = 1; ;
      List<string> partNames = new List<string>();
      for (int i = 0; i < n; i++)
      {
        partNames.Add(reader.ReadLine().Trim());
      }

      List<string> sizeNames = new List<string>();
      for (int i = 0; i < m; i++)
      {
        string name = reader.ReadLine();
        sizeNames.Add(name.Trim());
      }

      // total number of nodes: these are discarded since length may be wrong (GRADING data are not reported nicely).
      for (int i = 0; i < n * m; i++)
        reader.ReadLine();

      // The n × m node count lines have been skipped, six for 2 parts and 3 sizes. Part sections
      // follow part by part, each holding one section per size.
      PartManager pm = PartManager.AcquireFromDoc(doc);
      foreach (string partName in partNames)
      {
        if (reader.ReadLine() != "$$PART$$")
        {
          Logger.Error("[PCUT import]: part head not found");
          return false;
        }

        foreach (string sizeName in sizeNames)
        {
          if (reader.ReadLine() != "$$SIZE$$")
          {
            Logger.Error("[PCUT import]: size head not found");
            return false;
          }
          // Part "Front" in size "40" becomes the part "Front_40".
          var part = pm.Acquire(partName + "_" + sizeName);
          ReadSinglePart(doc, part, reader);

          if (reader.ReadLine() != "$$END$$")
          {
            Logger.Error("[PCUT import]: size end not found");
            return false;
          }
        }
        // One more line closes each part before the next "$$PART$$".
        reader.ReadLine();
      }
      return true;
    }

    void ReadSinglePart(RhinoDoc doc, PatternPart part, StreamReader reader)
    {
      Point3d anchorpt = Point3d.Unset;
      double anchorrot = 0;
      int scale = 2;
      string strTmp;

      // Anchor
      strTmp = reader.ReadLine();
      bool anchorDefined = false;
      string[] parts = strTmp.Split(',');
      // The anchor counts only when the line has five fields and the fifth is "0". Coordinates or
      // rotation that don't parse become NaN. A fourth field that isn't an integer makes TryParse
      // set scale to 0 instead of the default 2.
      if (parts.Length == 5 && parts[4] == "0")
      {
        double anchorx = IxdeTo.TranslationExtensions.ToDouble(parts[0], Double.NaN);
        double anchory = IxdeTo.TranslationExtensions.ToDouble(parts[1], Double.NaN);
        anchorpt = new Point3d(anchorx, anchory, 0);
        anchorrot = IxdeTo.TranslationExtensions.ToDouble(parts[2], Double.NaN);
        int.TryParse(parts[3], out scale);
        anchorDefined = true;
      }

      // $dat
      reader.ReadLine();
      // Stab groups run until "$end$". Each is a header whose third field is the angle, then point
      // lines up to "$new$"; each point gives a free stab that joins the part only if it
      // evaluates.
      string line = reader.ReadLine();
      while (line != "$end$")
      {
        parts = line.Split(',');
        string stabType = parts[0];
        double stabAngle = IxdeTo.TranslationExtensions.ToDouble(parts[2], Double.NaN);

        string points = reader.ReadLine();
        while (points != "$new$")
        {
          parts = points.Split(',');
          double ptx = IxdeTo.TranslationExtensions.ToDouble(parts[0], Double.NaN);
          double pty = IxdeTo.TranslationExtensions.ToDouble(parts[1], Double.NaN);
          var stab = StabIntersectionNode.CreateFreeStab(doc, new Point3d(ptx, pty, 0), stabAngle);
          if (stab.EvaluateNode())
          {
            NodeRegistry.RegisterNode(stab, true);
            part.AddNode(stab);
          }
          else
          {
            stab.LostObjectConnection(doc);
          }
          points = reader.ReadLine();
        }

        line = reader.ReadLine();
      }

      // reference line, notch and baseline
      for (int q = 0; q < 2; q++)
      {
        // Two line sections are read; each header line is discarded, then entries follow until
        // "$end$".
        strTmp = reader.ReadLine();
        string lineNumber = reader.ReadLine();
        while (lineNumber != "$end$")
        {
          var attr = doc.CreateDefaultAttributes();
          parts = lineNumber.Split(',');
          // The first field of an entry is a color index passed to GetColorFromAciIndex, and that
          // color is given to every curve of the entry.
          if (parts.Length > 0)
          {
            // very few cases with different number of parts are met

            var color = Utility.GetColorFromAciIndex((int)IxdeTo.TranslationExtensions.ToDouble(parts[0], Double.NaN));
            attr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            attr.ObjectColor = color;
          }

          bool lastWasEnd;
          var ids = ParseBezier(doc, attr, reader, out lastWasEnd);
          foreach (var id in ids)
          {
            var rh = Utility.FindObject(doc, id);
            if (rh != null)
            {
              var pn = NodeRegistry.AcquireNode(doc, rh, false);
              part.AddNode(pn);
            }
          }

          // ParseBezier has already consumed the terminator, so "$end$" ends the section without
          // another read, while "$new$" means the next line is another entry.
          if (lastWasEnd)
            lineNumber = "$end$";
          else
            lineNumber = reader.ReadLine();
        }
      }

      // boundaries
      reader.ReadLine();
      // Boundary entries follow the skipped header; their fields don't affect the curves, which
      // keep default attributes.
      strTmp = reader.ReadLine();
      while (strTmp != "$end$")
      {
        parts = strTmp.Split(',');
        var attr = doc.CreateDefaultAttributes();
        if (parts.Length == 4)
        {
          string internalFlag = parts[2];
          string internalIndex = parts[3];
        }
        bool lastWasEnd;
        var ids = ParseBezier(doc, attr, reader, out lastWasEnd);

        foreach (var id in ids)
        {
          var rh = Utility.FindObject(doc, id);
          if (rh != null)
          {
            BoundaryNode bn = BoundaryNode.Create(doc);
            var crv = rh.Geometry as Rhino.Geometry.Curve;
            // Each joined curve seeds a boundary node with its id and its domain midpoint
            // parameter, for example 0.5 for domain [0, 1].
            bn.PushHint(id, crv.Domain.Mid);
            if (bn.EvaluateNode())
            {
              NodeRegistry.RegisterNode(bn, true);
              part.AddNode(bn);
            }
            else
            {
              bn.LostObjectConnection(doc);
            }
          }
        }
        if (lastWasEnd)
          strTmp = "$end$";
        else
          strTmp = reader.ReadLine();
      }

      // Move the part in place
      var extbound = part.GetExternalBoundary();
      // Placement uses the external boundary, or else the first internal one; a part with neither
      // stays where it was read.
      if (extbound == null)
      {
        var intbound = part.GetInternalBoundaries();
        if (intbound.Count == 0)
          return;
        extbound = intbound[0];
      }

      if (anchorDefined)
      {
        Point3d p = extbound.GetCachedCurve("").PointAtStart;
        // The move takes the boundary's start point onto the anchor: anchor (100, 50) and start
        // (10, 5) give (90, 45).
        Vector3d movevector = anchorpt - p;

        PrintBoxNode pbr = PrintBoxNode.Create(extbound);
        pbr.Distance = movevector;
        pbr.AnchorPointParam = 0;
        pbr.Rotation = anchorrot;
        pbr.ScaleFactor = scale;
        pbr.PrintArea = true;
        pbr.PrintPeripheral = true;
        // The print box node is added to the part only if it evaluates.
        if (pbr.EvaluateNode())
        {
          NodeRegistry.RegisterNode(pbr, true);
          part.AddNode(pbr);
        }
      }
    }

    /// <summary>
    /// Reads segment records up to and including the next "$new$" or "$end$", and tells the caller
    /// which one ended the list through lastWasEnd.
    /// </summary>
    List<Guid> ParseBezier(RhinoDoc doc, ObjectAttributes atts, StreamReader reader, out bool lastWasEnd)
    {
      List<Curve> curves = new List<Curve>();

      reader.Peek();
      string line = reader.ReadLine();

      while (line != "$new$" && line != "$end$")
      {
        // Only records with exactly eight comma fields are used, as four XY control points of one
        // degree-3 curve; numbers that don't parse become NaN.
        string[] parts = line.Split(',');
        // end pless comment number
        if (parts.Length == 8)
        {
          List<double> values = new List<double>(8);
          foreach (var strval in parts)
          {
            values.Add(TranslationExtensions.ToDouble(strval, double.NaN));
          }
          var crv = Rhino.Geometry.Curve.CreateControlPointCurve(new List<Point3d>(new Point3d[] {
            new Point3d(values[0], values[1], 0), new Point3d(values[2], values[3], 0), new Point3d(values[4], values[5], 0), new Point3d(values[6], values[7], 0)
          }), 3);

          curves.Add(crv);
        }
        line = reader.ReadLine();
        reader.Peek();
      }

      if (line == "$end$")
      {
        lastWasEnd = true;
      }
      else
      {
        lastWasEnd = false;
      }

      List<Guid> retVal = new List<Guid>();

      // JoinCurves merges segments that meet end to end, so a chain can come back as one curve;
      // each result is added with the given attributes.
      Curve[] planar = Curve.JoinCurves(curves);
      if (planar != null && planar.Length > 0)
      {
        foreach (var crv in planar)
        {
          retVal.Add(doc.Objects.Add(crv, atts));
        }
      }

      return retVal;
    }
  }
}
