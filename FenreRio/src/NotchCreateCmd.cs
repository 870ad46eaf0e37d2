/*
 * Adds a single notch to a base curve. If exactly two curves are preselected, the first becomes
 * the base and the second the intersecting curve. The user can then swap them with point clicks
 * while a preview is drawn, and the notch becomes intersection-based. Otherwise the user is
 * prompted for a base object. Notch parameters come from Settings and are edited either in
 * NotchDialog or through command-line options in RunAsMacro, then saved back as new defaults. The
 * notch is evaluated and registered. When its base is a ChainCurveNode, the chain's links are
 * written back and the chain is re-evaluated with a hint for the new notch.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using FenreRio.UX;
using IxdeTo;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;


namespace FenreRio
{
    /// <summary>
    /// Notch CommandBase
    /// </summary>
	[Guid("1232f0ef-a48e-4bcc-a913-d4bd6dea902c")]
	public class NotchCreateCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently created command object.
        /// </summary>
        public static NotchCreateCmd Instance { get; private set; }

        public NotchCreateCmd()
        {
            Instance = this;
        }

        /// <summary>
        /// These keys are also read and written by NotchConstrainedCreateCmd, so both commands
        /// share the same stored defaults.
        /// </summary>
        public const string WidthKey  = "width";
        public const string HeightKey = "height";
        public const string RadiusKey = "radius";
        public const string SortKey   = "sort";
        public const string ShapeKey  = "shape";
        public const string FlipKey   = "flip";
        public const string NormalKey = "normal";

        public override string EnglishName { get {return "J_NotchCreate"; } }

        protected override string CommandContextHelpUrl { get => Utility.DocPath + @"\Pattern\notch.html"; }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            RhinoObject isectLines = null;
            // Returns a base only when exactly two curves are preselected; in that case isectLines
            // holds the second curve.
            RhinoObject rhNotchBase = CheckTwoLine(doc, out isectLines);
            if (rhNotchBase == null)
            {
                using (CustomGetObject go = new CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(I18n.Tr("Please select the base line to add the notch to"));
                    if (go.Get() != GetResult.Object)
                        return Result.Cancel;

                    if (rhNotchBase == null)
                        rhNotchBase = go.Obj;
                }
            }

            // For a plain curve this yields a node wrapper; when it is a ChainCurveNode, the
            // chain-specific handling further down applies.
            var baseNode = NodeRegistry.AcquireNode(doc, rhNotchBase);
            NotchNode notchNode = NotchNode.Create(baseNode, NotchNode.Sort.Distance);

            notchNode.Width    = Settings.GetDouble(WidthKey,   2.0);
            notchNode.Height   = Settings.GetDouble(HeightKey,  2.0);
            notchNode.SmoothRadius  = Settings.GetDouble(RadiusKey,  0.0);
            // The stored sort is only a default; ToggleIntersections below forces Intersection
            // whenever a second curve was preselected.
            notchNode.Kind     = Settings.GetEnumValue(SortKey,   NotchNode.Sort.Distance);
            notchNode.Shape    = Settings.GetEnumValue(ShapeKey,  NotchNode.ShapeType.V);
            notchNode.Flip     = Settings.GetBool(FlipKey,   false);
            notchNode.IsNormal = Settings.GetBool(NormalKey, false);

            // Does nothing when isectLines is null, meaning the user picked the base at the
            // prompt.
            ToggleIntersections(doc, notchNode, rhNotchBase, isectLines);

            if (mode == RunMode.Interactive)
            {
                using (var dialog = new NotchDialog(notchNode))
                {
                    EtoUtils.ShowSemiModalEto(dialog, doc);

                    if (dialog.DialogResult != Eto.Forms.DialogResult.Ok) 
                        return Utility.DeleteNodeAndReturnFailure(notchNode, doc);
                }
            }
            else
            {
                // In scripted mode the same fields are filled from command-line options;
                // cancelling returns Cancel.
                if (!RunAsMacro(ref notchNode, doc))
                    return Result.Cancel;
            }

            // Values are saved after both the dialog and the option path, so choices made from a
            // script also become the next defaults.
            Settings.SetDouble(WidthKey, notchNode.Width);
            Settings.SetDouble(HeightKey, notchNode.Height);
            Settings.SetDouble(RadiusKey, notchNode.SmoothRadius);
            Settings.SetEnumValue(SortKey, notchNode.Kind);
            Settings.SetEnumValue(ShapeKey, notchNode.Shape);
            Settings.SetBool(FlipKey, notchNode.Flip);
            Settings.SetBool(NormalKey, notchNode.IsNormal);

            ChainCurveNode chain = null;
            chain = baseNode as ChainCurveNode;

            rhNotchBase.Select(true);
            if (notchNode.EvaluateNode())
            {
                // Looking up the notch's RhinoId confirms that evaluation actually produced a
                // document object before any chain links are touched.
                RhinoObject targetRhino = Utility.FindObject(doc, notchNode.RhinoId);
                if (chain != null && targetRhino != null)
                {
                    // After links are written back, the chain must be able to name the member that
                    // carries the notch; if it cannot, the new notch object is removed and the
                    // command fails without registering it.
                    chain.WriteBackLinks(doc);
                    if (chain.GetNodeFor(notchNode) == null)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Cannot find the right base line for the selected boundary to place the notch."));
                        notchNode.LostObjectConnection(doc);
                        Utility.DeleteRhinoObject(doc, targetRhino);
                        return Result.Failure;
                    }

                    NodeRegistry.RegisterNode(notchNode);

                    var chainCurve = chain.GetCachedCurve();
                    double param = 0.0;
                    var point = notchNode.GetCachedCurve().PointAtEnd;
                    // Only when the notch end lies within 0.1 of the chain curve is a hint pushed
                    // for the notch object, after which the chain is re-evaluated; the found
                    // parameter itself is not used.
                    if(chainCurve.ClosestPoint(point, out param, 0.1))
                    {
                        chain.PushHint(targetRhino.Id, 0.0);
                        chain.EvaluateNode();
                    }
                    
                }
                else
                    NodeRegistry.RegisterNode(notchNode);

                doc.Views.Redraw();
                return Result.Success;
            }
            
            return Utility.DeleteNodeAndReturnFailure(notchNode, doc);
        }

        /// <summary>
        /// Two-stage command-line prompt. The first stage sets sort, shape, width, height, radius
        /// and flip, and pressing Enter accepts them. The second stage depends on the chosen sort:
        /// a distance and hook side for Distance, otherwise an intersecting object unless one is
        /// already set. It returns false only when a prompt is cancelled or no object is picked.
        /// </summary>
        internal static bool RunAsMacro(ref NotchNode notchNode, RhinoDoc doc)
        {
            OptionDouble widthOpt = new OptionDouble(notchNode.Width);
            OptionDouble heightOpt = new OptionDouble(notchNode.Height);
            OptionDouble radiusOpt = new OptionDouble(notchNode.SmoothRadius);
            // The flip option starts at the node's current flip value.
            OptionToggle flipOpt = new OptionToggle(notchNode.Flip, "No", "Yes");

            NotchNode.ShapeType shape = notchNode.Shape;
            NotchNode.Sort sort = notchNode.Kind;

            using (GetOption go = new GetOption())
            {
                go.SetCommandPrompt(I18n.Tr("Please select the type of notch to add"));
                // Enum list options are not bound by reference like the numeric options, so sort
                // and shape are read back by index inside the loop.
                int sortOptionIndex = go.AddOptionEnumList("Sort", sort);
                int shapeOptionIndex = go.AddOptionEnumList("Shape", shape);
                go.AddOptionDouble("Width", ref widthOpt);
                go.AddOptionDouble("Height", ref heightOpt);
                go.AddOptionDouble("Radius", ref radiusOpt);
                go.AddOptionToggle("Flip", ref flipOpt);
                go.AcceptNothing(true);

                // Each option click re-prompts; the loop ends on Enter, which yields Nothing, or
                // on any other result.
                while (go.Get() == GetResult.Option)
                {
                    var opt = go.OptionIndex();
                    if (opt == sortOptionIndex)
                    {
                        sort = go.GetSelectedEnumValue<NotchNode.Sort>();
                    }
                    else if (opt == shapeOptionIndex)
                    {
                        shape = go.GetSelectedEnumValue<NotchNode.ShapeType>();
                    }
                }
                if (go.Result() == GetResult.Cancel)
                    return false;

                notchNode.Shape = shape;
                notchNode.Kind = sort;
                notchNode.Width = widthOpt.CurrentValue;
                notchNode.Height = heightOpt.CurrentValue;
                notchNode.SmoothRadius = radiusOpt.CurrentValue;
                notchNode.Flip = flipOpt.CurrentValue;

                if (sort == NotchNode.Sort.Distance)
                {
                    OptionDouble distOpt = new OptionDouble(notchNode.ActualDistance);
                    // The toggle's true state is labelled FromStart and is copied straight into
                    // DistanceFromStart, so measuring from the start is the default.
                    OptionToggle hookedOpt = new OptionToggle(true, "FromEnd", "FromStart");
                    using (GetOption go2 = new GetOption())
                    {
                        go2.SetCommandPrompt(I18n.Tr("Configure the notch node"));
                        go2.AddOptionDouble("Distance", ref distOpt);
                        go2.AddOptionToggle("Hook", ref hookedOpt);
                        go2.AcceptNothing(true);

                        while (go2.Get() == GetResult.Option) ;

                        // The empty loop above keeps the prompt open while the user changes
                        // Distance or Hook; both option values are applied only after Enter.
                        if (go2.Result() == GetResult.Cancel)
                            return false;
                    }

                    notchNode.DistanceFromStart = hookedOpt.CurrentValue;
                    notchNode.ActualDistance = distOpt.CurrentValue;
                }
                else
                {
                    // An intersecting object already set by ToggleIntersections skips the pick
                    // prompt.
                    if (notchNode.IntersectingObject != Guid.Empty)
                        return true;

                    using (CustomGetObject go2 = new CustomGetObject(doc, RunMode.Scripted))
                    {
                        go2.DisablePreSelect();
                        go2.SetCommandPrompt(I18n.Tr("Please select intersecting object"));
                        if (go2.Get() != GetResult.Object)
                            return false;

                        notchNode.IntersectingObject = go2.Obj.Id;
                        // The selection parameter on the picked object is stored as a hint for
                        // locating the intersection.
                        notchNode.IntersectionHint = go2.SelectionParam;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Keeps only curves from the current selection. The first curve becomes the base and the
        /// second the intersecting curve, in the order the selection list returns them.
        /// </summary>
        private RhinoObject CheckTwoLine(RhinoDoc doc, out RhinoObject isectLines)
        {
            var cv = doc.Objects.GetSelectedObjects(false, false);
            var list = new System.Collections.Generic.List<RhinoObject>();

            foreach (var obj in cv)
            {
                if (obj.ObjectType == ObjectType.Curve)
                    list.Add(obj);
            }

            if (list.Count != 2)
            {
                isectLines = null;
                return null;
            }

            isectLines = list[1];
            return list[0];
        }


        /// <summary>
        /// Each point click swaps the base and intersecting roles while the preview redraws the
        /// intersection-based notch, and Enter or a right-click ends the loop. After an odd number
        /// of clicks the node's base ancestor is replaced by the other curve. After an even number,
        /// for example two clicks, the roles are back to the original and nothing is replaced.
        /// </summary>
        private void ToggleIntersections(RhinoDoc doc, NotchNode node, RhinoObject targetObj, RhinoObject isectObj)
        {
            if (isectObj != null)
            {
                RhinoObject isectCurve = isectObj;
                RhinoObject targetCurve = targetObj;
                Color previewColor = NodeSettings.PreviewColor;

                using (GetPoint sp = new GetPoint())
                {
                    sp.SetCommandPrompt(I18n.Tr("Click to swap intersecting and base curve, right click or enter to edit the notch"));
                    sp.DynamicDraw += (sender, e) =>
                    {
                        Curve result = node.CreateIntersectionBasedGeometry(targetCurve.Geometry as Curve, isectCurve.Geometry as Curve, 0.0, node.Flip);
                        e.Display.DrawCurve(result, previewColor);
                        return;
                    };
                    var res = sp.Get();
                    while (res == GetResult.Point)
                    {
                        Utility.Swap(ref isectCurve, ref targetCurve);
                        res = sp.Get();
                    }
                }

                if (targetCurve.Id != targetObj.Id)
                {
                    var oldParam = NodeRegistry.AcquireNode(doc, targetObj);
                    var newParam = NodeRegistry.AcquireNode(doc, isectObj);

                    node.ReplaceAncestorWithoutEvaluation(oldParam, newParam, DependantNode.ReplacementType.Simple);

                    // After a swap the original base becomes the intersecting object, so the line
                    // below stores the correct Id in both cases.
                    isectObj = targetObj;
                }

                node.IntersectingObject = isectObj.Id;
                // This overrides the sort loaded from Settings, although the dialog or the options
                // can still change it afterwards.
                node.Kind = NotchNode.Sort.Intersection;
            }
        }
    }
}
