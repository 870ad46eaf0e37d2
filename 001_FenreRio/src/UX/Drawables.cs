using Eto.Drawing;
using IxdeTo;
using JPattern.Logging;
using IxdeTo.Parts;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
#pragma warning disable IDE1006 // Naming Styles

namespace FenreRio.UX;

/// <summary>
/// Id doubles as an ARGB colour in mask drawing, letting a picked mask pixel be mapped back to a
/// drawable.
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
    /// toExclude is checked but s_usedIds is not, so a new id may repeat one already in use.
    /// </summary>
    public static int GetNextId(List<int>? toExclude = null)
    {
        // OR with 0xff000000 forces alpha to 255; the cast makes every id negative.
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
    /// Replaces the pool, e.g. after loading drawables whose ids were created elsewhere.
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

    protected static HashSet<int> s_usedIds = new HashSet<int>();

    #endregion

    #region Members

    public virtual PointF Origin { get; set; }

    public Color DrawColor { get; set; }
    public int Id { get; set; }
    public GeometryBase WorldGeometry { get; set; }

    public float LineWidth { get; set; } = 1;

    #endregion

    #region abstract and virtual methods

    public abstract bool Selected { get; set; }
    public abstract void Draw(Graphics g, Color selectionColor, Transform? trans = null, float? scaledLineWidth = null);
    
    public abstract void DrawFromGeo(Graphics g, Color selectionColor, Transform xform, double scaleW2C);
    
    public abstract void DrawMask(Graphics g, Transform? trans = null, double scaleW2C = 1.0);
    public abstract BoundingBox GetBoundingBox();
    public abstract void ComputeWorldGeometry(Transform xform);
    public abstract void Dispose();
    public abstract void OnAttributeUpdated(object sender, PropertyChangedEventArgs e);

    public Color GetFillColor(Color color)
    {
        // Alpha 35 gives a faint fill while keeping the colour's RGB.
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

    public void Rotate(double angle, Vector3d axis, Point3d origin)
    {
        WorldGeometry.Rotate(angle, axis, origin);
        // Keeps Rotation within one turn; the sign follows angle, so the result lies in (-2π, 2π).
        Rotation = (Rotation + angle) % RoundAngle;
    }
}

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
    /// A given trans permanently moves Origin, not only the drawn position.
    /// </summary>
    public override void Draw(Graphics g, Color selectionColor, Transform? trans = null, float? scaledLineWidth = null)
    {
        if (trans != null)
        {
            Point2d loc = new Point2d(Origin.X, Origin.Y);
            loc.Transform(trans.Value);
            Origin = new PointF((float)loc.X, (float)loc.Y);
        }

        var size = Utility.ScalePixels(8);
        var hsize = (int)(size * 0.5);
        // With 8 scaled pixels this is 1 per 8 pixels, so the outline width grows with display
        // scaling.
        var shade = size / 8;

        // Create a brush for the fill
        SolidBrush brush = new SolidBrush(GetFillColor(selectionColor));

        // Create the rectangle
        Rectangle r = new Rectangle((int)Origin.X - hsize, (int)Origin.Y - hsize, size, size);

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
        var point = (WorldGeometry as Rhino.Geometry.Point).Location;
        point.Transform(xform);
        Origin = new PointF((float)point.X, (float)point.Y);

        var lineWidth = (float)(LineWidth * scaleW2C);
        Draw(g, selectionColor, null, lineWidth);
    }

    public override void DrawMask(Graphics g, Transform? trans = null, double scaleW2C = 1)
    {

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
/// An edit handle for one point of Owner, identified by OwnerPointIndex; Owner must be set before
/// Selected is assigned true.
/// </summary>
public class GripDrawable : CanvasDrawable
{
    private bool m_selected;

    public EditableDrawable Owner;

    public bool Active;
    public override bool Selected
    {
        get => m_selected;
        set
        {
            // Selecting a grip also selects its owner; deselecting leaves the owner selected.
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
        Color fillColor = Selected ? GetFillColor(selectionColor) : Colors.White;
        Color drawColor = Selected ? Colors.White : Colors.Black;

        if (trans != null)
        {
            Point2d loc = new Point2d(Origin.X, Origin.Y);
            loc.Transform(trans.Value);
            Origin = new PointF((float)loc.X, (float)loc.Y);
        }

        // Do all the scaling junk
        //scale to pixels and to add a 2 pixel border around the r (8x8)
        var size = Utility.ScalePixels(8);
        var hsize = (int)(size * 0.5);
        var shade = size / 8;

        // Create the rectangle
        Rectangle r = new Rectangle((int)Origin.X - hsize, (int)Origin.Y - hsize, size, size);

        // Create the pen
        Pen pen = new Pen(drawColor, 0.2f * shade);

        // Draw solid design shape
        g.FillRectangle(fillColor, r);

        // Draw outline
        g.AntiAlias = true;
        g.DrawRectangle(pen, r);
    }

    public override void DrawMask(Graphics g, Transform? trans = null, double scaleW2C = 1.0)
    {
        // The id is used as the fill colour so the mask pixel identifies this grip; it must be
        // fully opaque to read back intact.
        Color colorOrder = Color.FromArgb(Id);

        if (trans != null)
        {
            Point2d loc = new Point2d(Origin.X, Origin.Y);
            loc.Transform(trans.Value);
            Origin = new PointF((float)loc.X, (float)loc.Y);
        }

        // Create a brush for the fill
        SolidBrush brush = new SolidBrush(colorOrder);

        // Create the rectangle
        //scale to pixels and to add a 2 pixel border around the r (8x8) * scaleFactor
        var size = Utility.ScalePixels(8);
        var hsize = (int)(size * 0.5);
        Rectangle r = new Rectangle((int)Origin.X - hsize, (int)Origin.Y - hsize, size, size);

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

#pragma warning restore IDE1006 // Naming Styles
