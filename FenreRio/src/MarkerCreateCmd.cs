/*
 * Places a single marker on a selected curve. SafeRun creates a MarkerNode on the curve and fills
 * it from stored settings. DrawSingleMarker then picks start and end points along the curve, and
 * the dialog or command-line options adjust the marker before evaluation and registration.
 * StoreSettings and LoadSettings share one set of keys, so values accepted in one run become the
 * defaults for the next. MarkerEditCmd reuses StoreSettings and RunAsMacro.
 */
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [Guid("50a9c027-5c8a-4c0e-9802-c0f2df0435b7")]
    public class MarkerCreateCmd : ExceptionSafeCommand
    {
        static MarkerCreateCmd _instance;
        public MarkerCreateCmd()
        {
            _instance = this;
        }

        public static MarkerCreateCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "J_MarkerCreate";

        //Command settings keys
        private const string HeightKey = "heigth";
        private const string OffsetKey = "offset-value";
        private const string CapSizeKey = "cap-size";
        private const string OffsetFlipKey = "offset-flip";
        private const string CapFlipKey = "cap-flip";
        private const string ShapeKey = "shape";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Pattern", "markerbase.html");

        /// <summary>
        /// Writes every marker property to Settings; Shape is stored as its integer value.
        /// </summary>
        internal void StoreSettings(MarkerNode markerNode)
        {
            Settings.SetDouble(HeightKey, markerNode.MarkerHeight);
            Settings.SetDouble(OffsetKey, markerNode.BaselineOffset);
            Settings.SetDouble(CapSizeKey, markerNode.CapSize);
            Settings.SetBool(OffsetFlipKey, markerNode.OffsetFlip);
            Settings.SetBool(CapFlipKey, markerNode.CapFlip);
            Settings.SetInteger(ShapeKey, (int)markerNode.Shape);
        }

        /// <summary>
        /// Reads the same keys StoreSettings writes. The shape default comes from
        /// NodeSettings.MarkerType, and the integer is cast back to ShapeType.
        /// </summary>
        internal void LoadSettings(MarkerNode markerNode)
        {
            markerNode.MarkerHeight = Settings.GetDouble(HeightKey, 2);
            markerNode.BaselineOffset = Settings.GetDouble(OffsetKey, 0);
            markerNode.CapSize = Settings.GetDouble(CapSizeKey, 2);
            markerNode.OffsetFlip = Settings.GetBool(OffsetFlipKey, true);
            markerNode.CapFlip = Settings.GetBool(CapFlipKey, true);
            markerNode.Shape = (MarkerNode.ShapeType)Settings.GetInteger(ShapeKey, NodeSettings.MarkerType);
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            //Selecting line
            CurveObject lineObj = null;
            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Select the line to apply the marker to"));

                GetResult gr = go.Get();
                if (gr != GetResult.Object)
                    return Result.Cancel;
                else if (gr == GetResult.Object)
                    lineObj = go.Obj as CurveObject;
            }


            MarkerNode markerNode = MarkerNode.Create(NodeRegistry.AcquireNode(doc, lineObj));

            LoadSettings(markerNode);

            GetResult gri = DrawSingleMarker(markerNode, lineObj, doc);

            // Cancel, Enter without a point, or any other non-point result from picking ends the
            // command and removes the new node.
            if (gri != GetResult.Point)
            {
                return Utility.DeleteNodeAndReturnFailure(markerNode, doc);
            }

            if (mode == RunMode.Interactive)
            {
                //UI
                using MarkerDialog dialog = new MarkerDialog(markerNode);
                {
                    dialog.ShowSemiModalEto(doc);
                    // Only an OK result keeps the marker; closing the dialog any other way removes
                    // the node.
                    if (dialog.DialogResult != Eto.Forms.DialogResult.Ok)
                    {
                        return Utility.DeleteNodeAndReturnFailure(markerNode, doc);
                    }
                }
            }
            else if (!RunAsMacro(markerNode))
            {
                return Utility.DeleteNodeAndReturnFailure(markerNode, doc);
            };

            if (!markerNode.EvaluateNode(""))
            {
                return Utility.DeleteNodeAndReturnFailure(markerNode, doc);
            }

            // Reselects the base curve once the marker has evaluated.
            lineObj.Select(true);

            NodeRegistry.RegisterNode(markerNode);
            // Settings are stored only after successful evaluation and registration, so a failed
            // run keeps the previous defaults.
            StoreSettings(markerNode);

            doc.Views.Redraw();
            return Result.Success;
        }
        /// <summary>
        /// Asks for two points constrained to the curve and stores the marker span on markerNode as
        /// arc lengths measured from each end. Returns GetResult.Point on success; otherwise it
        /// returns the result that stopped the picking.
        /// </summary>
        public static GetResult DrawSingleMarker(MarkerNode markerNode, CurveObject lineObj, RhinoDoc doc)
        {
            var baseCurve = lineObj.CurveGeometry;
            double totalLength = baseCurve.GetLength();

            //Main position of the marker

            Point3d startPoint;
            double t0;
            using (GetPoint get = new GetPoint())
            {
                get.SetCommandPrompt(I18n.Tr("Select start point of the marker"));
                get.Constrain(baseCurve);
                get.AcceptNothing();

                GetResult gr = get.Get();
                if (gr != GetResult.Point)
                    return gr;
                startPoint = get.Point();
            }
            // t0 is the curve parameter of the picked start point; the end-point preview uses it
            // before the second pick.
            baseCurve.ClosestPoint(startPoint, out t0);


            //End position of the marker
            int lineWidth = markerNode.ShouldBeHighlighted(null)
                ? Utility.ScalePixels(3)
                : 1;


            Point3d endPoint;
            double t1;
            using (GetPoint get = new GetPoint())
            {
                get.SetCommandPrompt(I18n.Tr("Select end point of the marker"));
                get.Constrain(baseCurve);
                get.AcceptNothing();

                // While the cursor moves, the preview draws the curve's end point and the marker
                // shape between t0 and the cursor's parameter. The shape is drawn 3 scaled pixels
                // wide when the node reports it should be highlighted, and 1 pixel otherwise.
                get.DynamicDraw += (object sender, GetPointDrawEventArgs e) =>
                {
                    endPoint = e.CurrentPoint;
                    baseCurve.ClosestPoint(e.CurrentPoint, out t1, 0.1);

                    e.Display.DrawPoint(baseCurve.PointAtEnd, Color.White);

                    Curve tempCurve = markerNode.CreateShortGeometry(baseCurve, t0, t1);
                    if (tempCurve != null)
                    {
                        e.Display.DrawCurve(tempCurve, markerNode.GetDefaultNodeColor(), lineWidth);
                    }
                };

                GetResult gr = get.Get();
                if (gr == GetResult.Cancel)
                {
                    // Cancel removes the node here before the result is passed back to the caller.
                    Utility.DeleteNodeAndReturnFailure(markerNode, doc);
                }
                if (gr != GetResult.Point)
                    return gr;

                endPoint = get.Point();
            }

            baseCurve.ClosestPoint(endPoint, out t1, 0.1);
            // OrderParameters receives both parameters by reference and can reorder them before
            // the lengths are measured.
            markerNode.OrderParameters(baseCurve, ref t0, ref t1);

            // Both distances are arc lengths. For a curve of length 100 with t0 at length 20 and
            // t1 at length 70, DistanceFromStart is 20 and DistanceFromEnd is 100 − 70 = 30.
            double distFromStart = baseCurve.GetLength(new Interval(baseCurve.Domain.T0, t0));
            double distFromEnd = totalLength - baseCurve.GetLength(new Interval(baseCurve.Domain.T0, t1));

            markerNode.DistanceFromStart = distFromStart;
            markerNode.DistanceFromEnd = distFromEnd;
            return GetResult.Point;
        }

        /// <summary>
        /// Exposes the marker properties as command-line options starting from the node's current
        /// values. It writes them back only if the prompt is not cancelled.
        /// </summary>
        public static bool RunAsMacro(MarkerNode markerNode)
        {
            var off = new OptionDouble(markerNode.BaselineOffset);
            var height = new OptionDouble(markerNode.MarkerHeight);
            var cap = new OptionDouble(markerNode.CapSize);
            var flipOff = new OptionToggle(markerNode.OffsetFlip, "No", "Yes");
            var flipCap = new OptionToggle(markerNode.CapFlip, "No", "Yes");
            var shape = markerNode.Shape;
            using (GetOption get = new GetOption())
            {
                get.AddOptionDouble("BaselineOffset", ref off);
                get.AddOptionDouble("MarkerHeight", ref height);
                get.AddOptionDouble("CapSize", ref cap);
                get.AddOptionToggle("FlipOffset", ref flipOff);
                get.AddOptionToggle("FlipCap", ref flipCap);
                // The enum list option has no value object, so the chosen shape is tracked by
                // comparing the clicked option index with the index returned here.
                var shapeIndex = get.AddOptionEnumList<MarkerNode.ShapeType>("Shape", shape);
                get.AcceptNothing();
                while (get.Get() == GetResult.Option)
                {
                    if (get.OptionIndex() == shapeIndex)
                    {
                        shape = get.GetSelectedEnumValue<MarkerNode.ShapeType>();
                    }
                }
                // Enter (Nothing) accepts; only Cancel returns false and leaves the node
                // unchanged.
                if (get.Result() == GetResult.Cancel)
                    return false;
            }
            markerNode.BaselineOffset = off.CurrentValue;
            markerNode.MarkerHeight = height.CurrentValue;
            markerNode.CapSize = cap.CurrentValue;
            markerNode.OffsetFlip = flipOff.CurrentValue;
            markerNode.CapFlip = flipCap.CurrentValue;
            markerNode.Shape = shape;
            return true;
        }
    }
}
