// Stand-in of the CAD host's library (RhinoCommon): the host's own commands that the plug-ins run through
// RhinoApp.RunScript (Open, Import, Save, Undo, Redo, selection commands, RebuildCrvNonUniform, CurveBoolean),
// and Options, which shows the plug-ins' options pages.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Rhino.Commands
{
  internal static class HostCommands
  {
    static readonly string[] s_names =
    {
      "Open", "Import", "Undo", "Redo", "SelAll", "SelNone", "Delete", "Save", "SaveAs", "New", "Exit", "Escape", "Cancel",
      "SelShortCrv", "SelDupAll", "SelDup", "RebuildCrvNonUniform", "CurveBoolean", "SelID", "Options",
    };

    static readonly string[] s_undoable = { "Import", "Delete", "RebuildCrvNonUniform", "CurveBoolean" };
    internal static bool IsUndoable(string name) => s_undoable.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    internal static bool Exists(string name) => s_names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Runs a host command (its answers come from the script's tokens).</summary>
    internal static Result Run(string name, RhinoDoc doc)
    {
      string token;
      switch (name.ToLowerInvariant())
      {
        case "open":
          return ScriptRunner.NextToken(out token) && RhinoDoc.OpenFile(token) ? Result.Success : Result.Failure;
        case "import":
          return doc != null && ScriptRunner.NextToken(out token) && doc.Import(token) ? Result.Success : Result.Failure;
        case "save":
        case "saveas":
        {
          if (doc == null) return Result.Failure;
          string path = name.Equals("save", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(doc.Path) ? doc.Path : ScriptRunner.NextToken(out token) ? token : null;
          return path != null && doc.Write3dmFile(path, new FileIO.FileWriteOptions { UpdateDocumentPath = true }) ? Result.Success : Result.Failure;
        }
        case "new":
          RhinoDoc.ActiveDoc?.Dispose();
          // New asks for no template here: it disposes the active document and puts an empty
          // headless one in its place, while the host's New prompts for a template first.
          RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
          RhinoDoc.RaiseNewDocument(RhinoDoc.ActiveDoc);
          return Result.Success;
        case "undo":
          return doc != null && doc.Undo() ? Result.Success : Result.Nothing;
        case "redo":
          return doc != null && doc.Redo() ? Result.Success : Result.Nothing;
        case "selall":
          if (doc == null) return Result.Failure;
          foreach (var o in doc.Objects.ToList()) o.Select(true);
          return Result.Success;
        case "selnone":
          doc?.Objects.UnselectAll();
          return Result.Success;
        case "selid":
          // Selects the object with the id that follows.
          return doc != null && ScriptRunner.NextToken(out token) && Guid.TryParse(token, out Guid selId) && doc.Objects.Select(selId) ? Result.Success : Result.Nothing;
        case "delete":
        {
          if (doc == null) return Result.Failure;
          int n = doc.Objects.GetSelectedObjects(false, false).ToList().Count(o => doc.Objects.Delete(o, false));
          return n > 0 ? Result.Success : Result.Nothing;
        }
        case "exit":
          RhinoApp.Exit();
          return Result.Success;
        case "escape":
        case "cancel":
          RhinoApp.RaiseEscapeKeyPressed();
          return Result.Cancel;
        case "selshortcrv":
          return doc == null ? Result.Failure : SelShortCrv(doc);
        case "seldupall":
          return doc == null ? Result.Failure : SelDup(doc, true);
        case "seldup":
          return doc == null ? Result.Failure : SelDup(doc, false);
        case "rebuildcrvnonuniform":
          return doc == null ? Result.Failure : RebuildNonUniform(doc);
        case "curveboolean":
          return doc == null ? Result.Failure : CurveBoolean(doc);
        case "options":
          return Options();
      }
      return Result.UnknownCommand;
    }

    /// <summary>
    /// The host's Options dialog: the loaded plug-ins' options pages in one window; OK applies each page
    /// (OnApply), Cancel calls OnCancel. The user's next answer, OK or Cancel, presses that button; closed
    /// otherwise it is cancelled. The answers after it answer the pages' own dialogs.
    /// </summary>
    static Result Options()
    {
      var pages = new List<UI.OptionsDialogPage>();
      foreach (var p in PlugIns.PlugIn.LoadedPlugIns) p.CallOptionsDialogPages(pages);
      Runtime.HeadlessEto.Start();
      var ok = new Eto.Forms.Button { Text = "OK" };
      var cancel = new Eto.Forms.Button { Text = "Cancel" };
      var layout = new Eto.Forms.StackLayout();
      foreach (var page in pages) layout.Items.Add(page.PageControl as Eto.Forms.Control);
      layout.Items.Add(new Eto.Forms.StackLayout(ok, cancel) { Orientation = Eto.Forms.Orientation.Horizontal });
      var dialog = new Eto.Forms.Dialog<bool> { Title = "Options", DefaultButton = ok, AbortButton = cancel, Content = layout };
      ok.Click += (s, e) => dialog.Close(true);
      cancel.Click += (s, e) => dialog.Close(false);
      if (UI.Dialogs.TakeButton("OKCancel", out string button)) dialog.Shown += (s, e) => (button.Equals("OK", StringComparison.OrdinalIgnoreCase) ? ok : cancel).PerformClick();
      bool applied = dialog.ShowModal();
      foreach (var page in pages) if (applied) page.OnApply(); else page.OnCancel();
      return applied ? Result.Success : Result.Cancel;
    }

    /// <summary>Selects the curves shorter than the given length (Enter: the model tolerance).</summary>
    static Result SelShortCrv(RhinoDoc doc)
    {
      double limit = doc.ModelAbsoluteTolerance;
      using (var gn = new GetNumber())
      {
        gn.SetCommandPrompt("Select curves shorter than");
        gn.AcceptNothing(true);
        gn.SetLowerLimit(0, false);
        var r = gn.Get();
        if (r == GetResult.Number) limit = gn.Number();
        else if (r != GetResult.Nothing) return Result.Cancel;
      }
      int n = 0;
      foreach (var o in doc.Objects.ToList())
        if (o.Geometry is Curve c && o.IsSelectable() && c.GetLength() < limit && o.Select(true) > 0) n++;
      RhinoApp.WriteLine(n + " curve" + (n == 1 ? "" : "s") + " added to selection.");
      return n > 0 ? Result.Success : Result.Nothing;
    }

    /// <summary>Selects objects whose geometry repeats an earlier object's (the first of each set stays unselected, unless all).</summary>
    static Result SelDup(RhinoDoc doc, bool all)
    {
      var objects = doc.Objects.Where(o => o.IsSelectable() && o.Geometry != null).OrderBy(o => o.RuntimeSerialNumber).ToList();
      var kept = new List<RhinoObject>();
      int n = 0;
      foreach (var o in objects)
      {
        var original = kept.FirstOrDefault(k => GeometryBase.GeometryEquals(k.Geometry, o.Geometry));
        if (original != null)
        {
          if (o.Select(true) > 0) n++;
          if (all && original.IsSelected(false) == 0 && original.Select(true) > 0) n++;
        }
        else kept.Add(o);
      }
      RhinoApp.WriteLine(n + " duplicate object" + (n == 1 ? "" : "s") + " selected.");
      return n > 0 ? Result.Success : Result.Nothing;
    }

    /// <summary>Reads "Name=Value" options until Enter or the end of the script.</summary>
    static Dictionary<string, string> ReadOptions(IEnumerable<string> known)
    {
      var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      while (ScriptRunner.PeekToken(out string token))
      {
        string t = ScriptRunner.StripPrefix(token);
        int eq = t.IndexOf('=');
        string key = eq >= 0 ? t.Substring(0, eq) : t;
        if (!known.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase))) break;
        ScriptRunner.NextToken(out _);
        result[key] = eq >= 0 ? ScriptRunner.StripPrefix(t.Substring(eq + 1)) : "";
      }
      return result;
    }

    static bool IsYes(string v) => v != null && (v.Equals("Yes", StringComparison.OrdinalIgnoreCase) || v.Equals("True", StringComparison.OrdinalIgnoreCase) || v.Equals("On", StringComparison.OrdinalIgnoreCase));

    static List<RhinoObject> SelectedOrPicked(RhinoDoc doc, ObjectType filter, int min)
    {
      var selected = doc.Objects.GetSelectedObjects(false, false).Where(o => (o.ObjectType & filter) != 0).ToList();
      if (selected.Count >= min) return selected;
      using (var go = new GetObject())
      {
        go.SetCommandPrompt("Select curves");
        go.GeometryFilter = filter;
        go.EnableUnselectObjectsOnExit(false);
        if (go.GetMultiple(min, 0) != GetResult.Object) return null;
        return go.Objects().Select(r => r.Object()).Where(o => o != null).ToList();
      }
    }

    /// <summary>Rebuilds the selected curves as NURBS curves fitted within the tolerance; DeleteInput=Yes replaces them.</summary>
    static Result RebuildNonUniform(RhinoDoc doc)
    {
      // Of these options only DeleteInput, RequestedTolerance and Degree change the result.
      // MaxPointCount, Quarters and ReturnPoints are read and then ignored, unlike in the host's
      // command, which applies them.
      var options = ReadOptions(new[] { "DeleteInput", "RequestedTolerance", "MaxPointCount", "Quarters", "ReturnPoints", "Degree", "Enter" });
      var curves = SelectedOrPicked(doc, ObjectType.Curve, 1);
      if (curves == null || curves.Count == 0) return Result.Cancel;
      double tol = options.TryGetValue("RequestedTolerance", out string t) && double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : doc.ModelAbsoluteTolerance;
      int degree = options.TryGetValue("Degree", out string d) && int.TryParse(d, out int dv) ? dv : 3;
      bool deleteInput = !options.TryGetValue("DeleteInput", out string del) || IsYes(del);
      int done = 0;
      doc.Objects.UnselectAll();
      foreach (var obj in curves)
      {
        var c = obj.Geometry as Curve;
        var fitted = c?.Fit(degree, tol, doc.ModelAngleToleranceRadians) ?? c?.ToNurbsCurve();
        if (fitted == null) continue;
        if (deleteInput) { if (doc.Objects.Replace(obj.Id, fitted)) { doc.Objects.Select(obj.Id); done++; } }
        else { var id = doc.Objects.AddCurve(fitted, obj.Attributes); if (id != Guid.Empty) { doc.Objects.Select(id); done++; } }
      }
      return done > 0 ? Result.Success : Result.Failure;
    }

    /// <summary>
    /// The regions the selected closed planar curves make (every non-empty overlap pattern), added as closed
    /// polyline curves and left selected (Output=Curves; CombineRegions=Yes joins adjacent ones; "All" takes every region).
    /// With open curves among them, the regions are the areas all the curves enclose together.
    /// </summary>
    static Result CurveBoolean(RhinoDoc doc)
    {
      // Output is read but not applied, so the result is always closed polylines at zero height
      // rather than curves that follow the input, as the host's CurveBoolean makes.
      var options = ReadOptions(new[] { "Output", "DeleteInput", "CombineRegions", "AllRegions", "All" });
      var input = SelectedOrPicked(doc, ObjectType.Curve, 1);
      if (input == null || input.Count == 0) return Result.Cancel;
      // The host's command waits for picks inside the regions to keep. This stub keeps every
      // region whatever All or AllRegions says, and these tokens are only consumed.
      ReadOptions(new[] { "All", "AllRegions", "Enter" });
      double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
      var polygons = new List<PathsD>();
      foreach (var obj in input)
      {
        var c = obj.Geometry as Curve;
        if (c == null || !c.IsClosed) continue;
        var pl = c.ToPolyline(tol, doc.ModelAngleToleranceRadians, 0, 0);
        if (pl == null) continue;
        var path = new PathD();
        // Only X and Y are kept, so curves in any other plane are flattened onto the world XY
        // plane, whereas the host's command works in the curves' own plane.
        for (int i = 0; i < pl.PointCount; i++) { var p = pl.Point(i); path.Add(new PointD(p.X, p.Y)); }
        if (path.Count >= 3) polygons.Add(new PathsD { path });
      }
      bool open = input.Any(o => o.Geometry is Curve oc && !oc.IsClosed);
      if (polygons.Count == 0 && !open) return Result.Nothing;
      int precision = Math.Max(2, Math.Min(8, (int)Math.Ceiling(-Math.Log10(tol)) + 1));
      var regions = new List<PathsD>();
      var covered = new PathsD();
      foreach (var poly in polygons)
      {
        var next = new List<PathsD>();
        foreach (var r in regions)
        {
          var inside = Clipper.Intersect(r, poly, FillRule.NonZero, precision);
          var outside = Clipper.Difference(r, poly, FillRule.NonZero, precision);
          if (Area(inside) > tol * tol) next.Add(inside);
          if (Area(outside) > tol * tol) next.Add(outside);
        }
        var fresh = Clipper.Difference(poly, covered, FillRule.NonZero, precision);
        if (Area(fresh) > tol * tol) next.Add(fresh);
        covered = Clipper.Union(covered, poly, FillRule.NonZero, precision);
        regions = next;
      }
      if (open) regions = Faces(input, doc, tol);
      if (options.TryGetValue("CombineRegions", out string combine) && IsYes(combine)) regions = new List<PathsD> { Clipper.Union(new PathsD(regions.SelectMany(r => r)), new PathsD(), FillRule.NonZero, precision) };
      // Used is treated like All here, so every input curve is deleted, whereas the host deletes
      // only the curves that bound the regions it keeps.
      bool deleteInput = options.TryGetValue("DeleteInput", out string del) && (IsYes(del) || del.Equals("All", StringComparison.OrdinalIgnoreCase) || del.Equals("Used", StringComparison.OrdinalIgnoreCase));
      doc.Objects.UnselectAll();
      int n = 0;
      var attrs = input[0].Attributes.Duplicate();
      attrs.ObjectId = Guid.Empty;
      foreach (var region in regions)
        foreach (var path in region)
        {
          if (Math.Abs(Clipper.Area(path)) <= tol * tol) continue;
          var pts = path.Select(p => new Point3d(p.x, p.y, 0)).ToList();
          pts.Add(pts[0]);
          var id = doc.Objects.AddCurve(new PolylineCurve(pts), attrs);
          if (id != Guid.Empty) { doc.Objects.Select(id); n++; }
        }
      if (deleteInput) foreach (var o in input) doc.Objects.Delete(o, true);
      RhinoApp.WriteLine(n + " region curve" + (n == 1 ? "" : "s") + " added.");
      return n > 0 ? Result.Success : Result.Nothing;
    }

    static double Area(PathsD paths) => Math.Abs(paths.Sum(p => Clipper.Area(p)));

    /// <summary>
    /// The regions that crossing curves (open ones too) enclose: the curves as polylines are cut at every
    /// crossing, the pieces that end nowhere are dropped, and each bounded face of what is left is traced
    /// counterclockwise (at each node the next piece clockwise from the one arrived by).
    /// </summary>
    static List<PathsD> Faces(List<RhinoObject> input, RhinoDoc doc, double tol)
    {
      var segs = new List<Line>();
      foreach (var o in input)
      {
        var pl = (o.Geometry as Curve)?.ToPolyline(tol, doc.ModelAngleToleranceRadians, 0, 0);
        for (int i = 1; pl != null && i < pl.PointCount; i++)
          if (pl.Point(i - 1).DistanceTo(pl.Point(i)) > tol)
            segs.Add(new Line(new Point3d(pl.Point(i - 1).X, pl.Point(i - 1).Y, 0), new Point3d(pl.Point(i).X, pl.Point(i).Y, 0)));
      }
      var nodes = new List<Point3d>();
      int Node(Point3d p) { int k = nodes.FindIndex(q => q.DistanceTo(p) <= tol); if (k < 0) { nodes.Add(p); k = nodes.Count - 1; } return k; }
      var edges = new HashSet<Tuple<int, int>>();
      foreach (var s in segs)
      {
        var ts = new List<double> { 0, 1 };
        Vector3d d = s.Direction;
        foreach (var o in segs)
        {
          Vector3d e = o.Direction, w = o.From - s.From;
          double den = d.X * e.Y - d.Y * e.X;
          if (Math.Abs(den) < 1e-12 * d.Length * e.Length)
          {
            // parallel: the ends of the other piece that lie on this one
            foreach (var p in new[] { o.From, o.To })
            {
              double t = (p - s.From) * d / (d * d);
              if (t > 0 && t < 1 && (s.From + d * t).DistanceTo(p) <= tol) ts.Add(t);
            }
            continue;
          }
          double ta = (w.X * e.Y - w.Y * e.X) / den, tb = (w.X * d.Y - w.Y * d.X) / den;
          if (ta >= -tol / d.Length && ta <= 1 + tol / d.Length && tb >= -tol / e.Length && tb <= 1 + tol / e.Length) ts.Add(Math.Max(0, Math.Min(1, ta)));
        }
        ts.Sort();
        for (int i = 1; i < ts.Count; i++)
        {
          int a = Node(s.From + d * ts[i - 1]), b = Node(s.From + d * ts[i]);
          if (a != b) edges.Add(Tuple.Create(Math.Min(a, b), Math.Max(a, b)));
        }
      }
      var around = nodes.Select(_ => new List<int>()).ToList();
      foreach (var e in edges) { around[e.Item1].Add(e.Item2); around[e.Item2].Add(e.Item1); }
      for (bool pruned = true; pruned;)
      {
        pruned = false;
        for (int v = 0; v < around.Count; v++)
          if (around[v].Count == 1) { around[around[v][0]].Remove(v); around[v].Clear(); pruned = true; }
      }
      for (int v = 0; v < around.Count; v++)
      {
        var c = nodes[v];
        around[v] = around[v].OrderBy(w => Math.Atan2(nodes[w].Y - c.Y, nodes[w].X - c.X)).ToList();
      }
      var used = new HashSet<Tuple<int, int>>();
      var faces = new List<PathsD>();
      for (int v = 0; v < around.Count; v++)
        foreach (int w in around[v])
        {
          if (!used.Add(Tuple.Create(v, w))) continue;
          var path = new PathD();
          double area = 0;
          for (int a = v, b = w; ;)
          {
            path.Add(new PointD(nodes[a].X, nodes[a].Y));
            area += nodes[a].X * nodes[b].Y - nodes[b].X * nodes[a].Y;
            int k = around[b].IndexOf(a), next = around[b][(k + around[b].Count - 1) % around[b].Count];
            a = b; b = next;
            if (a == v && b == w) break;
            used.Add(Tuple.Create(a, b));
          }
          if (area / 2 > tol * tol) faces.Add(new PathsD { path });
        }
      return faces;
    }
  }
}
