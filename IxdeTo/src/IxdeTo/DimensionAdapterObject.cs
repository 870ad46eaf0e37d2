/*
 * Wraps one Rhino annotation so it can be exported as a netDxf entity and previewed on an
 * IGraphics surface. Every member branches on the annotation's runtime type (linear or aligned,
 * angular, radial, ordinate, leader), and the DXF output keeps only X and Y of each point.
 * GetDxfDimension builds the entity, and AddDimStyle then gives that entity a matching style from
 * the DXF document or a new one. New styles are cloned from the DXF document's first style, which
 * CopyDefaultDimStyleToDxfDocument fills from the active Rhino document's first style.
 * RenderOnGraphics maps points through a caller-supplied world-to-viewport function and draws
 * lines, arcs and text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using Rhino;
using Rhino.Geometry;

namespace IxdeTo
{
    /// <summary>
    /// Holds no state besides the wrapped annotation, so each call re-reads the annotation's
    /// current geometry.
    /// </summary>
    public class DimensionAdapterObject
    {
        // A wrapper to interface with:
        // Rhino.Geometry.AnnotationBase: LinearDimension (Rhino.Geometry.Dimension), RadialDimension (Rhino.Geometry.Dimension), Leader
        private AnnotationBase m_annotation;

        public DimensionAdapterObject(AnnotationBase annotation)
        {
            m_annotation = annotation;
        }
 
        public BoundingBox GetBoundingBox(bool accurate)
        {
            return m_annotation.GetBoundingBox(accurate);
        }

        /// <summary>
        /// Maps the wrapped annotation to the matching netDxf dimension kind; leaders and any other
        /// annotation type yield null.
        /// </summary>
        public DimensionType? DimensionType
        {
            get
            {
                if (m_annotation is Rhino.Geometry.LinearDimension linearDimension)
                {
                    return linearDimension.Aligned ? netDxf.Entities.DimensionType.Aligned : netDxf.Entities.DimensionType.Linear;
                }
                else if (m_annotation is AngularDimension)
                {
                    return netDxf.Entities.DimensionType.Angular;
                }
                else if (m_annotation is Rhino.Geometry.RadialDimension)
                {
                    return netDxf.Entities.DimensionType.Radius;
                }
                else if (m_annotation is Rhino.Geometry.OrdinateDimension)
                {
                    return netDxf.Entities.DimensionType.Ordinate;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns null for annotation types not matched below, and for angular or radial
        /// dimensions whose radius is within 0.01 of zero, so callers must check the result.
        /// </summary>
        public EntityObject GetDxfDimension()
        {
            EntityObject dxfDimension = null;
            if (m_annotation is Rhino.Geometry.LinearDimension linearDimension)
            {
                // Only the first four points are used: p1 and p2 become the DXF reference points,
                // and p3 to p4 gives the dimension line's direction.
                linearDimension.Get3dPoints(out Point3d p1, out Point3d p2, out Point3d p3, out Point3d p4, out _, out _);

                // The offset passed to netDxf is the distance between the midpoint of p1-p2 and
                // the midpoint of p3-p4.
                Point2d medPoint1 = new Point2d((p2.X + p1.X) * 0.5, (p2.Y + p1.Y) * 0.5);
                Point2d medPoint2 = new Point2d((p3.X + p4.X) * 0.5, (p3.Y + p4.Y) * 0.5);

                // Both angles are in degrees from Atan2, so they lie in (-180, 180].
                double rotation = Math.Atan2(p4.Y - p3.Y, p4.X - p3.X) * 180 / Math.PI;
                double vectorRotation = Math.Atan2(p1.Y - p3.Y, p1.X - p3.X) * 180 / Math.PI;

                // Picks the side of the offset. Example: p1=(0,0), p2=(10,0), p3=(0,5), p4=(10,5)
                // gives midpoints (5,0) and (5,5), offset 5, rotation 0, and p3.Y > p1.Y, so the
                // sign is +1 and the offset is +5.
                int vecxCorrection = (p3.Y > p1.Y || (rotation <= 0 && p3.X > p1.X) || (rotation > 0 && vectorRotation <= 0)) ? 1 : -1;

                if (linearDimension.Aligned)
                {
                    dxfDimension = new AlignedDimension(new netDxf.Vector2(p1.X, p1.Y), new netDxf.Vector2(p2.X, p2.Y), medPoint1.DistanceTo(medPoint2)* vecxCorrection);
                }
                else
                {
                    // A non-aligned linear dimension also receives the p3-to-p4 rotation in
                    // degrees, so it measures along that direction.
                    dxfDimension = new netDxf.Entities.LinearDimension(new netDxf.Vector2(p1.X, p1.Y), new netDxf.Vector2(p2.X, p2.Y), medPoint1.DistanceTo(medPoint2)* vecxCorrection, rotation);
                }
            }
            else if (m_annotation is AngularDimension angularDimension)
            {
                angularDimension.Get3dPoints(out Point3d center, out Point3d defPoint1, out Point3d defPoint2, out Point3d arrow1, out _, out _, out _);

                // The radius is the distance from the center to the first arrow point, narrowed to
                // float for the netDxf constructor.
                float radius = (float)center.DistanceTo(arrow1); // The distance of the centerpoint to cornerpoint
                // An absolute tolerance of 0.01 model units; a degenerate arc is logged and yields
                // null instead of an entity.
                if (Rhino.RhinoMath.EpsilonEquals(radius, 0, 0.01))
                {
                    Logger.Error("Tried to create an angular dimension with radius equal to zero.");
                    return null;
                }

                dxfDimension = new Angular3PointDimension(new netDxf.Vector2(center.X, center.Y), new netDxf.Vector2(defPoint1.X, defPoint1.Y), new netDxf.Vector2(defPoint2.X, defPoint2.Y), radius);
            }
            else if (m_annotation is Rhino.Geometry.RadialDimension radialDimension)
            {
                radialDimension.Get3dPoints(out Point3d center, out Point3d strtLine, out Point3d endLine, out _);

                // The degenerate check uses the distance between the two line points, not the
                // distance to the center.
                if (RhinoMath.EpsilonEquals(strtLine.DistanceTo(endLine), 0, 0.01))
                {
                    Logger.Error("Tried to create a radial dimension with radius equal to zero.");
                    return null;
                }

                dxfDimension = new netDxf.Entities.RadialDimension(new netDxf.Vector2(center.X, center.Y), new netDxf.Vector2(strtLine.X, strtLine.Y));
            }
            else if(m_annotation is Rhino.Geometry.OrdinateDimension ordinateDimension)
            {
                ordinateDimension.Get3dPoints(out Point3d defPoint3D , out Point3d kinkPoint3D1, out _, out Point3d kinkPoint3D2, out _);

                // If the two kink points share X within 0.1, the X axis is chosen; otherwise Y.
                OrdinateDimensionAxis ordinateDimension3DAxis = RhinoMath.EpsilonEquals(kinkPoint3D1.X, kinkPoint3D2.X, 0.1) ? OrdinateDimensionAxis.X : OrdinateDimensionAxis.Y;
                // The sign follows the order of the kink points along the other coordinate.
                // Example: kinks (3,1) and (3,4) give axis X, and since 1 < 4 the sign is +1.
                int literVecAxis = 1;
                if (ordinateDimension3DAxis == OrdinateDimensionAxis.X)
                {
                    literVecAxis = (kinkPoint3D1.Y < kinkPoint3D2.Y) ? 1 : -1;
                }
                else
                {
                    literVecAxis = (kinkPoint3D1.X < kinkPoint3D2.X) ? 1 : -1;
                }
                // DefPoint is in plane coordinates, so Plane.PointAt turns it into a world point
                // before X and Y are taken.
                Point3d featurePoint3D = ordinateDimension.Plane.PointAt(ordinateDimension.DefPoint.X, ordinateDimension.DefPoint.Y);
                // The length argument is six text heights with the sign above; a text height of
                // 2.5 and sign -1 give -15.
                dxfDimension = new netDxf.Entities.OrdinateDimension(new netDxf.Vector2(defPoint3D.X, defPoint3D.Y), new netDxf.Vector2(featurePoint3D.X, featurePoint3D.Y), ordinateDimension.TextHeight * 6 * literVecAxis, ordinateDimension3DAxis);
            }
            else if (m_annotation is Rhino.Geometry.Leader leader)
            {
                Point3d[] leadPoints = leader.Points3D;
                Vector2[] leadPointVector2 = new netDxf.Vector2[leadPoints.Length];
                for (int i = 0; i < leadPoints.Length; i++)
                {
                    leadPointVector2[i] = new netDxf.Vector2(leadPoints[i].X, leadPoints[i].Y);
                }
                // Only the Straight style maps to straight segments; every other Rhino leader
                // style is exported as a spline.
                LeaderPathType leaderPathType = LeaderPathType.Spline;
                if (leader.LeaderCurveStyle == Rhino.DocObjects.DimensionStyle.LeaderCurveStyle.Straight)
                {
                    leaderPathType = LeaderPathType.StraightLineSegements;
                }

                netDxf.Entities.Leader dxfleader = new netDxf.Entities.Leader(leader.PlainText, leadPointVector2)
                {
                    PathType = leaderPathType,
                };
                // netDxf may create either MText or Text as the leader annotation, so each kind is
                // handled separately.
                if (dxfleader.Annotation is MText mText)
                {
                    mText.Height = leader.TextHeight;
                    mText.AttachmentPoint = MTextAttachmentPoint.MiddleLeft;

                }

                if (dxfleader.Annotation is Text text)
                {
                    text.Alignment = netDxf.Entities.TextAlignment.Middle;
                }

                dxfDimension = dxfleader;
            }

            return dxfDimension;
        }

        /// <summary>
        /// Needs an active Rhino document and at least one style in each collection, because
        /// ElementAt(0) throws on an empty sequence. Call it before AddDimStyle so that cloned
        /// styles inherit these sizes.
        /// </summary>
        public void CopyDefaultDimStyleToDxfDocument(netDxf.DxfDocument dxfDoc)
        {
            DimensionStyle defaultDimStyle = dxfDoc.DimensionStyles.ElementAt(0);
            defaultDimStyle.TextHeight = RhinoDoc.ActiveDoc.DimStyles.ElementAt(0).TextHeight;
            defaultDimStyle.ArrowSize = RhinoDoc.ActiveDoc.DimStyles.ElementAt(0).ArrowLength;
            defaultDimStyle.CenterMarkSize = RhinoDoc.ActiveDoc.DimStyles.ElementAt(0).CentermarkSize;
        }

        /// <summary>
        /// Leaders are not Rhino Dimensions, so for them this returns at once and no style is
        /// assigned.
        /// </summary>
        public void AddDimStyle(netDxf.DxfDocument dxfDoc, EntityObject dxfDimension)
        {
            if (!(m_annotation is Rhino.Geometry.Dimension))
            {
                return;
            }

            bool doesStyleExist = false;
            int styleIndex = 0;

            // The styles are searched in order, and the first one whose text height, arrow size
            // and center mark size all equal the annotation's (exact double equality) is reused.
            List<DimensionStyle> dimensionStyles = dxfDoc.DimensionStyles.ToList();
            for (; styleIndex < dimensionStyles.Count; ++styleIndex)
            {
                if (dimensionStyles[styleIndex].TextHeight == m_annotation.TextHeight && dimensionStyles[styleIndex].ArrowSize == ((Rhino.Geometry.Dimension)m_annotation).ArrowSize && dimensionStyles[styleIndex].CenterMarkSize == ((Rhino.Geometry.Dimension)m_annotation).CentermarkSize)
                {
                    doesStyleExist = true;
                    break;
                }
            }

            DimensionStyle dimStyle = null;
            if (doesStyleExist)
            {
                dimStyle = dimensionStyles[styleIndex];
            }
            else
            {
                // The clone is named from the style count; with 3 styles it becomes "Dimension
                // Style 3".
                dimStyle = (DimensionStyle)dimensionStyles[0].Clone($"Dimension Style {dimensionStyles.Count}");
                dimStyle.TextHeight = m_annotation.TextHeight;
                dimStyle.ArrowSize = ((Rhino.Geometry.Dimension)m_annotation).ArrowSize;
                dimStyle.CenterMarkSize = ((Rhino.Geometry.Dimension)m_annotation).CentermarkSize;
                dxfDoc.DimensionStyles.Add(dimStyle);
            }

            if (dxfDimension is netDxf.Entities.Dimension dxfDim)
            {
                dxfDim.Style = dimStyle;
            }
            else
            {
                (dxfDimension as netDxf.Entities.Leader).Style = dimStyle;

            }
        }

        /// <summary>
        /// scale multiplies world lengths (font height, arc size) to viewport size. penColor is
        /// used for geometry and txtColor for measurement text, while leader text is always black.
        /// </summary>
        internal void RenderOnGraphics(IGraphics g, Func<double, double, PointAdapter> ViewportTransform, float scale, Color txtColor, Color penColor)
        {
            // Applied to each plane-relative 2D point below before viewport mapping; leader points
            // are already 3D and skip it.
            Transform changetToWorldAxis = Transform.ChangeBasis(m_annotation.Plane, Plane.WorldXY);
            PenAdapter redPen = new PenAdapter(penColor);
            FontAdapter txtFont = new FontAdapter("Arial", (float)m_annotation.TextHeight * scale);

            // Measurement text is drawn for every type except leaders, which draw their own text
            // at the end of their path.
            if (!(m_annotation is Rhino.Geometry.Leader))
            {
                BoundingBox annotationBoundingBox = m_annotation.GetBoundingBox(false);
                var center = annotationBoundingBox.Center;
                // Subtracting (0, -TextHeight, 0) raises the point by one text height; center
                // (5,5) with height 2 becomes (5,7).
                center -= new Vector3d(0, -m_annotation.TextHeight, 0);
                PointAdapter center_pt = ViewportTransform(center.X, center.Y);
                g.DrawString(Utility.GetTextString(m_annotation), txtFont, txtColor, center_pt.X, center_pt.Y);
            }

            if (m_annotation is Rhino.Geometry.LinearDimension linearDimension)
            {
                Point2d arrowEdt1 = linearDimension.Arrowhead1End;
                Point2d arrowEdt2 = linearDimension.Arrowhead2End;
                Point2d exln1 = linearDimension.ExtensionLine1End;
                Point2d exln2 = linearDimension.ExtensionLine2End;

                arrowEdt1.Transform(changetToWorldAxis);
                arrowEdt2.Transform(changetToWorldAxis);
                exln1.Transform(changetToWorldAxis);
                exln2.Transform(changetToWorldAxis);

                PointAdapter pt_0_render = ViewportTransform(arrowEdt1.X, arrowEdt1.Y);
                PointAdapter pt_1_render = ViewportTransform(arrowEdt2.X, arrowEdt2.Y);
                PointAdapter pt_2_render = ViewportTransform(exln1.X, exln1.Y);
                PointAdapter pt_3_render = ViewportTransform(exln2.X, exln2.Y);

                // Draws the dimension line between the arrow tips, then an extension line from
                // each extension end to its arrow tip.
                g.DrawLine(redPen, pt_0_render, pt_1_render);
                g.DrawLine(redPen, pt_2_render, pt_0_render);
                g.DrawLine(redPen, pt_3_render, pt_1_render);
            }

            if (m_annotation is AngularDimension angularDimension)
            {
                Point2d centerPoint = angularDimension.CenterPoint;
                Point2d arrowPoint1 = angularDimension.ArrowPoint1;
                Point2d arrowPoint2 = angularDimension.ArrowPoint2;
                Point2d defPoint1 = angularDimension.DefPoint1;
                Point2d defPoint2 = angularDimension.DefPoint2;

                centerPoint.Transform(changetToWorldAxis);
                arrowPoint1.Transform(changetToWorldAxis);
                arrowPoint2.Transform(changetToWorldAxis);
                defPoint1.Transform(changetToWorldAxis);
                defPoint2.Transform(changetToWorldAxis);

                // The arc radius is the center-to-first-arrow distance, and both angles are in
                // degrees.
                float radius = (float)centerPoint.DistanceTo(arrowPoint1);
                float beginAngle = (float)(180 * Math.Atan2(arrowPoint1.Y - centerPoint.Y, arrowPoint1.X - centerPoint.X) / Math.PI);
                float endAngle = (float)(180 * Math.Atan2(arrowPoint2.Y - centerPoint.Y, arrowPoint2.X - centerPoint.X) / Math.PI);

                // The arc's bounding square starts at the world corner (cx - r, cy + r) and spans
                // 2r in world units times scale.
                PointAdapter arcPoint = ViewportTransform(centerPoint.X - radius, centerPoint.Y + radius);
                float arcWidth = 2 * radius * scale;
                float arcHeight = 2 * radius * scale;
                // The start angle is negated and the sweep is begin minus end; begin 0 and end 90
                // give start 0 and sweep -90.
                g.DrawArc(redPen, arcPoint.X, arcPoint.Y, arcWidth, arcHeight, -beginAngle, beginAngle - endAngle);

                PointAdapter pt_0_render = ViewportTransform(defPoint1.X, defPoint1.Y);
                PointAdapter pt_1_render = ViewportTransform(arrowPoint1.X, arrowPoint1.Y);
                g.DrawLine(redPen, pt_0_render, pt_1_render);

                PointAdapter pt_2_render = ViewportTransform(defPoint2.X, defPoint2.Y);
                PointAdapter pt_3_render = ViewportTransform(arrowPoint2.X, arrowPoint2.Y);
                g.DrawLine(redPen, pt_2_render, pt_3_render);

            }

            if (m_annotation is Rhino.Geometry.RadialDimension radialDimension)
            {
                Point2d centerPoint = radialDimension.CenterPoint;
                Point2d radiusPoint = radialDimension.RadiusPoint;
                Point2d dimlinePoint = radialDimension.DimlinePoint;

                centerPoint.Transform(changetToWorldAxis);
                radiusPoint.Transform(changetToWorldAxis);
                dimlinePoint.Transform(changetToWorldAxis);

                // The half size lets the two strokes below form a cross whose full width equals
                // CentermarkSize.
                double cntMark = radialDimension.CentermarkSize / 2;

                PointAdapter pt_0_render = ViewportTransform(centerPoint.X, centerPoint.Y - cntMark);
                PointAdapter pt_1_render = ViewportTransform(centerPoint.X, centerPoint.Y + cntMark);
                g.DrawLine(redPen, pt_0_render, pt_1_render);

                PointAdapter pt_2_render = ViewportTransform(centerPoint.X - cntMark, centerPoint.Y);
                PointAdapter pt_3_render = ViewportTransform(centerPoint.X + cntMark, centerPoint.Y);
                g.DrawLine(redPen, pt_2_render, pt_3_render);

                PointAdapter pt_4_render = ViewportTransform(radiusPoint.X, radiusPoint.Y);
                PointAdapter pt_5_render = ViewportTransform(dimlinePoint.X, dimlinePoint.Y);
                // The radius line runs from the dimension line point to the point on the circle.
                g.DrawLine(redPen, pt_5_render, pt_4_render);
            }

            if (m_annotation is Rhino.Geometry.OrdinateDimension ordinateDimension)
            {
                var definitionPoint = ordinateDimension.DefPoint;
                var definitionPoint1 = ordinateDimension.KinkPoint1;
                var definitionPoint2 = ordinateDimension.KinkPoint2;

                definitionPoint.Transform(changetToWorldAxis);
                definitionPoint1.Transform(changetToWorldAxis);
                definitionPoint2.Transform(changetToWorldAxis);

                PointAdapter definitionPoint_render_pt = ViewportTransform(definitionPoint.X, definitionPoint.Y);
                PointAdapter definitionPoint1_render_pt = ViewportTransform(definitionPoint1.X, definitionPoint1.Y);
                PointAdapter definitionPoint2_render_pt = ViewportTransform(definitionPoint2.X, definitionPoint2.Y);
                // Two segments are drawn: definition point to the second kink, then first kink to
                // second kink.
                g.DrawLine(redPen, definitionPoint_render_pt, definitionPoint2_render_pt);
                g.DrawLine(redPen, definitionPoint1_render_pt, definitionPoint2_render_pt);
            }

            if (m_annotation is Rhino.Geometry.Leader leader)
            {
                Point3d[] leadPoints = leader.Points3D;
                PointAdapter[] leadPoints_render = new PointAdapter[leadPoints.Length];
                for (int i = 0; i < leadPoints.Length; i++)
                {
                    leadPoints_render[i] = ViewportTransform(leadPoints[i].X, leadPoints[i].Y);
                }
                // Only Straight and Spline styles draw a path; any other style draws just the
                // text.
                if (leader.LeaderCurveStyle == Rhino.DocObjects.DimensionStyle.LeaderCurveStyle.Straight)
                {
                    g.DrawLines(redPen, leadPoints_render);
                }
                else if (leader.LeaderCurveStyle == Rhino.DocObjects.DimensionStyle.LeaderCurveStyle.Spline)
                {
                    g.DrawCurve(redPen, leadPoints_render);
                }

                // The leader text is anchored at the last leader point.
                Point3d txtLocation = leadPoints[leadPoints.Length - 1];
                PointAdapter txtLocation_render = ViewportTransform(txtLocation.X, txtLocation.Y);
                g.DrawString(leader.PlainText, txtFont, System.Drawing.Color.Black, txtLocation_render.X, txtLocation_render.Y);
            }
        }
    }
}
