/*
 * Turns a pattern node's parameters into indented YAML text and appends it to a caller-owned
 * StringBuilder. WriteNodeData is the entry point: it writes a "data:" line, picks one branch by
 * the node's runtime type, and hands each field to a small writer. Scalars go through
 * WriteNodeField, which rounds doubles to two decimals. Points and vectors go through WriteCoords,
 * ids through WriteIdListField, and nested lists through the link, cut-start and offset-point
 * writers. Every writer rebuilds its indentation from the shared IndentSpaceCount on each call, so
 * all nesting depends on that one setting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rhino.Geometry;

namespace IxdeTo.PostProcess
{
    internal static class YamlNodeConverter
    {
        /// <summary>
        /// Public and writable, and read afresh on every call, so changing it moves all later
        /// output; with 2, "data:" sits at 4 spaces and fields at 6. It must be at least 1: at 0,
        /// WriteBoundCutStarts and WriteOffsetPoints call Remove(-2) on an empty string and throw
        /// ArgumentOutOfRangeException, and a negative value already throws in the string
        /// constructor.
        /// </summary>
        public static int IndentSpaceCount = 4;

        #region Node types

        /// <summary>
        /// Names of the node kinds. WriteNodeData does not write any of them itself; its output
        /// starts at the "data:" line.
        /// </summary>
        internal const string BaseCurveNodeKey =            "base_curve";
        internal const string AllowanceNodeKey =            "allowance";
        internal const string AnnotationNodeKey =           "annotation";
        internal const string AverageNodeKey =              "average_curve";
        internal const string ChainNodeKey =                "chain";
        internal const string BoundaryNodeKey =             "boundary";
        internal const string ConstrainNodeKey =            "constrained_chain";
        internal const string ConstructionNodeKey =         "construction_line";
        internal const string GimpNodeKey =                 "gimp_line";
        internal const string HatchNodeKey =                "hatch";
        internal const string MarginNodeKey =               "margin";
        internal const string MarkerNodeKey =               "marker";
        internal const string MirrorNodeKey =               "mirrored_line";
        internal const string MultiMirrorNodeKey =          "mirrored_multi-object";
        internal const string NotchNodeKey =                "notch";
        internal const string PrintBoxNodeKey =             "printbox";
        internal const string SizeCodeNodeKey =             "size_code";
        internal const string StabNodeKey =                 "stab_set";
        internal const string StabIntersectionNodeKey =     "stab";
        internal const string SmoothNodeKey =               "smoothed_corner";
        internal const string DecorationNodeKey =           "decoration";
        internal const string TransformNodeKey =            "transformed_line";
        #endregion

        #region Node keys

        /// <summary>
        /// Several keys here are shared by unrelated node types with different meanings. For
        /// example, "height" holds an annotation's Height, a marker's MarkerHeight, a notch's
        /// Height and a size code's ThisNewHeight, so renaming one renames it for all of them.
        /// </summary>
        internal const string OffsetKey =               "offset";
        internal const string SmoothCornersKey =        "smooth_corners";
        internal const string PickedLengthKey =         "picked_normalized_length";
        internal const string HeightKey =               "height";
        internal const string WidthKey =                "width";
        internal const string TextHeightKey =           "text_height";
        internal const string RowCountKey =             "row_count";
        internal const string LogoRowCountKey =         "logo_row_count";
        internal const string PositionKey =             "position";
        internal const string TargetLineKey =           "target_line";
        internal const string UseAlternativeMeanKey =   "use_alternative_mean";
        /// <summary>
        /// Used only by the AverageCurveNode branch, paired with target_line.
        /// </summary>
        internal const string TweenPercentage =         "tween_percent";

        // Chain node
        internal const string LinksKey =                "links";
        /// <summary>
        /// WriteChainNodeFields spells these five link keys as string literals, so editing the
        /// constants here does not change what it writes.
        /// </summary>
        internal const string LinkThisNodeKey =         "link_this_node";
        internal const string LinkPrevNodeKey =         "link_prev_node";
        internal const string LinkPrevIsectIdxKey =     "link_prev_isect_idx";
        internal const string LinkNextNodeKey =         "link_next_node";
        internal const string LinkNextIsectIdxKey =     "link_next_isect_idx";
        
        // Boundary node
        internal const string UpNodesKey =              "up_nodes";
        /// <summary>
        /// WriteChainNodeFields and WriteBoundCutStarts write "links", "up_nodes", "cut_starts" and
        /// the seam keys as literals, while the boundary branch of WriteNodeData uses SeamCurveAKey
        /// and SeamCurveBKey. A rename has to be made in both places to keep the names matching.
        /// </summary>
        internal const string BoundCutStartsKey =       "cut_starts";
        internal const string SeamCurveAKey =           "seam_curve_A";
        internal const string SeamCurveBKey =           "seam_curve_B";
        
        // ConstrainChain node
        internal const string StartIsectObjKey =        "start_isect_obj";
        internal const string StartIsectParamKey =      "start_isect_param";
        internal const string EndIsectObjKey =          "end_isect_obj";
        internal const string EndIsectParamKey =        "end_isect_param";

        // Construction node
        internal const string AngleKey =                "angle";
        internal const string LengthKey =               "length";
        internal const string DistanceFromStartKey =    "distance_from_start";
        internal const string BothSidesKey =            "both_sides";
        internal const string IsectObjKey =             "intersection_object";     
        internal const string IsectHintKey =            "intersection_hint";       
        internal const string KindKey =                 "kind";       
        internal const string DistanceBetweenObjectsKey =  "distance_between_objects";
        internal const string ObjectCountKey =          "object_count";
        internal const string DistanceFromEndKey =      "distance_from_end";
        internal const string FlipKey =                 "flip";
        internal const string UseHalfStartDistanceKey = "use_half_start_end_distance";
        internal const string PatternIdKey =            "pattern_id";

        // Decoration node
        internal const string ScaleXKey =               "scale_x";
        internal const string ScaleYKey =               "scale_y";

        // Gimp node
        internal const string BlendKey =                "blend";

        // Grade point node
        internal const string GradeCenterNameKey =      "grade_center_name";

        // Hatch node
        internal const string ColorKey =                "color";

        // Margin node
        internal const string SmoothKey =               "smooth";
        /// <summary>
        /// WriteOffsetPoints writes "offset_points" and "normalized_parameter" as literals rather
        /// than through these constants.
        /// </summary>
        internal const string OffPointsKey =            "offset_points";
        internal const string NormalParamKey =          "normalized_parameter";

        // Marker node
        internal const string CapFlipKey =              "cap_flip";
        internal const string CapSizeKey =              "cap_size";
        /// <summary>
        /// Shared by the construction line branch (PercentageFromStart) and the mirror branch
        /// (PercentPartialStart).
        /// </summary>
        internal const string StartPercentageKey =      "start_percentage";
        internal const string EndPercentageKey =        "end_percentage";

        // Mirror node
        internal const string MirrorLineIdKey =         "mirror_line";

        // Notch node
        internal const string DistanceKey =             "distance";
        /// <summary>
        /// Holds the notch's DistanceFromStart value, written only for distance-kind notches.
        /// </summary>
        internal const string IsDistanceFromStartKey =  "is_distance_from_start";
        internal const string ShapeKey =                "shape";
        internal const string IsNormalKey =             "is_normal";
        internal const string SmoothRadiusKey =         "smooth_radius";

        // Print box node
        internal const string AnchorPointParamKey =     "anchor_point_param";
        internal const string RotationKey =             "rotation";
        internal const string PrintAreaKey =            "print_area";
        internal const string PrintDateKey =            "print_date";
        internal const string PrintModelNameKey =       "print_model_name";
        internal const string PrintPartNameKey =        "print_part_name";
        internal const string PrintPeripheralKey =      "print_peripheral";
        internal const string PrintSizeKey =            "print_size";
        internal const string ScaleKey =                "scale";
        
        // SizeCode node
        internal const string BoundaryIdKey =           "boundary_base";
        /// <summary>
        /// Holds SizeCodeNode.Mirror.
        /// </summary>
        internal const string IsMirroredKey =           "is_mirrored";

        // Smooth corner node
        internal const string TypeKey =                 "type";
        internal const string CurveAKey =               "curve_A";
        internal const string ParamAKey =               "param_A";
        internal const string DistanceAKey =            "distance_A";
        internal const string CurveBKey =               "curve_B";
        internal const string ParamBKey =               "param_B";
        internal const string DistanceBKey =            "distance_B";

        // Stab node
        internal const string IsectIndexKey =           "intersection_index";
        internal const string RadiusKey =               "radius";

        // StabIsect node
        internal const string OffsetDirectionKey =      "offset_direction";

        // Transform node
        internal const string RotationAngleKey =        "rotation_angle";
        internal const string RotationCenterKey =       "rotation_center";
        internal const string SelectedParamKey =        "selected_param";
        internal const string RotationRefKey =          "rotation_reference_curve";
        internal const string RotationUseStartKey =     "rotation_use_reference_start";
        internal const string TranslationVectorKey =    "translation_vector";

        #endregion

        /// <summary> Writes the data fields and values of the current node into a yaml string </summary>
        internal static void WriteNodeData(StringBuilder sb, PatternNode node, string size)
        {
            // Fixed indent levels: "data:" sits at two steps (8 spaces with the default 4) and
            // every field under it at three (12 spaces), so changing IndentSpaceCount shifts the
            // whole block consistently.
            string Indents = new string(' ', (IndentSpaceCount * 2));
            // Written with a trailing space and a literal "\n", not AppendLine. A node that is
            // null or matches no branch produces only this line, because every "is" test is false.
            sb.Append(Indents + "data: \n");

            // Subtype branches must come before their base types: ConstrainedChainNode before
            // ChainCurveNode, StabNode before MultiObjectNode, since the first matching "is" wins
            // and later branches would never be reached.
            if (node is BaseCurveNode)
            {
                // Three steps, 12 spaces with the default, the same depth WriteNodeField uses for
                // fields.
                string indent = new string(' ', (IndentSpaceCount * 3));
                // The domain is read from the curve cached for the given size, so the written
                // interval can differ between sizes of the same node.
                var BaseNode = node.GetCachedCurve(size);
                // Both ends go through ToInvariantString without the "F2" format that
                // WriteNodeField applies. The pair is separated by ", " with a space, unlike the
                // comma-only form of WriteCoords. An interval from 0 to 12.5 gives "domain: [0,
                // 12.5]".
                sb.AppendLine(indent + $"domain: [{BaseNode.Domain.T0.ToInvariantString()}, {BaseNode.Domain.T1.ToInvariantString()}]");
            }
            else if (node is AllowanceNode allowance)
            {
                // Each call appends one "key: value" line at field depth, so the YAML key order is
                // the order of these calls.
                WriteNodeField(sb, OffsetKey,       allowance.Offset);
                WriteNodeField(sb, SmoothCornersKey, allowance.SmoothCorners);
                WriteNodeField(sb, PickedLengthKey, allowance.PickedNormalizedLength);
            }
            else if (node is AnnotationNode annotation)
            {
                WriteNodeField(sb, HeightKey,       annotation.Height);
                WriteNodeField(sb, WidthKey,        annotation.Width);
                WriteNodeField(sb, TextHeightKey,   annotation.TextHeight);
                WriteNodeField(sb, RowCountKey,     annotation.RowCount);
                WriteNodeField(sb, LogoRowCountKey, annotation.LogoRowCount);
                // Position is split into X, Y and Z and written as a three-element flow list.
                WriteCoords(sb, PositionKey, annotation.Position.X, annotation.Position.Y, annotation.Position.Z);
            }
            else if (node is AverageCurveNode newCurve)
            {
                WriteNodeField(sb, TargetLineKey, newCurve.TargetLineId);
                WriteNodeField(sb, TweenPercentage, newCurve.TweenPercentage);
            }
            else if (node is BoundaryNode newBoundary)
            {
                // Links and up_nodes come first, then the boundary's own scalars, then cut_starts.
                // IsectIndex shares the "intersection_index" key with StabIntersectionNode.
                WriteChainNodeFields(sb, newBoundary);
                WriteNodeField(sb, IsectIndexKey, newBoundary.IsectIndex);
                WriteNodeField(sb, SeamCurveAKey, newBoundary.CurveAId);
                WriteNodeField(sb, SeamCurveBKey, newBoundary.CurveBId);
                // The cut_starts block is written only when there are entries; an empty list
                // leaves no key at all rather than an empty sequence.
                if (newBoundary.CuttingStarts.Count > 0)
                    WriteBoundCutStarts(sb, newBoundary.CuttingStarts);
            }
            else if (node is ConstrainedChainNode newChainNodeConstrained)
            {
                // The constrained chain adds its four start and end intersection fields after the
                // shared chain block.
                WriteChainNodeFields(sb, newChainNodeConstrained);
                WriteNodeField(sb, StartIsectObjKey, newChainNodeConstrained.StartIsectObj);
                WriteNodeField(sb, StartIsectParamKey, newChainNodeConstrained.StartIsectParam);
                WriteNodeField(sb, EndIsectObjKey, newChainNodeConstrained.EndIsectObj);
                WriteNodeField(sb, EndIsectParamKey, newChainNodeConstrained.EndIsectParam);
            }
            else if (node is ChainCurveNode newChainNode)
                WriteChainNodeFields(sb, newChainNode);
            else if (node is ConstructionLineNode newLineConstruction)
            {
                WriteNodeField(sb, AngleKey, newLineConstruction.Angle);
                WriteNodeField(sb, LengthKey, newLineConstruction.Length);
                WriteNodeField(sb, DistanceFromStartKey, newLineConstruction.DistanceFromStart);
                WriteNodeField(sb, BothSidesKey, newLineConstruction.BothSides);
                WriteNodeField(sb, KindKey, newLineConstruction.Kind);
                WriteNodeField(sb, IsectObjKey, newLineConstruction.IntersectingObject);
                WriteNodeField(sb, IsectHintKey, newLineConstruction.IntersectionHint);
                WriteNodeField(sb, StartPercentageKey, newLineConstruction.PercentageFromStart);
            }
            else if (node is DecorationNode newDecoration)
            {
                // The shared multi-object block comes first, then the scales, then pattern_id as a
                // bracketed Guid list.
                WriteMultiNodeFields(sb, newDecoration);
                WriteNodeField(sb, ScaleXKey, newDecoration.ScaleX);
                WriteNodeField(sb, ScaleYKey, newDecoration.ScaleY);
                // pattern_id here is a list from GetPatternId, while the gimp branch writes the
                // same key as one value through ToString.
                WriteIdListField(sb, PatternIdKey, newDecoration.GetPatternId());
            }
            else if (node is GimpNode newGimp)
            {
                WriteNodeField(sb, ScaleXKey, newGimp.ScaleX);
                WriteNodeField(sb, ScaleYKey, newGimp.ScaleY);
                WriteNodeField(sb, DistanceFromEndKey, newGimp.DistanceFromEnd);
                WriteNodeField(sb, DistanceFromStartKey, newGimp.DistanceFromStart);
                WriteNodeField(sb, FlipKey, newGimp.Flip);
                WriteNodeField(sb, BlendKey, newGimp.BlendPatterns);
                // PatternGeometryId is written through ToString under the same key that
                // DecorationNode writes as a list.
                WriteNodeField(sb, PatternIdKey, newGimp.PatternGeometryId);
                WriteNodeField(sb, OffsetKey, newGimp.Offset);
            }
            else if (node is GradePointNode newGradeNode)
                WriteNodeField(sb, GradeCenterNameKey, newGradeNode.CenterName);
            else if (node is HatchNode newHatch)
                WriteNodeField(sb, ColorKey, newHatch.Color);
            else if (node is MarginNode newMargin)
            {
                WriteNodeField(sb, FlipKey, newMargin.Flip);
                WriteNodeField(sb, SmoothKey, newMargin.Smooth);
                // The margin's offset points follow flip and smooth as a sequence nested under
                // offset_points.
                WriteOffsetPoints(sb, newMargin.OffsetPoints);
            }
            else if (node is MarkerNode newMarker)
            {
                WriteNodeField(sb, DistanceFromStartKey,    newMarker.DistanceFromStart);
                WriteNodeField(sb, DistanceFromEndKey,      newMarker.DistanceFromEnd);
                // MarkerHeight and BaselineOffset are stored under the generic "height" and
                // "offset" keys; OffsetFlip goes under "flip" and CapFlip under "cap_flip".
                WriteNodeField(sb, HeightKey,               newMarker.MarkerHeight);
                WriteNodeField(sb, OffsetKey,               newMarker.BaselineOffset);
                WriteNodeField(sb, CapSizeKey,              newMarker.CapSize);
                WriteNodeField(sb, FlipKey,                 newMarker.OffsetFlip);
                WriteNodeField(sb, CapFlipKey,              newMarker.CapFlip);
                WriteNodeField(sb, ShapeKey,                newMarker.Shape);
            }
            else if (node is MirrorNode newMirror)
            {
                WriteNodeField(sb, StartPercentageKey, newMirror.PercentPartialStart);
                WriteNodeField(sb, EndPercentageKey, newMirror.PercentPartialEnd);
                WriteNodeField(sb, MirrorLineIdKey, newMirror.MirrorLine);
            }
            else if (node is MultiObjectMirrorNode newMultiMirror)
            {
                WriteMultiNodeFields(sb, newMultiMirror);
                WriteNodeField(sb, MirrorLineIdKey, newMultiMirror.MirrorLine);
            }
            else if (node is MultiObjectTransfomNode newMulti)
                WriteTransformFields(sb, newMulti);
            else if (node is NotchNode newNotch)
            {
                // Kind is written first, and its enum value also decides below which location
                // fields follow.
                WriteNodeField(sb, KindKey, newNotch.Kind);
                WriteNodeField(sb, ShapeKey, newNotch.Shape);
                WriteNodeField(sb, FlipKey, newNotch.Flip);
                WriteNodeField(sb, WidthKey, newNotch.Width);
                WriteNodeField(sb, HeightKey, newNotch.Height);
                // Only one pair of location fields is written, chosen by Kind: distance-based
                // notches get the distance fields, all others get the intersection object and
                // hint.
                if (newNotch.Kind == NotchNode.Sort.Distance)
                {
                    // For distance notches, DistanceFromStart goes under is_distance_from_start
                    // and ActualDistance under distance.
                    WriteNodeField(sb, IsDistanceFromStartKey, newNotch.DistanceFromStart);
                    WriteNodeField(sb, DistanceKey, newNotch.ActualDistance);
                }
                else
                {
                    WriteNodeField(sb, IsectObjKey, newNotch.IntersectingObject);
                    WriteNodeField(sb, IsectHintKey, newNotch.IntersectionHint);
                }

                // Written whatever the Kind.
                WriteNodeField(sb, IsNormalKey, newNotch.IsNormal);
                WriteNodeField(sb, SmoothRadiusKey, newNotch.SmoothRadius);
            }
            else if (node is PrintBoxNode newPrintBox)
            {
                // ScaleFactor, AnchorPointParam and Rotation go through WriteNodeField, so doubles
                // among them are rounded to two decimals.
                WriteNodeField(sb, ScaleKey, newPrintBox.ScaleFactor);
                WriteNodeField(sb, AnchorPointParamKey, newPrintBox.AnchorPointParam);
                WriteNodeField(sb, RotationKey, newPrintBox.Rotation);
                // PrintBox Distance is a 3D value, so it goes through WriteCoords rather than
                // WriteNodeField.
                WriteCoords(sb, DistanceKey, newPrintBox.Distance.X, newPrintBox.Distance.Y, newPrintBox.Distance.Z);
                // The print text fields go through ToString and are appended without quotes.
                WriteNodeField(sb, PrintModelNameKey, newPrintBox.PrintModelName);
                WriteNodeField(sb, PrintPartNameKey, newPrintBox.PrintPartName);
                WriteNodeField(sb, PrintSizeKey, newPrintBox.PrintSize);
                WriteNodeField(sb, PrintAreaKey, newPrintBox.PrintArea);
                WriteNodeField(sb, PrintPeripheralKey, newPrintBox.PrintPeripheral);
                WriteNodeField(sb, PrintDateKey, newPrintBox.PrintDate);
            }
            else if (node is SizeCodeNode newSizeCode)
            {
                // SizeCodeNode.Distance goes through WriteNodeField under the same "distance" key
                // that PrintBoxNode writes as a coordinate list.
                WriteNodeField(sb, DistanceKey, newSizeCode.Distance);
                WriteNodeField(sb, BoundaryIdKey, newSizeCode.BoundaryId);
                WriteNodeField(sb, FlipKey, newSizeCode.Flip);
                WriteNodeField(sb, HeightKey, newSizeCode.ThisNewHeight);
                WriteNodeField(sb, WidthKey, newSizeCode.ThisNewWidth);
                WriteNodeField(sb, IsMirroredKey, newSizeCode.Mirror);
                WriteNodeField(sb, ScaleKey, newSizeCode.ScaleFactor);
            }
            else if (node is SmoothCornerNode newSmooth)
            {
                // SmoothType is written with ToString, which gives the member name if it is an
                // enum.
                WriteNodeField(sb, TypeKey,     newSmooth.SmoothType);
                WriteNodeField(sb, CurveAKey,   newSmooth.CurveAId);
                WriteNodeField(sb, ParamAKey,   newSmooth.CurveAParam);
                WriteNodeField(sb, DistanceAKey, newSmooth.CurveADistance);
                WriteNodeField(sb, CurveBKey,   newSmooth.CurveBId);
                WriteNodeField(sb, ParamBKey,   newSmooth.CurveBParam);
                WriteNodeField(sb, DistanceBKey, newSmooth.CurveBDistance);
            }
            else if (node is StabIntersectionNode newStabIsect)
            {
                // A single stab at an intersection writes object, index, radius, offset and
                // OffsetDir, but not the multi-object block that StabNode uses.
                WriteNodeField(sb, IsectObjKey,         newStabIsect.IntersectingObject);
                WriteNodeField(sb, IsectIndexKey,       newStabIsect.IsectIndex);
                WriteNodeField(sb, RadiusKey,           newStabIsect.Radius);
                WriteNodeField(sb, OffsetKey,           newStabIsect.Offset);
                WriteNodeField(sb, OffsetDirectionKey,  newStabIsect.OffsetDir);
            }
            else if (node is StabNode newStab)
            {
                // StabNode adds only radius after the nine shared multi-object fields.
                WriteMultiNodeFields(sb, newStab);
                WriteNodeField(sb, RadiusKey, newStab.Radius);
            }
            else if (node is MultiObjectNode newMultiObjectNode)
                WriteMultiNodeFields(sb, newMultiObjectNode);
            else if (node is TransformNode newTrafo)
                WriteTransformFields(sb, newTrafo);
        }

        /// <summary>
        /// Shared by DecorationNode, MultiObjectMirrorNode, StabNode and plain MultiObjectNode. It
        /// writes nine scalar lines in fixed order, and callers append their own fields after them.
        /// </summary>
        private static void WriteMultiNodeFields(StringBuilder sb, MultiObjectNode node)
        {
            WriteNodeField(sb, KindKey,                 node.Kind);
            WriteNodeField(sb, DistanceBetweenObjectsKey,  node.DistanceBetweenObj);
            WriteNodeField(sb, ObjectCountKey,          node.ObjectCount);
            WriteNodeField(sb, DistanceFromStartKey,    node.DistanceFromStart);
            WriteNodeField(sb, DistanceFromEndKey,      node.DistanceFromEnd);
            WriteNodeField(sb, OffsetKey,               node.OffsetValue);
            WriteNodeField(sb, FlipKey,                 node.Flip);
            WriteNodeField(sb, IsectObjKey,             node.IntersectionId);
            WriteNodeField(sb, UseHalfStartDistanceKey, node.HalfStartEndDistance);

        }
        /// <summary>
        /// Writes a links sequence and an up_nodes flow list at field depth. Items are indented 4 *
        /// 4 + 2 = 18 spaces, and the dash line has 16 spaces then "- ", so each key lines up at
        /// column 18. Cut starts and offset points put their dash two columns further left. An
        /// empty Links list leaves "links: " with nothing under it.
        /// </summary>
        private static void WriteChainNodeFields(StringBuilder sb, ChainCurveNode node)
        {
            // Outer indentation
            string IndentOuter = new string(' ', (IndentSpaceCount * 3));
            // Links indentation
            string Indents = new string(' ', (IndentSpaceCount * 4 + 2));
            // Dash
            string Dash = Indents.Remove(Indents.Length-2) + "- ";

            // Writing links
            sb.AppendLine(IndentOuter + "links: ");
            // Each link becomes one YAML sequence item: the first key carries the dash and the
            // other four are aligned under it.
            foreach (var link in node.Core.Links)
            {
                // Link values are interpolated with their default string form, with no invariant
                // formatting.
                sb.AppendLine(Dash +        $"link_this_node: {link.ThisNode}");
                sb.AppendLine(Indents +     $"link_prev_node: {link.PrevNode}");
                sb.AppendLine(Indents +     $"link_prev_isect_idx: {link.PrevIsect}");
                sb.AppendLine(Indents +     $"link_next_node: {link.NextNode}");
                sb.AppendLine(Indents +     $"link_next_isect_idx: {link.NextIsect}");
            }
            // Writing up_nodes
            sb.Append(IndentOuter + "up_nodes: [");
            // The first id is written bare and each later one gets a leading comma, so ids a, b, c
            // give "[a,b,c]" and no up nodes give "[]".
            bool first = true;
            foreach(var up in node.UpNodes)
            {
                if (first)
                    first = false;
                else
                    sb.Append(",");
                // Each entry is written as the result of its Get() call.
                sb.Append(up.Get());
            }
            // Uses "\n" instead of AppendLine, so the line ending here can differ from AppendLine
            // lines on platforms whose newline is not "\n".
            sb.Append("]\n");
        }
        /// <summary>
        /// Writes each cut start as a three-key sequence item at 14 spaces plus "- ". The boundary
        /// branch only calls it with a non-empty list.
        /// </summary>
        private static void WriteBoundCutStarts(StringBuilder sb, List<BoundaryNode.CutStartData> cutStarts)
        {
            string IndentOuter = new string(' ', (IndentSpaceCount * 3));
            // Four steps, so the dash line is two steps minus two spaces plus "- ", e.g. 14 spaces
            // then "- " with the default 4.
            string Indents = new string(' ', (IndentSpaceCount * 4));
            string Dash = Indents.Remove(Indents.Length-2) + "- ";

            // Writing cut starts
            sb.AppendLine(IndentOuter + "cut_starts: ");
            // StartIsectIndex goes under intersection_index, and the two curve ids under
            // seam_curve_A and seam_curve_B.
            foreach (var cutData in cutStarts)
            {
                sb.AppendLine(Dash +        $"intersection_index: {cutData.StartIsectIndex}");
                sb.AppendLine(Indents +     $"seam_curve_A: {cutData.StartCurveA}");
                sb.AppendLine(Indents +     $"seam_curve_B: {cutData.StartCurveB}");
            }
        }
        /// <summary>
        /// Writes each margin offset point as a two-key sequence item: the normalized parameter on
        /// the dash line and its offset aligned beneath it at 16 spaces.
        /// </summary>
        private static void WriteOffsetPoints(StringBuilder sb, List<MarginNode.OffsetPoint> offPts)
        {
            string IndentOuter = new string(' ', (IndentSpaceCount * 3));
            string Indents = new string(' ', (IndentSpaceCount * 4));
            string Dash = Indents.Remove(Indents.Length-2) + "- ";

            sb.AppendLine(IndentOuter + "offset_points:");
            // With no offset points only the "offset_points:" key is written, and it has no value.
            for(int i = 0; i < offPts.Count; i++)
            {
                MarginNode.OffsetPoint off = offPts[i];
                // NormalParam uses ToInvariantString with no format, so it is not cut to two
                // decimals.
                sb.AppendLine(Dash +        $"normalized_parameter: {off.NormalParam.ToInvariantString()}");
                // Offsets are rounded to two decimals, while the normalized parameter above keeps
                // full invariant precision.
                sb.AppendLine(Indents +     $"offset: {off.Offset.ToInvariantString("F2")}");
            }
        }
        /// <summary>
        /// Translation and rotation center are written as coordinate lists; angle, selected
        /// parameter, reference curve id and the start flag are written as scalars.
        /// </summary>
        private static void WriteTransformFields(StringBuilder sb, ITransformLike trafo)
        {
            // Translation components go straight to WriteCoords, so they are not rounded the way
            // the Rotation scalar below is when it is a double.
            WriteCoords(sb, TranslationVectorKey, trafo.Translation.X, trafo.Translation.Y, trafo.Translation.Z);
            WriteNodeField(sb, RotationAngleKey,    trafo.Rotation);
            WriteCoords(sb, RotationCenterKey,      trafo.RotationCenter.X, trafo.RotationCenter.Y, trafo.RotationCenter.Z);
            WriteNodeField(sb, SelectedParamKey,    trafo.SelectedParam);
            WriteNodeField(sb, RotationRefKey,      trafo.RotationRefId);
            WriteNodeField(sb, RotationUseStartKey, trafo.RotationUseStart);
        }
        /// <summary>
        /// Appends one "key: value" line at three indent steps. data must not be null, because
        /// ToString is called on it before the type check. Non-double values use their own
        /// ToString: a bool gives "True" or "False", an int 3 gives "3", and strings are written as
        /// they are, without quotes.
        /// </summary>
        private static void WriteNodeField(StringBuilder sb, string key, object data)
        {
            string Indents = new string(' ', (IndentSpaceCount * 3));
            // Preprocess
            string Writable = data.ToString();

            // Doubles are written with invariant culture and two decimals, e.g. 1.005 may come out
            // as "1.00" or "1.01" depending on binary rounding, and 12.3456 becomes "12.35".
            if (data is double dataAsDouble)
            {
                Writable = dataAsDouble.ToInvariantString("F2");
            }

            // The text after ": " is appended as it stands, with no quoting or escaping.
            sb.AppendLine(Indents + key + ": " + Writable);
        }
        /// <summary>
        /// Writes a Guid list as one flow sequence at field depth.
        /// </summary>
        private static void WriteIdListField(StringBuilder sb, string key, List<Guid> data)
        {
            string Indents = new string(' ', (IndentSpaceCount * 3));
            // Guids are joined with commas and no spaces inside brackets, e.g. "[a,b]", and an
            // empty list gives "[]".
            sb.Append(Indents + key + ": [");
            bool first = true;
            foreach (Guid id in data)
            {
                if (first)
                    first = false;
                else
                    sb.Append(",");
                // Guid.ToString() gives the default hyphenated 36-character form.
                sb.Append(id.ToString());
            }
            // Ends with "\n" rather than AppendLine, like the up_nodes list.
            sb.Append("]\n");
        }
        /// <summary>
        /// Writes one line in the form "key : [x,y,z]" at field depth, with no spaces after the
        /// commas. Each component comes from ToInvariantString without the two-decimal format.
        /// </summary>
        private static void WriteCoords(StringBuilder sb, string key, double x, double y, double z)
        {
            string indent = new string(' ', (IndentSpaceCount * 3));
            // The key is followed by " :" with a space before the colon, unlike the "key: value"
            // form used by the other writers.
            sb.Append($"{indent}{key} : [{x.ToInvariantString()},{y.ToInvariantString()},{z.ToInvariantString()}");
            // The closing bracket and newline are appended separately, with "\n" rather than
            // AppendLine.
            sb.Append("]\n");
        }
    }
}
