/*
 * Holds the stab creation commands and the transform creation command. StabCreateCmd builds a stab
 * along one curve, or passes the work to the intersection command when several curves are picked.
 * Its static StabCreation and RunAsMacro load the settings, prompt for them and save them back,
 * and other commands reuse them. The free and intersection commands create stab intersection
 * nodes, at a picked point or at curve crossings. The intersection command's static
 * SetStabIsectRadius prompt is also used by the edit command. The transform command runs a scale,
 * then a translation, then a rotation step and applies the resulting similarity to one node per
 * base curve.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using IxdeTo;
using FenreRio.UX;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    [Guid("7195b1c1-d057-4186-9918-d271a4c11ec5")]
    public class StabCreateCmd : ExceptionSafeCommand
    {
        static StabCreateCmd _instance;
        public StabCreateCmd()
        {
            _instance = this;
        }

        /// <summary>
        /// Internal so that StabConstrainedCreateCmd can read the stored kind with the same key.
        /// </summary>
        internal const string KindKey = "kind";

        private const string DistanceBetweenKey = "distance-between";
        private const string ObjectCountKey = "object-count";
        private const string OffsetValueKey = "offset-value";
        private const string RadiusKey = "radius";
        private const string FlipKey = "flip";
        private const string HalfStartEndDistanceKey = "half-start-end-dist";
        public static StabCreateCmd Instance => _instance;
        public override string EnglishName => "J_StabCreate";
        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\stab.html";

        protected override Result SafeRun(RhinoDoc doc,
            RunMode mode)
        {
            RhinoObject rhinoObject = null;

            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select the base line"));

                // Picking more than one curve turns this command into intersection-stab creation
                // on those curves.
                if (go.GetMultiple(1, -1) != GetResult.Object)
                {
                    return Result.Cancel;
                }

                if (go.ObjectCount == 1)
                {
                    rhinoObject = go.Obj;
                }
                else
                {
                    return StabIntersectionCreateCmd.Instance.CreateIsectStabs(doc, mode, Settings, go.ObjectList);
                }
            }

                // Sort.Distance is the default kind when nothing has been stored yet.
                var stabNode = StabNode.Create(NodeRegistry.AcquireNode(doc, rhinoObject),
                    Settings.GetEnumValue(KindKey, MultiObjectNode.Sort.Distance));

                var cmdResult = StabCreation(stabNode, Settings, doc, mode);

                if (cmdResult != Result.Success)
                {
                    return cmdResult;
                }

                // Non-success results from StabCreation are returned unchanged. Registration
                // happens only after the node evaluates.
                if (stabNode.EvaluateNode())
                {
                    NodeRegistry.RegisterNode(stabNode);
                    doc.Views.Redraw();
                    return Result.Success;
                }

                return Utility.DeleteNodeAndReturnFailure(stabNode, doc);
        }

        /// <summary>
        /// Fills stabNode from the caller's stored settings, lets the user adjust them in the
        /// dialog or the macro prompts, and writes the final values back. On cancel the node is
        /// deleted through the failure helper, so callers receive Failure rather than Cancel. The
        /// defaults are 3.0 between stabs, 5 stabs, offset 0.0, radius 1.0 and both flags off.
        /// </summary>
        internal static Result StabCreation(StabNode stabNode, Rhino.PersistentSettings Settings, RhinoDoc doc, RunMode mode)
        {

            stabNode.DistanceBetweenObj = Settings.GetDouble(DistanceBetweenKey, 3.0);
            stabNode.ObjectCount = Settings.GetInteger(ObjectCountKey, 5);
            stabNode.OffsetValue = Settings.GetDouble(OffsetValueKey, 0.0);
            stabNode.Radius = Settings.GetDouble(RadiusKey, 1.0);
            stabNode.Flip = Settings.GetBool(FlipKey, false);
            stabNode.HalfStartEndDistance = Settings.GetBool(HalfStartEndDistanceKey, false);

            if (mode == RunMode.Interactive)
            {
                using (var dlg = new StabDialog(stabNode))
                {
                    EtoUtils.ShowSemiModalEto(dlg, doc);

                    // Any dialog result other than Ok deletes the node.
                    if (dlg.DialogResult != DialogResult.Ok)
                    {
                        return Utility.DeleteNodeAndReturnFailure(stabNode, doc);
                    }
                }
            }
            else
            {
                if(!RunAsMacro(ref stabNode, doc))
                {
                    return Utility.DeleteNodeAndReturnFailure(stabNode, doc);
                }
            }

            // Settings are saved only after the user confirms, so a cancelled run leaves the
            // previous defaults in place.
            Settings.SetEnumValue(KindKey, stabNode.Kind);
            Settings.SetDouble(DistanceBetweenKey, stabNode.DistanceBetweenObj);
            Settings.SetInteger(ObjectCountKey, stabNode.ObjectCount);
            Settings.SetDouble(OffsetValueKey, stabNode.OffsetValue);
            Settings.SetDouble(RadiusKey, stabNode.Radius);
            Settings.SetBool(FlipKey, stabNode.Flip);
            Settings.SetBool(HalfStartEndDistanceKey, stabNode.HalfStartEndDistance);

            return Result.Success;

        }

        /// <summary>
        /// Runs the command-line prompts in two stages. The first prompt chooses the method, and
        /// the second asks for the options of that method. It returns false if either prompt is
        /// cancelled, and in that case the node's values are left as they were.
        /// </summary>
        internal static bool RunAsMacro(ref StabNode stabNode, RhinoDoc doc)
        {
            // The toggle is true when the kind is Number, so the current kind is preselected.
            var byDistanceToggle = new OptionToggle(stabNode.Kind == MultiObjectNode.Sort.Number, "Distance", "Number");
            var distanceBetweenOption = new OptionDouble(stabNode.DistanceBetweenObj);
            var distanceFromStartOption = new OptionDouble(stabNode.DistanceFromStart);
            var distanceFromEndOption = new OptionDouble(stabNode.DistanceFromEnd);
            var objectCountOption = new OptionInteger(stabNode.ObjectCount);
            // The prompts work with diameter, so the radius is doubled here and halved again when
            // read back. For example, radius 1.0 is shown as 2.0.
            var DiameterOption = new OptionDouble(stabNode.Radius * 2.0);
            var OffsetOption = new OptionDouble(stabNode.OffsetValue);
            var flipOption = new OptionToggle(stabNode.Flip, "off", "on");
            var halfStartEndDistanceOption = new OptionToggle(stabNode.HalfStartEndDistance, "off", "on");

            var chosenSort = MultiObjectNode.Sort.Distance;

            using (var go = new GetOption())
            {
                go.SetCommandPrompt(I18n.Tr("Choose a method. The Stabs will be created based on their:"));
                go.AddOptionToggle("Method", ref byDistanceToggle);
                go.AcceptNothing(true);

                //Does the user exit the command before it is finished?
                while (go.Get() == GetResult.Option) { }

                if (go.Result() == GetResult.Cancel)
                {
                    return false;
                }

                // A true toggle means the stab count is fixed, and false means the spacing is
                // fixed.
                chosenSort = byDistanceToggle.CurrentValue ? MultiObjectNode.Sort.Number : MultiObjectNode.Sort.Distance;
            }

            stabNode.Kind = chosenSort;

            // The Distance branch asks for the spacing, while the Number branch asks for the
            // count.
            if (!byDistanceToggle.CurrentValue)
            {
                using (var go = new GetOption())
                {
                    go.SetCommandPrompt("Set the option for the Stabs");
                    go.AddOptionDouble("distanceBetweenStabs", ref distanceBetweenOption);
                    go.AddOptionDouble("distanceFromStart", ref distanceFromStartOption);
                    go.AddOptionDouble("distanceFromEnd", ref distanceFromEndOption);
                    go.AddOptionDouble("diameter", ref DiameterOption);
                    go.AddOptionDouble("offsetValue", ref OffsetOption);
                    go.AddOptionToggle(FlipKey, ref flipOption);
                    go.AddOptionToggle("halfStartEndDistance", ref halfStartEndDistanceOption);
                    go.AcceptNothing(true);

                    //Does the user exit the command before it is finished?
                    while (go.Get() == GetResult.Option) { }

                    if (go.Result() == GetResult.Cancel)
                    {
                        return false;
                    }

                    stabNode.ObjectCount = objectCountOption.CurrentValue;
                    stabNode.DistanceBetweenObj = distanceBetweenOption.CurrentValue;
                    stabNode.DistanceFromStart = distanceFromStartOption.CurrentValue;
                    stabNode.DistanceFromEnd = distanceFromEndOption.CurrentValue;
                    // A diameter of 3.0 gives a radius of 1.5.
                    stabNode.Radius = DiameterOption.CurrentValue * 0.5;
                    stabNode.OffsetValue = OffsetOption.CurrentValue;
                    stabNode.Flip = flipOption.CurrentValue;
                    stabNode.HalfStartEndDistance = halfStartEndDistanceOption.CurrentValue;
                }
            }
            else
            {
                using (var go = new GetOption())
                {
                    go.SetCommandPrompt(I18n.Tr("Set the option for the Stabs"));
                    go.AddOptionInteger("numberOfStabs", ref objectCountOption);
                    go.AddOptionDouble("distanceFromStart", ref distanceFromStartOption);
                    go.AddOptionDouble("distanceFromEnd", ref distanceFromEndOption);
                    go.AddOptionDouble("diameter", ref DiameterOption);
                    go.AddOptionDouble("offsetValue", ref OffsetOption);
                    go.AddOptionToggle(FlipKey, ref flipOption);
                    go.AddOptionToggle("halfStartEndDistance", ref halfStartEndDistanceOption);
                    go.AcceptNothing(true);

                    //Does the user exit the command before it is finished?
                    while (go.Get() == GetResult.Option) { }

                    if (go.Result() == GetResult.Cancel)
                    {
                        return false;
                    }

                    // In the Number branch DistanceBetweenObj is left unchanged, so the value
                    // loaded from settings is kept.
                    stabNode.ObjectCount = objectCountOption.CurrentValue;
                    stabNode.DistanceFromStart = distanceFromStartOption.CurrentValue;
                    stabNode.DistanceFromEnd = distanceFromEndOption.CurrentValue;
                    stabNode.Radius = DiameterOption.CurrentValue * 0.5;
                    stabNode.OffsetValue = OffsetOption.CurrentValue;
                    stabNode.Flip = flipOption.CurrentValue;
                    stabNode.HalfStartEndDistance = halfStartEndDistanceOption.CurrentValue;
                }

            }

            return true;
        }
    }
}

//-----------------------------------------------------------------------------

namespace FenreRio
{
  #region Free Stab
  [Guid("ab1fdd2d-7d34-45a7-8130-9d99f0cfddce")]
  public class StabFreeCreateCmd : ExceptionSafeCommand
  {
    private const string RadiusKey = "radius";
    #region Singleton
    private static StabFreeCreateCmd _instance;
    public StabFreeCreateCmd()
    {
      _instance = this;
    }

    /// <summary>Obtain the Singleton instance for this command</summary>
    public static StabFreeCreateCmd Instance
    {
      get { return _instance; }
    }
    #endregion
    /// <summary>The command name</summary>
    public override string EnglishName => "J_StabFreeCreate";

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\stab.html#free";

    /// <summary>
    /// Creates a single free stab at a picked point. The radius is stored in this command's own
    /// settings, and the stab's parent object is deleted when the command is cancelled or
    /// evaluation fails.
    /// </summary>
    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      Point3d pt;
      using (var getPoint = new GetPoint())
      {
        getPoint.SetCommandPrompt(I18n.Tr("Pick a point where you want to add the stab"));
        if (getPoint.Get() != GetResult.Point)
          return Result.Cancel;
        pt = getPoint.Point();
      }

      var radius = Settings.GetDouble(RadiusKey, 1.0);
      var node = StabIntersectionNode.CreateFreeStab(doc, pt, radius);
      var nodes = new List<StabIntersectionNode>() { node };
      // The node is a list of one, and its intersection index is 0, so the dialog that handles
      // lists of intersection stabs can edit it.
      node.IsectIndex = 0;

      if (mode == RunMode.Interactive)
      {
        using (var dialog = new StabIntersectionDialog(nodes, doc))
        {
          dialog.ShowSemiModalEto(doc);
          if (dialog.DialogResult != DialogResult.Ok)
          {
            // The node is disconnected before its parent object is deleted.
            node.LostObjectConnection(doc);
            Utility.DeleteRhinoObject(doc, node.ParentObjectId);
            return Result.Cancel;
          }
          else
            radius = dialog.Radius;
        }
      }
      else
      {
        // Input only
        var optDia = new OptionDouble(radius * 2);
        using (var get = new GetOption())
        {
          get.SetCommandPrompt("Set diameter");
          get.AddOptionDouble("Diameter", ref optDia);
          // Option clicks update the diameter. Any other result ends the loop, and the current
          // diameter is used.
          while (get.Get() == GetResult.Option)
          { }
        }
        radius = optDia.CurrentValue * 0.5;
      }

      node.Radius = radius;
      if (!node.EvaluateNode(""))
      {
        node.LostObjectConnection(doc);
        Utility.DeleteRhinoObject(doc, node.ParentObjectId);
        return Utility.DeleteNodeAndReturnFailure(node, doc);
      }

      NodeRegistry.RegisterNode(node);
      // The radius is stored only after a successful evaluation, so a failed run does not change
      // the default.
      Settings.SetDouble(RadiusKey, radius);
      doc.Views.Redraw();
      return Result.Success;
    }
  }
  #endregion
  #region Isect Stab
  [Guid("d36f354b-e485-4db1-aa66-8972b317bf5a")]
  public class StabIntersectionCreateCmd : ExceptionSafeCommand
  {
    private const string RadiusKey = "radius-value";
    #region Singleton
    private static StabIntersectionCreateCmd _instance;
    public StabIntersectionCreateCmd()
    {
      _instance = this;
    }

    /// <summary>Obtain the Singleton instance for this command</summary>
    public static StabIntersectionCreateCmd Instance
    {
      get { return _instance; }
    }
    #endregion
    /// <summary>The command name</summary>
    public override string EnglishName => "J_StabIntersectionCreate";

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\stab.html#isect";

    /// <summary>
    /// Collects curve objects from the selection, including whole groups, and skips other object
    /// types before handing them to CreateIsectStabs.
    /// </summary>
    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // select base line
      var baseLines = new List<CurveObject>();
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the curves where to add the stabs on the intersections"));
        go.GroupSelect = true;
        if (go.GetMultiple(1, 0) != GetResult.Object)
          return Result.Cancel;

        for (int i = 0; i < go.ObjectCount; i++)
        {
          var obj = go.ObjectAt(i).Object();
          if (obj is CurveObject c)
            baseLines.Add(c);
        }
      }
      return CreateIsectStabs(doc, mode, Settings, baseLines);
    }
    /// <summary>
    /// The offset is kept on the command instance rather than in Settings, so it carries over
    /// between runs only while the instance lives.
    /// </summary>
    double m_offset = 0;
    /// <summary>
    /// Finds every self-intersection of each curve and every intersection between each pair of
    /// curves, then makes one stab node per event. Three parallel stacks record the event index and
    /// the two curves. They are pushed and popped together, so the nodes come out in reverse order
    /// of discovery. For three curves the pairs checked are (0,1), (0,2) and (1,2), each once.
    /// </summary>
    internal Result CreateIsectStabs(RhinoDoc doc, RunMode mode, PersistentSettings Settings, List<CurveObject> curves)
    {
      var isects = new Stack<int>();
      var curvesA = new Stack<CurveObject>();
      var curvesB = new Stack<CurveObject>();
      var nodes = new List<StabIntersectionNode>();
      var radius = Settings.GetDouble(RadiusKey, 1.0);
      const StabIntersectionNode.OffsetDirection defaultOffsetDir = StabIntersectionNode.OffsetDirection.CurveAPositive;

      for (int i = 0; i < curves.Count; i++)
      {
        var curve1 = curves[i].CurveGeometry;

        // A self-intersection is recorded with the same curve as both A and B, together with its
        // event index.
        var iis = Intersection.CurveSelf(curve1, 0.01);
        if (iis != null && iis.Count > 0)
        {
          for (int j = 0; j < iis.Count; j++)
          {
            isects.Push(j);
            curvesA.Push(curves[i]);
            curvesB.Push(curves[i]);
          }
        }

        for (int j = i + 1; j < curves.Count; j++)
        {
          var curve2 = curves[j].CurveGeometry;
          iis = Intersection.CurveCurve(curve1, curve2, 0.01, 0.01);
          for (int k = 0; k < iis.Count; k++)
          {
            isects.Push(k);
            curvesA.Push(curves[i]);
            curvesB.Push(curves[j]);
          }
        }
      }
      // Nothing is created when no intersection exists, and the command ends with Cancel.
      if (isects.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("No intersection found"));
        return Result.Cancel;
      }
      {
        var count = curvesA.Count;
        for (int i = 0; i < count; i++)
        {
          var node = NodeRegistry.AcquireNode(doc, curvesA.Pop());
          // If no node can be acquired for curve A, the matching B curve and index are popped as
          // well so the three stacks stay aligned.
          if (node == null)
          {
            curvesB.Pop();
            isects.Pop();
            continue;
          }
          var newNode = StabIntersectionNode.Create(node, curvesB.Pop().Id);
          newNode.IsectIndex = isects.Pop();
          newNode.Radius = radius;
          newNode.Offset = m_offset;
          nodes.Add(newNode);
        }
      }

      if (mode == RunMode.Interactive)
      {
        using (var dialog = new StabIntersectionDialog(nodes, doc))
        {
          dialog.ShowSemiModalEto(doc);
          if (dialog.DialogResult != DialogResult.Ok)
          {
            // On cancel each created node is disconnected from its curves, and nothing is
            // registered.
            foreach (var n in nodes)
              n.LostObjectConnection(doc);
            return Result.Cancel;
          }
          else
          {
            radius = dialog.Radius;
            m_offset = dialog.Offset;
          }
        }
      }
      else
      {
        // Input only
        if (!SetStabIsectRadius(ref radius, ref m_offset, defaultOffsetDir, nodes, doc, mode))
          return Result.Cancel;
      }
      // Each node is evaluated on its own. Failed ones are disconnected and do not stop the rest,
      // and the result is still Success.
      foreach (var n in nodes)
      {
        if (n.EvaluateNode(""))
          NodeRegistry.RegisterNode(n);
        else
          n.LostObjectConnection(doc);
      }

      Settings.SetDouble(RadiusKey, radius);
      doc.Views.Redraw();
      return Result.Success;
    }
    /// <summary>
    /// Shows a command-line prompt for diameter, offset and direction with a live preview. Each
    /// change is applied to every node in the list, and their preview curves are redrawn. It
    /// returns false on cancel. The final radius and offset go back through the ref parameters, and
    /// the nodes keep the last values applied.
    /// </summary>
    internal static bool SetStabIsectRadius(ref double radius, ref double offset, StabIntersectionNode.OffsetDirection OffDir, List<StabIntersectionNode> node, RhinoDoc doc, RunMode mode)
    {
      // The diameter option has a lower limit of 0.01.
      var optDia = new OptionDouble(radius * 2,true, 0.01);
      var optOffset = new OptionDouble(offset);
      using (var conduit = new PreviewConduit(doc))
      {
        using (var go = new CustomGetObject(doc, mode))
        {
          go.SetCommandPrompt(I18n.Tr("Set the radius, offset and press enter when done"));
          go.DisablePreSelect();
          go.AcceptNothing(true);
          go.AddOptionDouble("Diameter", ref optDia);
          go.AddOptionDouble("Offset", ref optOffset);
          int offsetdir = go.AddOptionEnumList<StabIntersectionNode.OffsetDirection>("Direction", OffDir);

          // The loop starts as if an option had been chosen, so the preview is drawn from the
          // initial values before the first prompt.
          GetResult res = GetResult.Option;
          while (res == GetResult.Option)
          {
            var optIndex = go.OptionIndex();
            radius = optDia.CurrentValue * 0.5;
            offset = optOffset.CurrentValue;
            if (offsetdir == optIndex)
            {
              // The direction changes only when the clicked option is the direction list itself.
              OffDir = go.GetSelectedEnumValue<StabIntersectionNode.OffsetDirection>();
            }

            var curves = new List<Rhino.Geometry.Curve>();
            foreach (var n in node)
            {
              n.OffsetDir = OffDir;
              n.Radius = radius;
              n.Offset = offset;
              // Geometry is built only for preview, and nodes that produce no curve are skipped.
              var crv = n.CreateGeometry("", false);
              if (crv != null)
              {
                curves.Add(crv);
              }
            }

            conduit.CurveList.Clear();
            conduit.CurveList.AddRange(curves);
            doc.Views.Redraw();

            res = go.Get();
          }
          if (res == GetResult.Cancel)
            return false;

        }
      }
      return true;
    }

  }
  #endregion
  #region Transformations
  [Guid("f450bea9-f39e-4944-a2c8-869297ca9265")]
  public class TransformCreateCmd : ExceptionSafeCommand
  {
    #region Singleton
    private static TransformCreateCmd _instance;
    public TransformCreateCmd()
    {
      _instance = this;
    }

    /// <summary>Obtain the Singleton instance for this command</summary>
    public static TransformCreateCmd Instance
    {
      get { return _instance; }
    }
    #endregion
    /// <summary>The command name</summary>
    public override string EnglishName => "J_TransformCreate";

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\transform.html";

    /// <summary>
    /// Duplicates the selected curves as transform nodes. The scale, translation and rotation steps
    /// build one shared transform. It is then broken down into translation, uniform scale and Z
    /// rotation, and written to every node. If any step is cancelled, the nodes created so far are
    /// deleted.
    /// </summary>
    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // select base line

      var baseLines = new List<CurveObject>();
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the base lines to duplicate and transform"));
        go.GroupSelect = true;
        if (go.GetMultiple(1, 0) != GetResult.Object)
          return Result.Cancel;

        for (int i = 0; i < go.ObjectCount; i++)
        {
          var obj = go.ObjectAt(i).Object();
          if (obj is CurveObject c)
            baseLines.Add(c);
        }
      }
      if (baseLines.Count == 0) return Result.Cancel;
      var nodes = new List<ITransformLike>();
      var previewData = new TransformUtils.Data() { BaseCurveObjs = baseLines };
      var res = TransformUtils.ApplyScale(doc, previewData, ref nodes);
      if (res == Result.Cancel)
      {
        ResetNodesDependancies(doc, nodes);
        return res;
      }

      res = TransformUtils.ApplyTranslation(doc, previewData, ref nodes);
      if (res == Result.Cancel)
      {
        ResetNodesDependancies(doc, nodes);
        return res;
      }

      // Nothing from the translation step means no start point was given, so the start of the
      // first base curve's domain is used instead.
      if (res == Result.Nothing)
      {
        // translation
        var baseCurve = baseLines[0].Geometry as Curve;
        previewData.StartPoint = baseCurve.PointAt(baseCurve.Domain.Min);
      }
      // The start point is copied before the rotation step, so the unrotated position is kept.
      previewData.OriginalStartPoint = previewData.StartPoint;

      res = TransformUtils.ApplyRotations(doc, previewData, nodes);
      if (res == Result.Cancel)
      {
        ResetNodesDependancies(doc, nodes);
        return res;
      }

      bool hasFailedToCreateTR = false;
      {
        for (int i = 0; i < nodes.Count; i++)
        {
          var node = nodes[i];
          // Because the transform is decomposed about the world origin, both centres are set to
          // Origin below.
          previewData.CurrentXform.DecomposeSimilarity(out var v, out var o, out var m, 0.001);
          node.Scale = o;
          // The angle comes from the first column of the rotation matrix. For a 90° turn about Z,
          // m[0,0]=0 and m[1,0]=1, so Atan2 gives π/2.
          node.Rotation = System.Math.Atan2(m[1, 0], m[0, 0]);
          node.Translation = v;
          node.ScaleCenter = Point3d.Origin;
          node.RotationCenter = Point3d.Origin;
          var baseCurve = previewData.BaseCurveObjs[i].Geometry as Curve;
          // Node i is paired with base curve i. A non-curve geometry falls back to parameter 0.
          node.SelectedParam = baseCurve != null ? baseCurve.Domain.Min : 0;
          if (node.EvaluateNode(""))
            NodeRegistry.RegisterNode(node as PatternNode);
          else
          {
            // A failed node is disconnected and reported once after the loop, and the command
            // still succeeds.
            node.LostObjectConnection(doc);
            hasFailedToCreateTR = true;
          }
        }

        if (hasFailedToCreateTR)
          RhinoApp.WriteLine(I18n.Tr("Some objects were not transformed"));

        doc.Views.Redraw();
        return Result.Success;
      }
    }
    /// <summary>
    /// Deletes each created transform node through the failure helper, so no partial nodes remain
    /// after a cancel.
    /// </summary>
    private void ResetNodesDependancies(RhinoDoc doc, List<ITransformLike> transformNodes)
    {
      foreach (var n in transformNodes)
      {
        Utility.DeleteNodeAndReturnFailure((PatternNode)n, doc);
      }
    }


  }
  #endregion
}
