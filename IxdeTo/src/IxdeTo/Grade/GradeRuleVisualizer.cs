/*
 * Draws a preview of the grade anchor rule attached to a curve node into a Rhino display pipeline.
 * DrawRule resolves a processor when none is passed, looks up the rule's grade center, stops if it
 * is gone, then picks one of five private drawers by the rule's runtime type. Each drawer reads
 * the node's cached curve and adds points, arrows, labels, curves or boxes, colored by the center
 * or by a fixed color. The static constructor replaces the field defaults with pixel-scaled values
 * before any drawing, so marker and text sizes follow display scaling. SetColorFromAnchorMode is a
 * standalone helper that maps an anchor mode to a color.
 */
namespace IxdeTo.Grade
{
    using Rhino.Display;
    using System.Drawing;
    using Rhino.Geometry;
    using System.Collections.Generic;

    public static class GradeRuleVisualizer
    {
        private static readonly double ArrowHeadSize = 0.05;
        private static readonly int PointRadius = 3;
        private static readonly int CenterFontSize = 15;

        /// <summary>
        /// Runs once before the class is first used and overwrites the initializer values, so
        /// PointRadius and CenterFontSize are scaled pixel sizes rather than the raw 3 and 15.
        /// </summary>
        static GradeRuleVisualizer()
        {
            ArrowHeadSize = 0.05;
            PointRadius = Utility.ScalePixels(3);
            CenterFontSize = Utility.ScalePixels(15);
        }

        public static void DrawRule(GradeProcessor proc, BaseCurveNode node, DisplayPipeline display)
        {
            Color mainCrvColor = Color.AntiqueWhite;

            // A null processor is resolved from the node's document id, so callers without one can
            // still draw.
            if (proc == null)
            {
                proc = GradeProcessor.FromDocId(node.DocId);
            }

            GradeAnchorRule anchorRule = node.AnchorRule;

            // The center is looked up for every rule type before dispatch, so a missing center
            // suppresses drawing even for the margin and lock-distance rules, whose drawers never
            // use it.
            GradeCenter center = proc.GetCenter(node, anchorRule.Center);
            if (center == null)
            {
                // Grade center have been deleted
                return;
            }
            Curve crv = node.GetCachedCurve("");
            // Rule types that match none of these branches draw nothing.
            if (anchorRule is SimpleAnchorRule anchorRuleSimple)
            {
                DrawSimpleRule(anchorRuleSimple, center, crv, display);
            }
            else if (anchorRule is MultipleCenterRule anchorRuleMultiCenter)
            {
                DrawMultiCenter(anchorRuleMultiCenter, proc, node, display);
            }
            else if (anchorRule is GradeLikeMarginRule anchorRuleLikeMargin)
            {
                DrawLikeMargin(anchorRuleLikeMargin, node, display, mainCrvColor);
            }
            else if (anchorRule is LockDistanceAnchorRule anchorRuleLockDistance)
            {
                DrawLockDistance(anchorRuleLockDistance, node, display, mainCrvColor);
            }
            else if (anchorRule is AoEAnchorRule anchorRuleAoE)
            {
                DrawAoERule(anchorRuleAoE, node, proc, display);
            }
        }

        private static void DrawSimpleRule(SimpleAnchorRule simpleAnchor, GradeCenter center, Curve crv, DisplayPipeline display)
        {
            Color cenColor = center.Color;

            List<GradeAnchorPoint> anchorPoints = simpleAnchor.AnchorPoints;
            // With zero or one anchor point a single label is drawn. With none it sits at half the
            // curve's length. With one, the anchor's normalized parameter is mapped into the curve
            // domain, e.g. NormalParam 0.25 on domain [2, 6] gives t = 3.
            if (anchorPoints.Count <= 1)
            {
                Point3d param = crv.PointAtNormalizedLength(0.5);
                if (anchorPoints.Count == 1)
                {
                    param = crv.PointAt(crv.Domain.ParameterAt(anchorPoints[0].NormalParam));
                }
                Line dir = new Line(center.Position, param);
                Vector3d unitPos = dir.Direction;
                // The label is placed one model unit beyond the point, along the direction from
                // the center to the point, so it sits on the side away from the center.
                unitPos.Unitize();

                display.DrawPoint(param, cenColor);
                string cenName = center.LocalizedName;
                // The percentage is only appended when the scale is not 1, e.g. ScaleAmount 1.05
                // adds " 105%".
                if (anchorPoints.Count == 1 && anchorPoints[0].ScaleAmount != 1)
                {
                    cenName += " " + (anchorPoints[0].ScaleAmount * 100).ToString("F0") + "%";
                }
                display.Draw2dText(cenName, cenColor, param + unitPos, false, CenterFontSize);

                display.DrawCurve(crv, cenColor, Utility.ScalePixels(3));
                return;
            }
            // With several anchor points each gets a control-point marker and a label that always
            // shows the percentage, even at 100%. The curve is drawn inside the loop, once per
            // anchor point.
            foreach (var anchorPoint in anchorPoints)
            {
                Point3d param = crv.PointAt(crv.Domain.ParameterAt(anchorPoint.NormalParam));
                Line dir = new Line(center.Position, param);
                Vector3d unitPos = dir.Direction;
                unitPos.Unitize();

                cenColor = center.Color;
                display.DrawPoint(param, PointStyle.ControlPoint, PointRadius, cenColor);
                string cenName = center.LocalizedName;

                cenName += " " + (anchorPoint.ScaleAmount * 100).ToString("F0") + "%";
                display.Draw2dText(cenName, cenColor, param + unitPos, false, CenterFontSize);
                display.DrawCurve(crv, cenColor, Utility.ScalePixels(3));
            }
        }

        private static void DrawMultiCenter(MultipleCenterRule multiCenterRule, GradeProcessor proc, BaseCurveNode node, DisplayPipeline display)
        {
            Color cenColor = Color.ForestGreen;
            Curve crv = node.GetCachedCurve("");
            // Each pair maps an anchor point on this curve to the id of the center that drives it.
            // Pairs whose center can no longer be found are skipped, and the rest are still drawn.
            foreach (var mostPair in multiCenterRule.AnchorCenterPairs)
            {
                GradeAnchorPoint anchorPoint = mostPair.Key;
                GradeCenter anchorCenter = proc.GetCenter(node, mostPair.Value);
                if (anchorCenter == null)
                {
                    continue;
                }

                Point3d param = crv.PointAt(crv.Domain.ParameterAt(anchorPoint.NormalParam));
                Line dir = new Line(anchorCenter.Position, param);
                Vector3d unitPos = dir.Direction;
                unitPos.Unitize();

                cenColor = anchorCenter.Color;
                display.DrawPoint(param, PointStyle.ControlPoint, PointRadius, cenColor);

                // The arrow runs from the center to the anchor point. The center marker is 1.5
                // times the anchor marker, truncated to an int, e.g. a scaled radius of 3 gives 4.
                display.DrawArrow(dir, cenColor);
                display.DrawPoint(anchorCenter.Position, PointStyle.ControlPoint, (int)(PointRadius * 1.5), cenColor);

                string centerText = anchorCenter.LocalizedName;
                if (anchorPoint.ScaleAmount != 1)
                {
                    centerText += " " + (anchorPoint.ScaleAmount * 100).ToString("F0") + "%";
                }
                display.Draw2dText(centerText, cenColor, param + unitPos, false, CenterFontSize);
            }
        }
        private static void DrawLikeMargin(GradeLikeMarginRule gradeLikeMargin, BaseCurveNode node, DisplayPipeline display, Color masterCrvColor)
        {
            Color cenColor = Color.Cyan;
            System.Guid masterCurveId = gradeLikeMargin.MasterCurveId;
            // The master curve is found by id in the node registry. If it has been removed,
            // nothing is drawn.
            PatternNode master = NodeRegistry.Get(node.DocId, masterCurveId);
            if (master == null)
            {
                return;
            }
            Curve crv = node.GetCachedCurve("");
            Curve template = master.GetCachedCurve("");
            // The master curve is trimmed to the rule's stored range only when the rule says the
            // two curves need it. The trimmed or untrimmed template is what gets drawn and
            // sampled.
            if (gradeLikeMargin.NeedToTrim(template, crv))
            {
                template = template.Trim(gradeLikeMargin.TrimLow, gradeLikeMargin.TrimHigh);
            }
            display.DrawCurve(template, masterCrvColor, Utility.ScalePixels(3));
            List<Line> lines;
            if (Curve.DoDirectionsMatch(template, crv))
            {
                lines = GenerateGradeLikeMarginHelper(template, crv);
            }
            else
            {
                // When the directions differ, a duplicate is reversed so that matching samples
                // pair up start to start. The duplicate leaves the master's cached curve
                // untouched.
                Curve temp = template.DuplicateCurve();
                temp.Reverse();
                lines = GenerateGradeLikeMarginHelper(temp, crv);
            }
            // Each arrow points from a template sample to the matching sample on this node's
            // curve.
            foreach (var line in lines)
            {
                display.DrawArrow(line, cenColor);
                display.DrawPoint(line.From, cenColor);
            }
        }

        private static void DrawLockDistance(LockDistanceAnchorRule lockDistanceRule, BaseCurveNode node, DisplayPipeline display, Color masterCrvColor)
        {
            Color cenColor = Color.DarkCyan;
            System.Guid masterCurveId = lockDistanceRule.LockingId;
            PatternNode master = NodeRegistry.Get(node.DocId, masterCurveId);
            if (master == null)
            {
                return;
            }
            Curve crv = node.GetCachedCurve("");
            Curve lockMasterCrv = master.GetCachedCurve("");
            // AnchorPoints[1] is read on this node's curve and AnchorPoints[0] on the locking
            // master curve, so the rule needs at least two anchor points. The arrow goes from the
            // master point to this curve's point.
            double t2 = crv.Domain.ParameterAt(lockDistanceRule.AnchorPoints[1].NormalParam);
            var secondPoint = crv.PointAt(t2);
            double t1 = lockMasterCrv.Domain.ParameterAt(lockDistanceRule.AnchorPoints[0].NormalParam);
            var firstPoint = lockMasterCrv.PointAt(t1);
            display.DrawCurve(lockMasterCrv, masterCrvColor, Utility.ScalePixels(3));
            display.DrawArrow(new Line(firstPoint, secondPoint), cenColor);
            display.DrawPoint(secondPoint, PointStyle.ControlPoint, PointRadius, cenColor);
            display.DrawPoint(firstPoint, PointStyle.ControlPoint, PointRadius, cenColor);
        }

        /// <summary>
        /// Samples both curves at the same count and pairs them by index to build the connector
        /// lines for the like-margin preview.
        /// </summary>
        private static List<Line> GenerateGradeLikeMarginHelper(Curve fst, Curve snd)
        {
            // About one division per 10 units of the shorter curve, with a minimum of 1. For
            // example, lengths 120 and 87 give 87 / 10 = 8 divisions.
            int step = (int)System.Math.Min(fst.GetLength(), snd.GetLength());
            step /= 10;
            step = System.Math.Max(step, 1);
            Point3d[] firstPoints;
            // With ends included, an open curve yields step + 1 points but a closed curve yields
            // step points. The blocks below append the end point to a closed curve's array, so
            // both arrays hold step + 1 points and stay aligned index by index.
            fst.DivideByCount(step, true, out firstPoints);

            Point3d[] secondPoints;
            snd.DivideByCount(step, true, out secondPoints);
            if (fst.IsClosed)
            {
                var temp = new Point3d[step + 1];
                firstPoints.CopyTo(temp, 0);
                temp[step] = fst.PointAtEnd;
                firstPoints = temp;
            }
            if (snd.IsClosed)
            {
                var temp = new Point3d[step + 1];
                secondPoints.CopyTo(temp, 0);
                temp[step] = snd.PointAtEnd;
                secondPoints = temp;
            }
            var lines = new List<Line>();
            for (int i = 0; i < firstPoints.Length; ++i)
            {
                // Pairs closer than 1 unit are left out, so stretches where the curves coincide
                // get no arrow.
                if (firstPoints[i].DistanceTo(secondPoints[i]) > 1)
                {
                    lines.Add(new Line(firstPoints[i], secondPoints[i]));
                }
            }
            return lines;
        }

        private static void DrawAoERule(AoEAnchorRule rule, BaseCurveNode node, GradeProcessor proc, DisplayPipeline display)
        {
            // Only an AoE grade center can be drawn here. Any other center type, or a missing one,
            // draws nothing.
            var center = proc.GetCenter(node, rule.Center) as AoEGradeCenter;
            if (center == null)
            {
                return;
            }
            Color mainCrvColor = center.Color;
            var curve = node.GetCachedCurve("");
            Point3d origin = curve.PointAtNormalizedLength(0.5);
            display.DrawPoint(origin, mainCrvColor);
            display.Draw2dText(center.Name, mainCrvColor, origin, false, CenterFontSize);
            // The area is shown as its bounding box outline, followed by one separator curve for
            // each separator center the grade center reports.
            display.DrawBox(center.Area.BoundingBox, mainCrvColor, 1);
            var controlCenters = center.GetSeparatorCenters();
            foreach (var ctrl in controlCenters)
            {
                var line = center.GetSeparatorLine(ctrl);
                display.DrawCurve(line, mainCrvColor, Utility.ScalePixels(3));
            }
        }

        public static Color SetColorFromAnchorMode(AnchorMode mode)
        {
            // The X and Y modes reuse Rhino's grid axis colors. Any other mode value falls to the
            // default preview color.
            switch (mode)
            {
                case AnchorMode.AnchorX:
                return Rhino.ApplicationSettings.AppearanceSettings.GridXAxisLineColor;
                case AnchorMode.AnchorY:
                return Rhino.ApplicationSettings.AppearanceSettings.GridYAxisLineColor;
                default: // AnchorMode.AnchorAll
                return NodeSettings.PreviewColor;
            }
        }
    }
}
