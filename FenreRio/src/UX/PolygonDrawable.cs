/*
 * Draws a closed, filled polygon on an Eto canvas and keeps it in sync with a Rhino world-space
 * polyline. Draw fills and outlines the canvas points, optionally mapped through a Transform, and
 * draws active grips when selected. DrawFromGeo rebuilds the canvas points from WorldGeometry
 * through a world-to-canvas transform before drawing. ComputeWorldGeometry does the reverse and
 * closes the loop. DrawMask paints the same shape in a single colour taken from the Id.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace FenreRio.UX
{
    public class PolygonDrawable : PolylineDrawable
    {
        #region Rendering
        public override void Draw(Graphics g, Color selectionColor, Transform? trans = null, float? scaledLineWidth = null)
        {
            if (m_points.Count < 2)
                return;
            Color drawColor = Selected ? selectionColor : DrawColor;
            List<PointF> pts = new List<PointF>(m_points);
            // Points are mapped at z = 0 with a Rhino Transform. Without a transform, the stored
            // canvas points are used as they are.
            if (trans != null)
            {
                pts.Clear();
                foreach (PointF pt in m_points)
                {
                    Point3d p = new Point3d(pt.X, pt.Y, 0);
                    p.Transform(trans.Value);
                    pts.Add(new PointF((float)p.X, (float)p.Y));
                }
            }

            Color c = GetFillColor(drawColor);
            IGraphicsPath path = GraphicsPath.Create();
            // Alternate (even-odd) filling leaves areas covered an even number of times unfilled
            // when the outline crosses itself.
            path.FillMode = FillMode.Alternate;
            path.AddLines(pts.ToArray());
            g.FillPath(c, path);
            
            Color color = GetStrokeColor(drawColor);
            // The outline always uses a 0.2 pen width. scaledLineWidth only reaches the grips.
            Pen pen = new Pen(color, 0.2f);


            g.AntiAlias = true;
            g.DrawPolygon(pen, pts.ToArray());

            if (Selected)
            {
                UpdateGrips();
                foreach (GripDrawable grip in Grips.Values)
                {
                    if (grip.Active)
                    {
                        grip.Draw(g, selectionColor, trans, scaledLineWidth);
                    }
                }
            }
        }

        public override void DrawFromGeo(Graphics g, Color selectionColor, Transform xform, double scaleW2C)
        {
            // Min.Y + Diagonal.Y equals Max.Y, so the origin is the box's minimum-X, maximum-Y
            // corner.
            BoundingBox bb = WorldGeometry.GetBoundingBox(false);
            Point3d paintOrigin = bb.Min;
            paintOrigin.Y += bb.Diagonal.Y;
            PolylineCurve geo = WorldGeometry as PolylineCurve;

            Point3d drawOrigin = new Point3d(paintOrigin);
            drawOrigin.Transform(xform);
            Origin = new PointF((float)drawOrigin.X, (float)drawOrigin.Y);

            m_points.Clear();
            //Skip last point since it is the start point
            for (int i = 0; i < geo.PointCount - 1; ++i)
            {
                Point3d pt = geo.Point(i);
                pt.Transform(xform);
                AddPoint((float)pt.X, (float)pt.Y);
            }

            float lw = (float)(LineWidth * scaleW2C);

            // The points are already in canvas space, so no transform is passed again. The line
            // width is LineWidth scaled by scaleW2C, e.g. 2 × 1.5 = 3.
            Draw(g, selectionColor, null, lw);
        }

        public override void DrawMask(Graphics g, Transform? trans, double scaleW2C = 1)
        {
            if (m_points.Count < 2)
                return;
            
            // Fills with the Id taken as an ARGB value and draws no outline, so the shape's pixels
            // carry a colour derived from this drawable's Id.
            Color drawColor = Color.FromArgb(Id);
            List<PointF> pts = new List<PointF>(m_points);
            if (trans != null)
            {
                pts.Clear();
                foreach (PointF pt in m_points)
                {
                    Point3d p = new Point3d(pt.X, pt.Y, 0);
                    p.Transform(trans.Value);
                    pts.Add(new PointF((float)p.X, (float)p.Y));
                }
            }

            IGraphicsPath path = GraphicsPath.Create();
            path.FillMode = FillMode.Alternate;
            path.AddLines(pts.ToArray());
            g.FillPath(drawColor, path);

            if (Selected)
            {
                UpdateGrips();
                foreach (GripDrawable grip in Grips.Values)
                {
                    if (grip.Active)
                    {
                        grip.DrawMask(g, trans, scaleW2C);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Null points from GetPoint are skipped. The first transformed point is appended again to
        /// close the polyline, so at least one point is required.
        /// </summary>
        public override void ComputeWorldGeometry(Transform xform)
        {
            List<Point3d> paintGeo = new List<Point3d>();
            for (int i = 0; i < PointCount; ++i)
            {
                PointF? pt = GetPoint(i);
                if (pt != null)
                {
                    Point3d p = new Point3d(pt.Value.X, pt.Value.Y, 0);
                    p.Transform(xform);
                    paintGeo.Add(p);
                }
            }
            paintGeo.Add(paintGeo[0]);
            PolylineCurve pc = new PolylineCurve(paintGeo);
            WorldGeometry = pc;
        }

        public override void Dispose()
        {
            // Releases this Id from the shared set of used ids.
            s_usedIds.Remove(Id);
        }
    }
}
