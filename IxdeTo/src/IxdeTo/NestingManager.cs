/*
 * Turns the selected pattern parts into DeepNest polygons and nests them on a rectangular sheet
 * over repeated passes, then converts the best placement found into one Rhino transform per part.
 * The constructor builds m_polygons, where each Source is the part's position in partNames plus
 * one and maps back to the part through m_partCurves. It also builds the sheet rectangle.
 * CheckPartsToNest is a cheap area check that can run first. NestParts repeats offset-and-nest
 * passes and keeps the lowest-fitness result through AssignPlacement, which positions m_polygons
 * entries and collects them in m_bestPlaced. The per-source caches persist across passes and
 * across calls.
 */
using DeepNestLib;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Intersection = Rhino.Geometry.Intersect.Intersection;

namespace IxdeTo
{
  public class NestingManager
  {
    /// <summary>
    /// Each accepted part is set to Transform.Identity here only by the constructor; NestParts
    /// returns its own dictionary instead of filling this one.
    /// </summary>
    public Dictionary<PatternPart, Transform> NestingTransforms { get; private set; } = new Dictionary<PatternPart, Transform>();

    /// <summary>
    /// Keyed by the 1-based position in partNames; skipped parts leave gaps in the keys.
    /// </summary>
    private Dictionary<int, PatternPart> m_partCurves = new Dictionary<int, PatternPart>();
    private const int MaxIterations = 500;
    /// <summary>
    /// Used both as each polygon's rotation count and as the base of the power in
    /// GetTotalIterations.
    /// </summary>
    private const int AllowedRotations = 30;
    private const int Iterations = 10;
    private SheetPlacement m_currentPlacement;
    /// <summary>
    /// Holds the m_polygons entries that the current best placement positioned; rebuilt by
    /// AssignPlacement.
    /// </summary>
    private List<NFP> m_bestPlaced = new List<NFP>();
    private NFP m_sheet;
    private SvgNest m_nest;
    /// <summary>
    /// The offset polygon is computed once per Source and then reused by every later pass.
    /// </summary>
    private Dictionary<int, NFP> m_polygonsBySource = new Dictionary<int, NFP>();
    private Dictionary<int, int> m_polygonCountBySource = new Dictionary<int, int>();
    private List<NFP> m_polygons = new List<NFP>();

    public NestingManager(PartManager partManager, List<string> partNames, string size, Size sheetSize)
    {
      for (int i = 0; i < partNames.Count; i++)
      {
        string partName = partNames[i];
        PatternPart part = partManager.Get(partName) as PatternPart;
        if (part != null)
        {
          NestingTransforms[part] = Transform.Identity;
          double allowance = part.Properties[PatternPart.AllowancePropName].ToDouble(0.0);
          Curve curve = NestingUtils.GetNestCurve(partManager, partName, size, out var trans);
          if (curve != null)
          {
            NFP nfp = NestingUtils.GetNFPFromCurve(curve);
            // The 1-based Source is the key GetTransformsFromNFPs uses to find the part again.
            nfp.Source = i + 1;
            m_partCurves[i + 1] = part;
            nfp.AllowedRotations = AllowedRotations;
            m_polygons.Add(nfp);
          }
        }
      }

      // Closed rectangle from the origin to the sheet size, with the first point repeated at the
      // end.
      m_sheet = new NFP()
      {
        Points = new List<SvgPoint>()
        {
          new SvgPoint(0, 0),
          new SvgPoint(0, sheetSize.Height),
          new SvgPoint(sheetSize.Width, sheetSize.Height),
          new SvgPoint(sheetSize.Width, 0),
          new SvgPoint(0, 0),
        }
      };

      m_nest = new SvgNest();
      m_nest.Config.MutationRate = 15;
      m_nest.Config.PopulationSize = 15;
      m_nest.Config.PlacementType = PlacementTypeEnum.MinX;
    }

    public string CheckPartsToNest()
    {
      double totalNestingArea = 0;
      foreach (NFP poly in m_polygons)
      {
        totalNestingArea += poly.GetArea();
      }
      // This is a necessary but not sufficient test: with parts of area 30 and 40 on a 10x6 sheet,
      // 70 >= 60 is rejected. A pass still leaves the result to NestParts. It returns null when
      // the check passes.
      if (totalNestingArea >= m_sheet.GetArea())
      {
        return I18n.Tr("Impossible to nest selected parts. Sheet is too small");
      }
      return null;
    }

    /// <summary>
    /// The count is 10 * 30^n, capped at 500. One part gives 300; two parts give 9000, capped to
    /// 500; no parts give 10.
    /// </summary>
    public int GetTotalIterations() =>
      (int)Math.Min(Iterations * Math.Pow(AllowedRotations, m_polygons.Count), MaxIterations);

    /// <summary>
    /// Returns null with err set when parts remain unplaced, or null on cancellation. When
    /// tokenSource is given, bar must also be given because it is incremented each pass.
    /// </summary>
    public Dictionary<PatternPart, Transform> NestParts(out string err, int totalIterations, System.Threading.CancellationTokenSource tokenSource = null, ProgressBar bar = null)
    {
      List<NFP> placements = new List<NFP>();

      var nfps = new List<NFP>(); // To store preprocessed NFPs for an iteration
      err = "";

      for (int iter = 0; iter < totalIterations; iter++)
      {
        placements.Clear();
        nfps.Clear();

        // 1. Preprocess
        foreach (NFP poly in m_polygons)
        {
          // The Id is the index in m_polygons, which AssignPlacement uses to find the part again.
          poly.Id = m_polygons.IndexOf(poly);
          NFP cpy = NFP.Clone(poly, false);
          cpy.Id = poly.Id;
          cpy.Source = poly.Source;
          nfps.Add(cpy);
        }

        NFP poly0 = m_sheet;
        poly0.Id = 0;
        NFP cpy0 = NFP.Clone(poly0, false);
        cpy0.Id = 0;
        cpy0.Source = poly0.Source;
        placements.Add(cpy0);

        foreach (NFP poly in nfps)
        {
          // On the first pass for a Source, the copy is grown by half the spacing and cached;
          // later passes copy the cached points instead.
          if (!m_polygonsBySource.TryGetValue(poly.Source.Value, out NFP cachedPolygon))
          {
            OffsetTree(poly, 0.5 * m_nest.Config.Spacing, 0.1, m_nest.Config.ClipperScale);
            m_polygonsBySource.Add(poly.Source.Value, poly);
          }
          else
          {
            poly.Points = cachedPolygon.GetPoints();
          }
          if (!m_polygonCountBySource.TryGetValue(poly.Source.Value, out int count))
          {
            m_polygonCountBySource.Add(poly.Source.Value, 1);
          }
          else
          {
            m_polygonCountBySource[poly.Source.Value] = count + 1;
          }
        }

        // With a negative offset, OffsetTree skips the Clipper offset, so the sheet copy is only
        // simplified.
        foreach (NFP poly in placements)
        {
          OffsetTree(poly, -0.5 * m_nest.Config.Spacing, 0.1, m_nest.Config.ClipperScale);
        }

        var allPlacements = new List<NestItem>();
        var binPolygons = new List<NestItem>();
        foreach (var item in m_polygonsBySource)
        {
          binPolygons.Add(new NestItem()
          {
            Polygon = m_polygonsBySource[item.Key],
            IsSheet = false,
            Quantity = 1
          });
        }
        // Sheet copies are grouped by Source; here there is one sheet, so this yields one item
        // with Quantity 1.
        var binPolys = placements.GroupBy(z => z.Source).Select(z => new NestItem()
        {
          Polygon = z.First(),
          IsSheet = true,
          Quantity = z.Count()
        });
        allPlacements.AddRange(binPolygons);
        allPlacements.AddRange(binPolys);


        // Renumbers Source 0..n over parts first and then the sheet, giving the nest run
        // sequential indices. This touches the cached copies, not m_polygons.
        int i = 0;
        foreach (NestItem item in allPlacements)
        {
          item.Polygon.Source = i++;
        }

        m_nest.LaunchWorkers(allPlacements.ToArray());

        // The pass result is read from the first placement list after the workers run.
        var plcpr = m_nest.Placements[0]; // SvgNest stores the list of placements in a List<SheetPlacement> called "Placements".
        // Cancellation is checked after the pass, and any best result found so far is discarded.
        if (tokenSource != null && tokenSource.IsCancellationRequested)
        {
          return null;
        }
        // Lower fitness is better; the first pass is always accepted.
        if (m_currentPlacement == null || plcpr.fitness < m_currentPlacement.fitness)
        {
          AssignPlacement(plcpr);
        }

        if (tokenSource != null) // Assume GUI call
        {
          // The progress bar is updated on the UI thread.
          RhinoApp.InvokeAndWait(() =>
          {
            bar.Value += 1;
          });
        }
      }

      // A count mismatch means the best placement left some parts off the sheet.
      if (m_polygons.Count != m_bestPlaced.Count)
      {
        err = I18n.Tr("Impossible to nest selected parts. Sheet is too small");
        return null;
      }
      else return GetTransformsFromNFPs(m_bestPlaced);
    }

    /// <summary>
    /// Clears every polygon's sheet and then, for each placed item, finds the part by Id and sets
    /// its position and rotation. Null input leaves the previous best untouched.
    /// </summary>
    public void AssignPlacement(SheetPlacement plcpr)
    {
      if (plcpr == null || plcpr.placements == null)
      {
        return;
      }

      m_currentPlacement = plcpr;

      // Clear previous results
      m_bestPlaced.Clear();

      lock (m_polygons)
      {
        foreach (var poly in m_polygons)
        {
          poly.Sheet = null;
        }
      }

      foreach (var sheet in plcpr.placements)
      {
        foreach (var item in sheet)
        {
          var s = m_sheet;
          if (s != null)
          {
            foreach (var ssitem in item.sheetplacements)
            {
              NFP m = null;
              // find the actual part
              m = m_polygons.Find(p => p.Id == ssitem.id);

              m.Sheet = s;

              // Part coordinates are offset by the sheet's own X and Y.
              m.X = ssitem.X + s.X;
              m.Y = ssitem.Y + s.Y;
              m.Rotation = ssitem.rotation;
              m_bestPlaced.Add(m);
            }
          }
        }
      }
    }

    /// <summary>
    /// The simplify tolerance is 0.5% of the perimeter, so a perimeter of 400 gives 2. Only a
    /// positive offset is applied. If the offset returns nothing, the original points stay.
    /// </summary>
    public static void OffsetTree(NFP t, double offset, double tol, decimal clipperScale)
    {
      double simpTol = t.Perimeter * 0.5 * 0.01;
      var simple = Simplify.SimplifyPolygon(t, simpTol);
      var offsetpolys = new[] { simple };
      if (offset > 0)
        offsetpolys = SvgNest.PolygonOffsetDeepNest(simple, offset, tol, clipperScale);

      if (offsetpolys.Length > 0)
        t.Points = new List<SvgPoint>(offsetpolys[0].GetPoints());
    }

    protected Dictionary<PatternPart, Transform> GetTransformsFromNFPs(List<NFP> placements)
    {
      Dictionary<PatternPart, Transform> transforms = new Dictionary<PatternPart, Transform>();

      for (int i = 0; i < placements.Count; ++i)
      {
        NFP nfp = placements[i];
        Transform rotate = Transform.Rotation(nfp.Rotation * Math.PI / 180.0, new Vector3d(0.0, 0.0, 1.0), Point3d.Origin);
        Transform translate = Transform.Translation(new Vector3d(nfp.X, nfp.Y, 0.0));
        // The rotation is applied first, then the translation. With Rotation 90 and X 10, point
        // (1,0) goes to (0,1) and then to (10,1).
        Transform xform = translate * rotate;
        // Entries without a Source are skipped; a repeated Source overwrites the earlier
        // transform.
        if (nfp.Source != null)
        {
          PatternPart part = m_partCurves[nfp.Source.Value];
          transforms[part] = xform;
        }
      }

      return transforms;
    }
  }
}
