/*
 * Canvas drawable that shows a single text string anchored at Origin, with one grip for moving it.
 * Draw and DrawMask render the text, either as they are or through a Transform. DrawFromGeo first
 * places Origin from a Rhino Point in WorldGeometry, and ComputeWorldGeometry writes that point
 * back. OnAttributeUpdated copies colour, width, text, font and size from a Processing object when
 * one of those properties changes. UpdateGrips and UpdatePoints tie grip 0 to Origin.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using Rhino.Geometry;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FenreRio.UX
{
    public class TextDrawable : EditableDrawable
    {
        public string Text { get; set; } = "";
        public float FontSize { get; internal set; } = Processing.DefaultFontSize;
        public Font TextFont { get; set; }

        bool m_selected;
        public override bool Selected
        {
            set
            {
                // Deselecting also deselects every grip. Selecting leaves the grips as they are.
                if (!value)
                {
                    foreach (GripDrawable g in Grips.Values)
                        g.Selected = false;
                }
                m_selected = value;
            }
            get => m_selected;
        }

        /// <summary>
        /// The public constructor takes the next id from CanvasDrawable; the internal ones accept
        /// an explicit id.
        /// </summary>
        public TextDrawable() : base(CanvasDrawable.GetNextId())
        {
        }

        internal TextDrawable(int id) : base(id)
        {
        }

        internal TextDrawable(int id, string text, PointF origin, Font font, float fontSize) : base(id)
        {
            Text = text;
            Origin = origin;
            this.TextFont = font;
            this.FontSize = fontSize;
        }

        public override void Draw(Graphics g, Color selectionColor, Transform? trans = null, float? scaledLineWidth = null)
        {
            // PointF.Empty is (0, 0), so text anchored exactly at the canvas origin is not drawn.
            if (Origin == PointF.Empty)
                return;

            // The font size scales by scaledLineWidth / LineWidth. With FontSize 10 and LineWidth
            // 2, DrawFromGeo at scaleW2C 2 passes 4, giving 10 × 4 / 2 = 20.
            float fs = scaledLineWidth == null ? FontSize : FontSize * (float)scaledLineWidth / LineWidth;

            // Only the family of TextFont is used; its style and size are replaced by
            // FontStyle.None and fs.
            Font f = new Font(TextFont.FamilyName, fs, FontStyle.None);

            Color drawColor = Selected ? selectionColor : DrawColor;
            PointF textOrigin = Origin;
            if (trans != null)
            {
                Point3d pt = new Point3d(Origin.X, Origin.Y, 0);
                pt.Transform(trans.Value);
                textOrigin = new PointF((float)pt.X, (float)pt.Y);
            }
            g.DrawText(f, drawColor, textOrigin, Text);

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
            Rhino.Geometry.Point pt = WorldGeometry as Rhino.Geometry.Point;            
            Point3d drawOrigin = new Point3d(pt.Location);
            drawOrigin.Transform(xform);
            Origin = new PointF((float)drawOrigin.X, (float)drawOrigin.Y);

            float lw = (float)(LineWidth * scaleW2C);

            Draw(g, selectionColor, null, lw);
        }

        public override void DrawMask(Graphics g, Transform? trans = null, double scaleW2C = 1)
        {
            if (Origin == PointF.Empty)
                return;

            Color drawColor = Color.FromArgb(Id);
            PointF textOrigin = Origin;
            if (trans != null)
            {
                Point3d pt = new Point3d(Origin.X, Origin.Y, 0);
                pt.Transform(trans.Value);
                textOrigin = new PointF((float)pt.X, (float)pt.Y);
            }

            // The mask scales the font directly by scaleW2C, which matches Draw's result when
            // called from DrawFromGeo.
            float fs = FontSize * (float)scaleW2C;
            Font f = new Font(TextFont.FamilyName, fs, FontStyle.None);
            g.DrawText(f, drawColor, textOrigin, Text);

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

        /// <summary>
        /// The box holds only the anchor point, so it has no width or height from the text itself.
        /// </summary>
        public override Rhino.Geometry.BoundingBox GetBoundingBox()
        {
            BoundingBox bb = BoundingBox.Empty;
            bb.Union(new Point3d( Origin.X, Origin.Y, 0));
            return bb;
        }

        public override void ComputeWorldGeometry(Transform xform)
        {
            Point3d pt = new Point3d(Origin.X, Origin.Y, 0);
            pt.Transform(xform);
            WorldGeometry = new Rhino.Geometry.Point(pt);
        }

        public override void Dispose()
        {
            s_usedIds.Remove(Id);
        }

        /// <summary>
        /// Ignores senders that are not Processing and property names not listed here.
        /// </summary>
        public override void OnAttributeUpdated(object sender, PropertyChangedEventArgs e)
        {
            Processing text = sender as Processing;
            if (text == null)
                return;

            switch(e.PropertyName)
            {
                case nameof(Processing.Color):
                    DrawColor = text.Color.ToEto();
                    return;
                case nameof(Processing.LineWidth):
                    LineWidth = text.LineWidth;
                    return;
                case nameof(Processing.GeometryText):
                    Text = text.GeometryText;
                    return;
                case nameof(Processing.TextFont):
                    TextFont = text.TextFont;
                    return;
                case nameof(Processing.FontSize):
                    FontSize = text.FontSize;
                    return;
            }
        }

        /// <summary>
        /// Reports success without removing anything, since the text has no removable points.
        /// </summary>
        public override bool RemovePointAt(int index)
        {
            return true;
        }

        /// <summary>
        /// Creates grip 0 on first use and otherwise moves it to the current Origin and reactivates
        /// it.
        /// </summary>
        public override void UpdateGrips()
        {
            if (Grips.Count == 0)
            {
                Grips.Add(0, new GripDrawable 
                {
                    Owner = this,
                    OwnerPointIndex = 0,
                    Origin = Origin,
                    Active = true }
                );
            }
            else
            {
                Grips[0].Origin = Origin;
                Grips[0].Active = true;
            }
        }

        /// <summary>
        /// Only index 0 means anything: it moves the text anchor. Other indices are ignored.
        /// </summary>
        public override void UpdatePoints(int index, Eto.Drawing.Point p)
        {
            if(index == 0)
            {
                Origin = p;
            }
        }
    }
}
