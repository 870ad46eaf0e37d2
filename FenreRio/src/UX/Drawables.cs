/*
 * Defines the shapes drawn on the canvas: a base with id allocation and colors, single-point
 * pivots and grips, and editable rectangles, polylines and curves whose points are kept in canvas
 * pixels. Each shape draws itself, draws itself into a selection mask in a solid color made from
 * its id, writes its points into world geometry through a given transform, and rebuilds its points
 * from that geometry before drawing. Editable shapes own grips keyed by point index; a selected
 * shape refreshes its grips on every draw, and a dragged grip feeds UpdatePoints. Selecting a grip
 * selects its owner, and deselecting an owner deselects its grips.
 */
using Eto.Drawing;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.Commands;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Point = Eto.Drawing.Point;
#pragma warning disable IDE1006 // Naming Styles

namespace FenreRio.UX;

/// <summary>
/// Id also serves as the shape's mask color through Color.FromArgb in the DrawMask methods.
/// </summary>
public abstract class CanvasDrawable
{
    public class DrawableEventArgs : EventArgs
    {
        public enum StateType
        {
            StartDrawing,
            Added,
            Selected,
            Deselected,
            DeselectAll,
            Modified,
            Deleted,
            Error,
        }

        public CanvasDrawable Drawable;
        public StateType State;

        public DrawableEventArgs(CanvasDrawable drawable, StateType state)
        {
            Drawable = drawable;
            State = state;
        }
    }

    #region constructors

    /// <summary>
    /// RectDrawable's Origin override already runs during this assignment.
    /// </summary>
    internal CanvasDrawable(int id)
    {
        Id = id;
        Origin = Eto.Drawing.Point.Empty;
        DrawColor = Colors.Red;
        Selected = false;
    }

    #endregion

    #region Static

    static Random s_rnd = new Random(DateTime.Now.Millisecond);

    /// <summary>
    /// Redraws only while the id is in toExclude, then records it in s_usedIds.
    /// </summary>
    public static int GetNextId(List<int>? toExclude = null)
    {
        // Next() is never negative, so OR-ing in the top byte yields an int with its top eight
        // bits set, which is negative.
        int id = (int)(s_rnd.Next() | 0xff000000); // always has alpha set fully to make it a valid color
        if (toExclude != null)
        {
            while (toExclude.Contains(id))
                id = (int)(s_rnd.Next() | 0xff000000);
        }

        s_usedIds.Add(id);
        return id;
    }

    /// <summary>
    /// Replaces the shared set outright with the given ids, while ResetContext empties it.
    /// </summary>
    public static void ChangeContext(IEnumerable<int> ids)
    {
        s_usedIds = new HashSet<int>();
        foreach (var i in ids)
            s_usedIds.Add(i);
    }

    public static void ResetContext()
    {
        s_usedIds.Clear();
    }

    /// <summary>
    /// Static, so one set serves every drawable in every model; GetNextId adds to it and each
    /// Dispose removes from it.
    /// </summary>
    protected static HashSet<int> s_usedIds = new HashSet<int>();

    #endregion

    #region Members

    /// <summary>
    /// Virtual so RectDrawable can mirror it into its first corner.
    /// </summary>
    public virtual PointF Origin { get; set; }

    public Color DrawColor { get; set; }
    public int Id { get; set; }
    /// <summary>
    /// ComputeWorldGeometry writes it; each DrawFromGeo reads it and casts it to the type that
    /// shape expects.
    /// </summary>
    public GeometryBase WorldGeometry { get; set; }

    public float LineWidth { get; set; } = 1;

    #endregion

    #region abstract and virtual methods

    public abstract bool Selected { get; set; }
    /// <summary>
    /// A non-null trans moves only what is drawn, never the stored points; scaledLineWidth replaces
    /// LineWidth where a shape strokes with a pen.
    /// </summary>
    public abstract void Draw(Graphics g, Color selectionColor, Transform? trans = null, float? scaledLineWidth = null);
    
    /// <summary>
    /// xform maps world to canvas: the shape rebuilds its canvas points from WorldGeometry, then
    /// draws them untransformed with LineWidth times scaleW2C.
    /// </summary>
    public abstract void DrawFromGeo(Graphics g, Color selectionColor, Transform xform, double scaleW2C);
    
    /// <summary>
    /// Paints the shape in the solid color made from its Id, so mask pixels carry that id.
    /// </summary>
    public abstract void DrawMask(Graphics g, Transform? trans = null, double scaleW2C = 1.0);
    public abstract BoundingBox GetBoundingBox();
    /// <summary>
    /// xform maps canvas to world; the result replaces WorldGeometry.
    /// </summary>
    public abstract void ComputeWorldGeometry(Transform xform);
    public abstract void Dispose();
    public abstract void OnAttributeUpdated(object sender, PropertyChangedEventArgs e);

    /// <summary>
    /// Keeps the RGB with alpha 35 of 255 for fills; GetStrokeColor uses 120 for outlines.
    /// </summary>
    public Color GetFillColor(Color color)
    {
        return Eto.Drawing.Color.FromArgb(color.Rb, color.Gb, color.Bb, 35);
    }

    public Color GetStrokeColor(Color color)
    {
        return Eto.Drawing.Color.FromArgb(color.Rb, color.Gb, color.Bb, 120);
    }
    #endregion
}

public abstract class EditableDrawable : CanvasDrawable
{
    public Dictionary<int, GripDrawable> Grips { get; set; } = new Dictionary<int, GripDrawable>();
    /// <summary>
    /// Ids drawn here exclude nothing, unlike those made through CanvasModel.CreateDrawable.
    /// </summary>
    internal EditableDrawable() : base(GetNextId()) { }
    internal EditableDrawable(int id) : base(id) { }

    /// <summary>
    /// Update Grips of an Editable Feature Drawable based on it's respective points
    /// </summary>
    public abstract void UpdateGrips();
    public abstract void UpdatePoints(int index, Eto.Drawing.Point p);
    public abstract bool RemovePointAt(int index);

    // for rotation

    public double Rotation; // in radians

    private const double RoundAngle = 2.0 * System.Math.PI; // Sets the modulo of the rotation value to 1 circle's worth

    /// <summary>
    /// Turns WorldGeometry in place and adds the angle to Rotation modulo one turn; C#'s % keeps
    /// the dividend's sign, so Rotation stays within (-2π, 2π), e.g. 6.0 + 0.5 gives about 0.217.
    /// WorldGeometry must be set first.
    /// </summary>
    public void Rotate(double angle, Vector3d axis, Point3d origin)
    {
        WorldGeometry.Rotate(angle, axis, origin);
        Rotation = (Rotation + angle) % RoundAngle;
    }
}

/// <summary>
/// A single canvas point drawn as a small circle, with no mask and no attribute handling.
/// </summary>
public class PivotDrawable : CanvasDrawable
{
    public override bool Selected { get; set; }

    public PivotDrawable() : base(GetNextId()) { }

    internal PivotDrawable(int id) : base(id) { }

    public override void ComputeWorldGeometry(Transform xform)
    {
        Point3d pt = new Point3d(Origin.X, Origin.Y, 0);
        pt.Transform(xform);
        WorldGeometry = new Rhino.Geometry.Point(pt);
    }

    /// <summary>
    /// A given trans moves only the drawn position, not Origin.
    /// </summary>
    public override void Draw(Graphics g, Color selectionColor, Transform? trans = null, float? scaledLineWidth = null)
    {
        var origin = Origin;
        if (trans != null)
        {
            Point2d loc = new Point2d(Origin.X, Origin.Y);
            loc.Transform(trans.Value);
            origin = new PointF((float)loc.X, (float)loc.Y);
        }

        // size is an int, so shade is whole: a size of 16 gives hsize 8, shade 2 and a pen 0.4
        // wide, and a size under 8 gives shade 0.
        var size = Utility.ScalePixels(8);
        var hsize = (int)(size * 0.5);
        var shade = size / 8;

        // Create a brush for the fill
        SolidBrush brush = new SolidBrush(GetFillColor(selectionColor));

        // Create the rectangle
        Rectangle r = new Rectangle((int)origin.X - hsize, (int)origin.Y - hsize, size, size);

        // Create the pen
        Pen pen = new Pen(Colors.White, 0.2f * shade);

        // Draw solid design shape
        g.FillEllipse(brush, r);

        // Draw outline
        g.AntiAlias = true;
        g.DrawEllipse(pen, r);
    }

    public override void DrawFromGeo(Graphics g, Color selectionColor, Transform xform, double scaleW2C)
    {
        // WorldGeometry must be a Rhino Point, or the cast gives null and reading Location throws;
        // Origin then follows the point's canvas position.
        var point = (WorldGeometry as Rhino.Geometry.Point).Location;
        point.Transform(xform);
        Origin = new PointF((float)point.X, (float)point.Y);

        // The pivot's Draw uses a fixed size, so this width leaves the circle unchanged.
        var lineWidth = (float)(LineWidth * scaleW2C);
        Draw(g, selectionColor, null, lineWidth);
    }

    /// <summary>
    /// Pivots never appear in the selection mask.
    /// </summary>
    public override void DrawMask(Graphics g, Transform? trans = null, double scaleW2C = 1)
    {

    }

    public override BoundingBox GetBoundingBox()
    {
        return new BoundingBox(Origin.X, Origin.Y, 0f, Origin.X, Origin.Y, 0f);
    }

    /// <summary>
    /// Only the id leaves the shared used-id set.
    /// </summary>
    public override void Dispose()
    {
        s_usedIds.Remove(Id);
    }

    public override void OnAttributeUpdated(object sender, PropertyChangedEventArgs e)
    {

    }
}

/// <summary>
/// A handle on one point of an EditableDrawable; OwnerPointIndex is -1 until the owner assigns it.
/// </summary>
public class GripDrawable : CanvasDrawable
{
    private bool m_selected;

    public EditableDrawable Owner;

    public bool Active;
    /// <summary>
    /// Selecting a grip selects its owner, which needs Owner set; deselecting leaves the owner
    /// alone. Owners push only false down to grips, so the two setters never call each other in a
    /// loop.
    /// </summary>
    public override bool Selected
    {
        get => m_selected;
        set
        {
            if (value) Owner.Selected = true;
            m_selected = value;
        }
    }

    public int OwnerPointIndex = -1;

    public GripDrawable() : base(GetNextId()) { }

    public GripDrawable(int id) : base(id) { }

    public override void ComputeWorldGeometry(Transform xform)
    {
        Point3d pt = new Point3d(Origin.X, Origin.Y, 0);
        pt.Transform(xform);
        WorldGeometry = new Rhino.Geometry.Point(pt);
    }

    public override void Draw(Graphics g, Color selectionColor, Transform? trans = null, float? scaledLineWidth = null)
    {
        // A selected grip is filled with the tinted selection color and outlined white; otherwise
        // white with a black outline.
        Color fillColor = Selected ? GetFillColor(selectionColor) : Colors.White;
        Color drawColor = Selected ? Colors.White : Colors.Black;

        // As in the pivot, a given trans moves only the drawn position, not Origin.
        var origin = Origin;
        if (trans != null)
        {
            Point2d loc = new Point2d(Origin.X, Origin.Y);
            loc.Transform(trans.Value);
            origin = new PointF((float)loc.X, (float)loc.Y);
        }

        // Do all the scaling junk
        //scale to pixels and to add a 2 pixel border around the r (8x8)
        var size = Utility.ScalePixels(8);
        var hsize = (int)(size * 0.5);
        var shade = size / 8;

        // Create the rectangle
        Rectangle r = new Rectangle((int)origin.X - hsize, (int)origin.Y - hsize, size, size);

        // Create the pen
        Pen pen = new Pen(drawColor, 0.2f * shade);

        // Draw solid design shape
        g.FillRectangle(fillColor, r);

        // Draw outline
        g.AntiAlias = true;
        g.DrawRectangle(pen, r);
    }

    /// <summary>
    /// The same square as Draw, filled solid in the id color with no outline.
    /// </summary>
    public override void DrawMask(Graphics g, Transform? trans = null, double scaleW2C = 1.0)
    {
        Color colorOrder = Color.FromArgb(Id);

        var origin = Origin;
        if (trans != null)
        {
            Point2d loc = new Point2d(Origin.X, Origin.Y);
            loc.Transform(trans.Value);
            origin = new PointF((float)loc.X, (float)loc.Y);
        }

        // Create a brush for the fill
        SolidBrush brush = new SolidBrush(colorOrder);

        // Create the rectangle
        //scale to pixels and to add a 2 pixel border around the r (8x8) * scaleFactor
        var size = Utility.ScalePixels(8);
        var hsize = (int)(size * 0.5);
        Rectangle r = new Rectangle((int)origin.X - hsize, (int)origin.Y - hsize, size, size);

        // Draw solid design shape
        g.FillRectangle(brush, r);
    }

    public override void DrawFromGeo(Graphics g, Color selectionColor, Transform xform, double scaleW2C)
    {
        // okay, well we only have a geometry for Grips
        var point = (WorldGeometry as Rhino.Geometry.Point).Location;
        point.Transform(xform);
        Origin = new PointF((float)point.X, (float)point.Y);

        var lineWidth = (float)(LineWidth * scaleW2C);
        Draw(g, selectionColor, null, lineWidth);
    }

    public override BoundingBox GetBoundingBox()
    {
        return new BoundingBox(Origin.X, Origin.Y, 0f, Origin.X, Origin.Y, 0f);
    }

    public override void Dispose()
    {
        s_usedIds.Remove(Id);
    }

    public override void OnAttributeUpdated(object sender, PropertyChangedEventArgs e)
    {
        
    }
}


/// <summary>
/// Four canvas corners in order around the shape; corners 0 and 2 carry grips, and UpdatePoints
/// rebuilds 1 and 3 from them.
/// </summary>
public class RectDrawable : EditableDrawable
{
    /// <summary>
    /// Writing Origin moves Corners[0] too, but no other corner.
    /// </summary>
    public override PointF Origin
    {
        get => base.Origin;
        set
        {
            base.Origin = value;
            Corners[0] = value;
        }
    }

    private bool m_selected = false;
    public override bool Selected
    {
        get => m_selected;
        set
        {
            if (!value)
            {
                //update grips state
                foreach (GripDrawable gripDrawable in Grips.Values)
                {
                    gripDrawable.Selected = false;
                }
            }
            m_selected = value;
        }
    }

    /// <summary>
    /// A property initializer runs before the base constructor, so this array already exists when
    /// CanvasDrawable's constructor assigns Origin through the override.
    /// </summary>
    public PointF[] Corners { get; set; } = new PointF[4];

    public RectDrawable() : base(CanvasDrawable.GetNextId())
    {
    }
    internal RectDrawable(int id) : base(id) { }
    /// <summary>
    /// Builds a w by h rectangle with corner 0 at (0,0), the corners going clockwise on the Y-down
    /// screen.
    /// </summary>
    internal RectDrawable(int id, int w, int h, double rotation = 0) : base(id)
    {
        Origin = new Point(0, 0);
        Corners = new PointF[]
        {
            Origin,
            new PointF(w, 0),
            new PointF(w, h),
            new PointF(0, h)
        };
    }

    /// <summary>
    /// x and y are a width and height from Origin, and corners 1 to 3 are set axis-aligned: Origin
    /// (10,20) with x 30 and y 40 gives (40,20), (40,60) and (10,60).
    /// </summary>
    public void SetTopRightCorner(float x, float y)
    {
        Corners[1] = new PointF(Origin.X + x, Origin.Y);
        Corners[2] = new PointF(Origin.X + x, Origin.Y + y);
        Corners[3] = new PointF(Origin.X, Origin.Y + y);
    }

    public override void Draw(Graphics g, Color selectionColor, Transform? trans = null, float? scaledLineWidth = null)
    {
        // The fill takes alpha 35 and the outline alpha 120 of the selection color when selected,
        // otherwise of DrawColor.
        var color = Selected ? selectionColor : DrawColor;
        var fillColor = GetFillColor(color);
        var path = GraphicsPath.Create();
        path.FillMode = FillMode.Alternate;
        var corners = (PointF[])Corners.Clone();
        for (int i = 0; i < 4; i++)
        {
            // With a transform, the transformed corners go into a copy, so the stored shape
            // stays where it is.
            if (trans != null)
            {
                var transformed = new Point2d(Corners[i].X, Corners[i].Y);
                transformed.Transform(trans.Value);
                corners[i] = new PointF((float)transformed.X, (float)transformed.Y);
            }
        }
        for (int i = 0; i < 4; i++)
        {
            var cornerIndex = i;
            var nextIndex = (i + 1) % 4;
            path.AddLine(corners[cornerIndex], corners[nextIndex]);
        }
        g.FillPath(fillColor, path);
        var strokeColor = GetStrokeColor(color);
        var pen = new Pen(strokeColor, 0.2f);
        g.AntiAlias = true;
        g.DrawPolygon(strokeColor, corners);

        if (Selected)
        {
            // Grips are refreshed from the current corners on each selected draw, then drawn with
            // the same trans so they stay on the corners.
            UpdateGrips();
            foreach (var grip in Grips.Values)
                if (grip.Active)
                    grip.Draw(g, selectionColor, trans, scaledLineWidth);
        }
    }

    /// <summary>
    /// WorldGeometry must be a PolylineCurve with at least four points. Setting Origin writes
    /// Corners[0], which the loop then overwrites with the curve's first point, so Origin ends at
    /// the box's top-left while Corners[0] holds the first vertex.
    /// </summary>
    public override void DrawFromGeo(Graphics g, Color selectionColor, Transform xform, double scaleW2C)
    {
        var bbox = WorldGeometry.GetBoundingBox(false);
        var start = bbox.Min;
        start.Y += bbox.Diagonal.Y;

        var curve = WorldGeometry as PolylineCurve;
        var xformedStart = new Point3d(start);
        xformedStart.Transform(xform);
        Origin = new PointF((float)xformedStart.X, (float)xformedStart.Y);
        for (int j = 0; j < 4; j++)
        {
            var pt = curve.Point(j);
            pt.Transform(xform);
            Corners[j] = new PointF((float)pt.X, (float)pt.Y);
        }

        var scaledLineWidth = (float)(LineWidth * scaleW2C);
        Draw(g, selectionColor, null, scaledLineWidth);
    }

    /// <summary>
    /// The whole inside is filled, so the rectangle is hit anywhere within it, not only on its
    /// edge.
    /// </summary>
    public override void DrawMask(Graphics g, Transform? trans, double scaleW2C = 1)
    {
        Color color = Color.FromArgb(Id);
        var path = GraphicsPath.Create();
        path.FillMode = FillMode.Alternate;
        var corners = (PointF[])Corners.Clone();
        for (int i = 0; i < 4; i++)
        {
            // As in Draw, a transform given here goes into a copy, not into Corners.
            if (trans != null)
            {
                var transformed = new Point2d(Corners[i].X, Corners[i].Y);
                transformed.Transform(trans.Value);
                corners[i] = new PointF((float)transformed.X, (float)transformed.Y);
            }
        }
        for (int i = 0; i < 4; i++)
        {
            var cornerIndex = i;
            var nextIndex = (i + 1) % 4;
            path.AddLine(corners[cornerIndex], corners[nextIndex]);
        }
        g.FillPath(color, path);

        if (Selected)
        {
            UpdateGrips();
            foreach (var grip in Grips.Values)
                if (grip.Active)
                    grip.DrawMask(g, trans, scaleW2C);
        }
    }

    public override BoundingBox GetBoundingBox()
    {
        var points = new List<Point3d>()
        {
            new Point3d(Corners[0].X,Corners[0].Y,0),
            new Point3d(Corners[1].X,Corners[1].Y,0),
            new Point3d(Corners[2].X,Corners[2].Y,0),
            new Point3d(Corners[3].X,Corners[3].Y,0)
        };
        return new BoundingBox(points);
    }
    /// <summary>
    /// Five points, the last repeating the first, form the closed polyline DrawFromGeo reads back.
    /// </summary>
    public override void ComputeWorldGeometry(Transform xform)
    {
        var worldPoints = new List<Point3d>();
        for (int i = 0; i < 4; i++)
        {
            var corner = Corners[i];
            var wp = new Point3d(corner.X, corner.Y, 0);
            wp.Transform(xform);
            worldPoints.Add(wp);
        }
        // add closing point to make WorldGeometry
        worldPoints.Add(worldPoints[0]);
        var curve = new PolylineCurve(worldPoints);
        WorldGeometry = curve;
    }
    public override void Dispose()
    {
        s_usedIds.Remove(this.Id);
    }

    /// <summary>
    /// Reached through the PropertyChanged subscription made by
    /// CanvasModel.SetAttributeForDrawable; only Color and LineWidth changes apply, and senders
    /// other than Processing are ignored.
    /// </summary>
    public override void OnAttributeUpdated(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!(sender is Processing proc)) return;
        var propName = e.PropertyName;
        switch (propName)
        {
            case nameof(Processing.Color):
                DrawColor = proc.Color.ToEto();
                break;
            case nameof(Processing.LineWidth):
                LineWidth = proc.LineWidth;
                break;
        }
    }
    /// <summary>
    /// Only corners 0 and 2 get grips, under those keys; once made, the same grip objects are just
    /// moved, so their ids stay fixed.
    /// </summary>
    public override void UpdateGrips()
    {
        if (Grips.Count == 0)
        {
            var topLeft = new GripDrawable
            {
                Owner = this,
                OwnerPointIndex = 0,
                Origin = Corners[0],
                Active = true
            };
            Grips.Add(0, topLeft);
            var bottomRight = new GripDrawable
            {
                Owner = this,
                OwnerPointIndex = 2,
                Origin = Corners[2],
                Active = true
            };
            Grips.Add(2, bottomRight);
        }
        else
        {
            var topLeft = Grips[0];
            topLeft.Origin = Corners[0];
            topLeft.Active = true;
            var bottomRight = Grips[2];
            bottomRight.Origin = Corners[2];
            bottomRight.Active = true;
        }
    }
    /// <summary>
    /// A rectangle always keeps four corners, so deleting one of its grips is refused.
    /// </summary>
    public override bool RemovePointAt(int index)
    {
        return false;
    }
    /// <summary>
    /// Squares the rectangle around corners 0 and 2: every corner is turned by Rotation about
    /// Origin, 1 and 3 are rebuilt from the X and Y of 0 and 2, and all are turned back. With
    /// Rotation 0, corner 0 at (0,0) and corner 2 dragged to (50,30), corners 1 and 3 become (50,0)
    /// and (0,30). A value written to corner 1 or 3 is replaced by this rebuild.
    /// </summary>
    public override void UpdatePoints(int index, Point p)
    {
        Corners[index] = p;
        // Moving corner 0 moves Origin first, so the turn below is about the new corner.
        if (index == 0)
            Origin = p;

        var rotationCenter = new Point3d(Origin.X, Origin.Y, 0);
        var rotation = Transform.Rotation(Rotation, rotationCenter);
        var revRotation = Transform.Rotation(-Rotation, rotationCenter);
        var rotatedPoints = new Point2d[4];
        for (int i = 0; i < 4; i++)
        {
            rotatedPoints[i] = new Point2d(Corners[i].X, Corners[i].Y);
            rotatedPoints[i].Transform(rotation);
        }

        rotatedPoints[1].X = rotatedPoints[2].X;
        rotatedPoints[1].Y = rotatedPoints[0].Y;
        rotatedPoints[3].X = rotatedPoints[0].X;
        rotatedPoints[3].Y = rotatedPoints[2].Y;

        for (int i = 0; i < 4; i++)
        {
            rotatedPoints[i].Transform(revRotation);
            Corners[i] = new PointF((float)rotatedPoints[i].X, (float)rotatedPoints[i].Y);
        }
    }
}

/// <summary>
/// An open run of canvas points drawn as round-capped segments.
/// </summary>
public class PolylineDrawable : EditableDrawable
{
    private bool m_selected = false;
    public override bool Selected
    {
        get => m_selected;
        set
        {
            if (!value)
            {
                //update grips state
                foreach (GripDrawable gripDrawable in Grips.Values)
                {
                    gripDrawable.Selected = false;
                }
            }
            m_selected = value;
        }
    }
    /// <summary>
    /// Canvas-pixel points; grips refer to them by index.
    /// </summary>
    protected List<PointF> m_points = new List<PointF>();

    public PolylineDrawable() : base(CanvasDrawable.GetNextId())
    {
    }
    internal PolylineDrawable(int id) : base(id) { }
    internal PolylineDrawable(int id, List<PointF> points) : base(id)
    {
        m_points = new List<PointF>(points);
    }

    public override void Draw(Graphics g, Color selectionColor, Transform? trans = null, float? scaledLineWidth = null)
    {
        // Fewer than two points draw nothing, grips included.
        if (m_points.Count < 2) return;
        var color = Selected ? selectionColor : DrawColor;
        var strokeColor = GetStrokeColor(color);
        var pen = new Pen(strokeColor, scaledLineWidth ?? LineWidth);
        pen.LineCap = PenLineCap.Round;
        pen.LineJoin = PenLineJoin.Round;
        // Points are copied so that, as in the rectangle, a transform never changes the
        // stored points.
        var pointsCopy = new List<PointF>(m_points);
        if (trans != null)
        {
            pointsCopy.Clear();
            foreach (var p in m_points)
            {
                var transformed = new Point3d(p.X, p.Y, 0);
                transformed.Transform(trans.Value);
                pointsCopy.Add(new PointF((float)transformed.X, (float)transformed.Y));
            }
        }
        var path = GraphicsPath.Create();
        path.FillMode = FillMode.Alternate;
        path.AddLines(pointsCopy);
        g.AntiAlias = true;
        g.DrawPath(pen, path);

        if (Selected)
        {
            UpdateGrips();
            foreach (var grip in Grips.Values)
                if (grip.Active)
                    grip.Draw(g, selectionColor, trans, scaledLineWidth);
        }
    }

    /// <summary>
    /// WorldGeometry must be a PolylineCurve. Every AddPoint resets Origin to the minimum of the
    /// canvas points, so the top-left taken from the world box lasts only if the curve has no
    /// points.
    /// </summary>
    public override void DrawFromGeo(Graphics g, Color selectionColor, Transform xform, double scaleW2C)
    {
        var bbox = WorldGeometry.GetBoundingBox(false);
        var start = bbox.Min;
        start.Y += bbox.Diagonal.Y;
        var curve = WorldGeometry as PolylineCurve;
        var xformedStart = new Point3d(start);
        xformedStart.Transform(xform);
        Origin = new PointF((float)xformedStart.X, (float)xformedStart.Y);
        m_points.Clear();
        for (int j = 0; j < curve.PointCount; j++)
        {
            var pt = curve.Point(j);
            pt.Transform(xform);
            AddPoint((float)pt.X, (float)pt.Y);
        }

        var scaledLineWidth = (float)(LineWidth * scaleW2C);
        Draw(g, selectionColor, null, scaledLineWidth);
    }

    /// <summary>
    /// Anti-aliasing is off so edge pixels keep the exact id color instead of blending into a color
    /// that could read as another id. The hit band is LineWidth times scaleW2C wide.
    /// </summary>
    public override void DrawMask(Graphics g, Transform? trans, double scaleW2C = 1)
    {
        if (m_points.Count < 2) return;
        Color color = Color.FromArgb(Id);
        var lw = (float)(LineWidth * scaleW2C);
        var pen = new Pen(color, lw);
        var pointsCopy = new List<PointF>(m_points);
        if (trans != null)
        {
            pointsCopy.Clear();
            foreach (var p in m_points)
            {
                var transformed = new Point3d(p.X, p.Y, 0);
                transformed.Transform(trans.Value);
                pointsCopy.Add(new PointF((float)transformed.X, (float)transformed.Y));
            }
        }
        var path = GraphicsPath.Create();
        path.FillMode = FillMode.Alternate;
        path.AddLines(pointsCopy);
        g.AntiAlias = false;
        g.DrawPath(pen, path);

        if (Selected)
        {
            UpdateGrips();
            foreach (var grip in Grips.Values)
                if (grip.Active)
                    grip.DrawMask(g, trans, scaleW2C);
        }
    }

    public override BoundingBox GetBoundingBox()
    {
        var points = new List<Point3d>();
        foreach (var point in m_points)
            points.Add(new Point3d(point.X, point.Y, 0));
        return new BoundingBox(points);
    }
    /// <summary>
    /// The points form an open polyline; GetPoint never returns null for these indices.
    /// </summary>
    public override void ComputeWorldGeometry(Transform xform)
    {
        var worldPoints = new List<Point3d>();
        for (int i = 0; i < this.PointCount; i++)
        {
            var corner = GetPoint(i);
            if (corner != null)
            {
                var wp = new Point3d(corner.Value.X, corner.Value.Y, 0);
                wp.Transform(xform);
                worldPoints.Add(wp);
            }
        }
        var curve = new PolylineCurve(worldPoints);
        WorldGeometry = curve;
    }
    public override void Dispose()
    {
        s_usedIds.Remove(this.Id);
    }
    /// <summary>
    /// Origin tracks the minimum X and Y of the points, which on the Y-down canvas is their
    /// top-left.
    /// </summary>
    public void AddPoint(float x, float y)
    {
        m_points.Add(new PointF(x, y));
        var bbox = GetBoundingBox();
        Origin = new PointF((float)bbox.Min.X, (float)bbox.Min.Y);
    }
    /// <summary>
    /// Out-of-range indices give false. Grips stay as they are: CanvasModel's grip deletion clears
    /// and rebuilds them, whereas UpdateGrips alone would keep old grip objects under the shifted
    /// indices.
    /// </summary>
    public override bool RemovePointAt(int index)
    {
        if (index < 0 || index >= m_points.Count) return false;
        else
        {
            m_points.RemoveAt(index);
            //update origin
            var bbox = GetBoundingBox();
            Origin = new PointF((float)bbox.Min.X, (float)bbox.Min.Y);
            return true;
        }
    }
    /// <summary>
    /// Unlike RemovePointAt, leaves Origin as it was; an empty list stays unchanged.
    /// </summary>
    public void PopLastPoint()
    {
        if (m_points.Count == 0) return;
        m_points.RemoveAt(m_points.Count - 1);
    }
    public int PointCount => m_points.Count;
    /// <summary>
    /// Null only past the end; a negative index throws from the list indexer.
    /// </summary>
    public PointF? GetPoint(int i)
    {
        if (i >= m_points.Count) return null;
        return m_points[i];
    }
    public override void UpdateGrips()
    {
        // Grips are created while the dictionary is empty. The update branch drops the grips of
        // removed points and gives a point added after the grips exist a grip of its own.
        if (Grips.Count == 0)
        {
            for (int i = 0; i < m_points.Count; i++)
            {
                var grip = new GripDrawable
                {
                    Owner = this,
                    OwnerPointIndex = i,
                    Origin = m_points[i],
                    Active = true
                };
                Grips.Add(i, grip);
            }
        }
        else
        {
            foreach (var key in new List<int>(Grips.Keys))
                if (key >= m_points.Count) Grips.Remove(key);
            for (int i = 0; i < m_points.Count; i++)
            {
                if (!Grips.ContainsKey(i))
                    Grips.Add(i, new GripDrawable { Owner = this, OwnerPointIndex = i });
                Grips[i].Origin = m_points[i];
                Grips[i].Active = true;
            }
        }
    }

    /// <summary>
    /// p is an integer Eto point widened to PointF; the index is not checked, so it must name an
    /// existing point.
    /// </summary>
    public override void UpdatePoints(int index, Point p)
    {
        m_points[index] = p;
    }

    public override void OnAttributeUpdated(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!(sender is Processing proc)) return;
        var propName = e.PropertyName;
        switch (propName)
        {
            case nameof(Processing.Color):
                DrawColor = proc.Color.ToEto();
                break;
            case nameof(Processing.LineWidth):
                LineWidth = proc.LineWidth;
                break;
        }
    }
}

/// <summary>
/// A curve through canvas points, drawn with Eto's AddCurve and written to world space as a
/// degree-3 control-point curve.
/// </summary>
public class CurveDrawable : EditableDrawable
{
    private bool m_selected = false;
    public override bool Selected
    {
        get => m_selected;
        set
        {
            if (!value)
            {
                //update grips state
                foreach (GripDrawable gripDrawable in Grips.Values)
                {
                    gripDrawable.Selected = false;
                }
            }
            m_selected = value;
        }
    }

    protected List<PointF> m_interpolationPoints = new List<PointF>();

    public CurveDrawable() : base(CanvasDrawable.GetNextId())
    {
    }
    internal CurveDrawable(int id) : base(id) { }
    internal CurveDrawable(int id, List<PointF> points) : base(id)
    {
        m_interpolationPoints = new List<PointF>(points);
    }
    public override void Draw(Graphics g, Color selectionColor, Transform? trans = null, float? scaledLineWidth = null)
    {
        if (m_interpolationPoints.Count < 2) return;
        var color = Selected ? selectionColor : DrawColor;
        var strokeColor = GetStrokeColor(color);
        var pen = new Pen(strokeColor, scaledLineWidth ?? LineWidth);
        pen.LineCap = PenLineCap.Round;
        pen.LineJoin = PenLineJoin.Round;
        var pointCopies = new List<Rhino.Geometry.Point3d>();
        foreach (var p in m_interpolationPoints)
        {
            var point = new Rhino.Geometry.Point3d(p.X, p.Y, 0);
            if (trans != null)
                point.Transform(trans.Value);

            pointCopies.Add(point);
        }

        g.AntiAlias = true;
        if (pointCopies.Count < 2) return;

        var pts = new PointF[pointCopies.Count];
        for (int i = 0; i < pointCopies.Count; i++)
        {
            var ptnurbs = pointCopies[i];
            pts[i] = new PointF((float)ptnurbs.X, (float)ptnurbs.Y);
        }

        var path = GraphicsPath.Create();
        path.AddCurve(pts);
        g.DrawPath(pen, path);

        if (Selected)
        {
            UpdateGrips();
            foreach (var grip in Grips.Values)
                if (grip.Active)
                    grip.Draw(g, selectionColor, trans, scaledLineWidth);
        }
    }

    public override void DrawFromGeo(Graphics g, Color selectionColor, Transform xform, double scaleW2C)
    {
        var bbox = WorldGeometry.GetBoundingBox(false);
        var start = bbox.Min;
        start.Y += bbox.Diagonal.Y;
        // Either cast may be null: a NurbsCurve gives its control points, a LineCurve its two
        // ends, and any other geometry no points, so Draw returns at once.
        var nurbs = WorldGeometry as NurbsCurve;
        var line = WorldGeometry as LineCurve;
        var xformedStart = new Point3d(start);
        xformedStart.Transform(xform);
        Origin = new PointF((float)xformedStart.X, (float)xformedStart.Y);
        m_interpolationPoints.Clear();
        if (nurbs != null)
        {
            foreach (var c in nurbs.Points)
            {
                var toDrawPt = new Point3d(c.Location);
                toDrawPt.Transform(xform);
                AddPoint((float)toDrawPt.X, (float)toDrawPt.Y);
            }
        }
        else if (line != null)
        {
            var pt = line.PointAtStart;
            pt.Transform(xform);
            AddPoint((float)pt.X, (float)pt.Y);
            pt = line.PointAtEnd;
            pt.Transform(xform);
            AddPoint((float)pt.X, (float)pt.Y);
        }

        var scaledLineWidth = (float)(LineWidth * scaleW2C);
        Draw(g, selectionColor, null, scaledLineWidth);
    }

    /// <summary>
    /// As with the polyline, anti-aliasing is off to keep the id color exact.
    /// </summary>
    public override void DrawMask(Graphics g, Transform? trans, double scaleW2C = 1)
    {
        if (m_interpolationPoints.Count < 2) return;
        Color color = Color.FromArgb(Id);
        var lw = (float)(LineWidth * scaleW2C);

        var pen = new Pen(color, lw);
        var pointCopies = new List<PointF>(m_interpolationPoints);
        if (trans != null)
        {
            pointCopies.Clear();
            foreach (var p in m_interpolationPoints)
            {
                var point = new Rhino.Geometry.Point3d(p.X, p.Y, 0);
                point.Transform(trans.Value);
                pointCopies.Add(new PointF((float)point.X, (float)point.Y));
            }
        }
        g.AntiAlias = false;
        var path = GraphicsPath.Create();
        path.AddCurve(pointCopies.ToArray());
        g.DrawPath(pen, path);

        if (Selected)
        {
            UpdateGrips();
            foreach (var grip in Grips.Values)
                if (grip.Active)
                    grip.DrawMask(g, trans, lw);
        }
    }

    /// <summary>
    /// Up to two points give the box of the points themselves; more go through a degree-3
    /// interpolated curve with uniform knots, whose box can reach past the points where the curve
    /// bulges.
    /// </summary>
    public override BoundingBox GetBoundingBox()
    {
        var points = new List<Point3d>();
        foreach (var point in m_interpolationPoints)
            points.Add(new Point3d(point.X, point.Y, 0));
        if (points.Count <= 2) return new BoundingBox(points);
        var curve = MathHelper.CreateInterpolatedCurve(points, 3, CurveKnotStyle.Uniform);
        return curve.GetBoundingBox(true);
    }
    /// <summary>
    /// Canvas points become control points of a degree-3 curve, which need not pass through the
    /// inner ones; DrawFromGeo reads the control points back, so the same points return.
    /// </summary>
    public override void ComputeWorldGeometry(Transform xform)
    {
        var worldPoints = new List<Point3d>();
        for (int i = 0; i < this.PointCount; i++)
        {
            var corner = GetPoint(i);
            if (corner != null)
            {
                var wp = new Point3d(corner.Value.X, corner.Value.Y, 0);
                wp.Transform(xform);
                worldPoints.Add(wp);
            }
        }
        var curve = Curve.CreateControlPointCurve(worldPoints, 3);
        WorldGeometry = curve;
    }
    public override void Dispose()
    {
        s_usedIds.Remove(this.Id);
    }

    public override void OnAttributeUpdated(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!(sender is Processing proc)) return;
        var propName = e.PropertyName;
        switch (propName)
        {
            case nameof(Processing.Color):
                DrawColor = proc.Color.ToEto();
                break;
            case nameof(Processing.LineWidth):
                LineWidth = proc.LineWidth;
                break;
        }
    }

    /// <summary>
    /// Origin takes the minimum of GetBoundingBox, which with more than two points is the
    /// interpolated curve's box.
    /// </summary>
    public void AddPoint(float x, float y)
    {
        m_interpolationPoints.Add(new PointF(x, y));
        var bbox = GetBoundingBox();
        Origin = new PointF((float)bbox.Min.X, (float)bbox.Min.Y);
    }

    /// <summary>
    /// As in the polyline, the caller rebuilds the grips afterwards.
    /// </summary>
    public override bool RemovePointAt(int index)
    {
        if (index < 0 || index >= m_interpolationPoints.Count) return false;
        else
        {
            m_interpolationPoints.RemoveAt(index);
            //update origin
            var bbox = GetBoundingBox();
            Origin = new PointF((float)bbox.Min.X, (float)bbox.Min.Y);

            return true;
        }        
    }
    public void PopLastPoint()
    {
        if (m_interpolationPoints.Count == 0) return;
        m_interpolationPoints.RemoveAt(m_interpolationPoints.Count - 1);
    }
    public int PointCount => m_interpolationPoints.Count;
    public PointF? GetPoint(int i)
    {
        if (i >= m_interpolationPoints.Count) return null;
        return m_interpolationPoints[i];
    }
    public override void UpdateGrips()
    {
        if (Grips.Count == 0)
        {
            for (int i = 0; i < m_interpolationPoints.Count; i++)
            {
                var grip = new GripDrawable
                {
                    Owner = this,
                    OwnerPointIndex = i,
                    Origin = m_interpolationPoints[i],
                    Active = true
                };
                Grips.Add(i, grip);
            }
        }
        else
        {
            // As in the polyline, grips of removed points are dropped and points added after
            // the grips were made get a grip of their own.
            foreach (var key in new List<int>(Grips.Keys))
                if (key >= m_interpolationPoints.Count) Grips.Remove(key);
            for (int i = 0; i < m_interpolationPoints.Count; i++)
            {
                if (!Grips.ContainsKey(i))
                    Grips.Add(i, new GripDrawable { Owner = this, OwnerPointIndex = i });
                Grips[i].Origin = m_interpolationPoints[i];
                Grips[i].Active = true;
            }
        }
    }
    /// <summary>
    /// As in the polyline: no index check, and Origin stays as it was.
    /// </summary>
    public override void UpdatePoints(int index, Point p)
    {
        m_interpolationPoints[index] = p;
    }
}
#pragma warning restore IDE1006 // Naming Styles
