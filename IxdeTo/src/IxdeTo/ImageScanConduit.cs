/*
 * Draws an image-textured mesh and labelled red dots in Rhino viewports through a display conduit
 * that enables itself when constructed. The image file given to the constructor becomes the bitmap
 * texture of one shared display material. The material's transparency is copied from
 * MaterialTransparency on every draw, so changing the property shows on the next redraw. Normal
 * redraws draw MeshToShow and the dots in PostDrawObjects, while OnDynamicDraw lets a
 * point-picking getter draw a caller-supplied mesh and the same dots while the mouse moves.
 * CalculateBoundingBox adds MeshToShow's box to the view's bounding box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace IxdeTo
{
    public class ImageScanConduit : ZalmedexDisplayConduit, IDisposable
    {
        public Mesh MeshToShow { get; set; }

        private DisplayMaterial m_material;

        /// <summary>
        /// Dots are keyed by their label. AddPoint uses Dictionary.Add, so adding a label that is
        /// already present throws ArgumentException.
        /// </summary>
        private Dictionary<string, Point3d> m_points = new Dictionary<string, Point3d>();
        private Color m_pointsColor = Color.Red;

        public double MaterialTransparency { get; set; }

        public ImageScanConduit(Rhino.RhinoDoc doc, string imageFileName) :
            base(doc)
        {
            Enabled = true;

            m_material = new DisplayMaterial();
            m_material.SetBitmapTexture(imageFileName, true);
        }

        /// <summary>
        /// Only disables the conduit; the material, mesh and points are kept.
        /// </summary>
        public void Dispose()
        {
            Enabled = false;
        }

        public void Toggle(bool enabled)
        {
            Enabled = enabled;
        }

        public void ClearPoints()
        {
            m_points.Clear();
        }

        public void AddPoint(Point3d point, string dotLabel)
        {
            m_points.Add(dotLabel, point);
        }

        protected void DrawDots(DrawEventArgs e)
        {
            // dots
            foreach (KeyValuePair<string, Point3d> kvp in m_points)
            {
                TextDot d = new TextDot(kvp.Key, kvp.Value);
                // The fill and border use m_pointsColor and the text is white.
                e.Display.DrawDot(d, m_pointsColor, Color.White, m_pointsColor);
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!IsValidDoc(e))
                return;

            m_material.Transparency = MaterialTransparency;

            // mesh
            if (MeshToShow != null)
            {
                e.Display.DrawMeshShaded(MeshToShow, m_material);
            }

            DrawDots(e);

            base.PostDrawObjects(e);
        }

        /// <summary>
        /// Unlike PostDrawObjects, this draws the mesh passed in rather than MeshToShow and does
        /// not call a base drawing method.
        /// </summary>
        public void OnDynamicDraw(GetPointDrawEventArgs e, Mesh mesh)
        {
            if (!IsValidDoc(e))
                return;

            m_material.Transparency = MaterialTransparency;
            if (mesh != null)
            {
                e.Display.DrawMeshShaded(mesh, m_material);
            }

            DrawDots(e);
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (!IsValidDoc(e))
                return;

            // mesh
            base.CalculateBoundingBox(e);

            // This runs after the base box, so the mesh extends it. Passing false asks for a fast,
            // not tight, box.
            if (MeshToShow != null)
            {
                e.IncludeBoundingBox(MeshToShow.GetBoundingBox(false));
            }
        }
    }
}
