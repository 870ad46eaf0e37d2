/*
 * Keeps the canvas's drawables in one dictionary keyed by id, plus a per-id table of named
 * attributes, and maps shapes between Rhino world coordinates and canvas pixels.
 * SetModelTransforms must run before anything reads ModelTransforms, since that field stays null
 * until then; AddDrawableFromWorld and grip deletion both read it. Ids come from CanvasDrawable's
 * static generator and double as each shape's selection-mask color, so the mask background's color
 * is kept out of them. Grips live in their owner's Grips dictionary and reach the shared
 * dictionary through AddGripsForDrawable, and lookup and deletion reach into those dictionaries as
 * well.
 */
using Eto.Drawing;
using IxdeTo;
using IxdeTo.Parts;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable IDE1006 // Naming Styles

namespace FenreRio.UX;

public class CanvasModel
{
    #region Constructors

    /// <summary>
    /// Only the size is stored here; the world-canvas mapping is set separately by
    /// SetModelTransforms.
    /// </summary>
    public CanvasModel(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    #endregion

    #region Canvas drawables management

    /// <summary>
    /// A drawable's id is later read as an ARGB mask color, so the background's ARGB value is
    /// passed as an exclusion.
    /// </summary>
    public T CreateDrawable<T>() where T : CanvasDrawable, new()
    {
        int id = CanvasDrawable.GetNextId(new List<int> { SelectionMaskBackColor.ToArgb() });
        // new T() already draws an id through the parameterless constructor, and that id is then
        // replaced; both end up in the shared used-id set.
        T drawable = new T();
        drawable.Id = id;
        return drawable;
    }

    /// <summary>
    /// Attributes are removed first, for any id. The lookup goes through GetDrawable, so a grip
    /// held only in its owner's Grips is found too. The result is false when nothing matches, when
    /// the drawable is of another type, or when the owner refuses to drop a grip's point; whatever
    /// was found is disposed in every case, which releases its id.
    /// </summary>
    public bool DeleteDrawable(int id)
    {
        // attributes
        DeleteAttributesForDrawable(id);
        // drawable
        var drawable = GetDrawable(id);        
        var deleted = false;
        if (drawable != null)
        {
            switch (drawable)
            {
                // The owner's grips are stored under their own ids, so they are removed before the
                // owner.
                case EditableDrawable e:
                    {
                        foreach (var g in e.Grips.Values)
                            m_drawables.Remove(g.Id);

                        deleted = m_drawables.Remove(id);
                        break;
                    }
                // Deleting a grip removes its owner's point at OwnerPointIndex, rebuilds the
                // owner's world geometry through the canvas-to-world transform, and replaces all
                // its grips, since the indices of later points have shifted. A rectangle refuses
                // the removal, so deleted stays false for its grips.
                case GripDrawable g:
                    {
                        deleted = g.Owner.RemovePointAt(g.OwnerPointIndex);
                        g.Owner.ComputeWorldGeometry(GetCanvas2World());
                        g.Owner.Grips.Clear();
                        g.Owner.UpdateGrips();
                        break;
                    }
                case PivotDrawable p:
                    {
                        deleted = m_drawables.Remove(id);
                        break;
                    }
            }
            
            drawable.Dispose();
        }
        return deleted;
    }

    /// <summary>
    /// &amp;= does not short-circuit, so every drawable is tried even after one fails; the result
    /// is true only if all were deleted, and true for an empty sequence.
    /// </summary>
    public bool DeleteDrawables(IEnumerable<CanvasDrawable> drawables)
    {
        var removed = true;
        foreach (var drawable in drawables)
        {
            removed &= DeleteDrawable(drawable.Id);
        }
        return removed;
    }

    /// <summary>
    /// Also empties the used-id set, which is static and so shared with every other model.
    /// </summary>
    public void ClearDrawables()
    {
        Attributes.Clear();
        m_drawables.Clear();
        CanvasDrawable.ResetContext();
    }

    /// <summary>
    /// Pivot ids are collected first and deleted after the loop, because DeleteDrawable removes
    /// from the very dictionary being enumerated, which would throw.
    /// </summary>
    public void DeselectAll()
    {
        List<int> pivotIds = [];
        foreach (var drawable in Drawables.Values)
        {
            switch (drawable)
            {
                case PivotDrawable pivot:
                    pivotIds.Add(pivot.Id);  // Pivots need to be deleted
                    break;
                default:
                    drawable.Selected = false;
                    break;
            }
        }
        // delete pivots as they are not selectable in the canvas
        foreach (int id in pivotIds)
            DeleteDrawable(id);
    }

    /// <summary>
    /// Grips leave the shared dictionary only; they stay in their owners' Grips and are neither
    /// disposed nor deselected. Ids are collected first for the same enumeration reason as in
    /// DeselectAll.
    /// </summary>
    public void DeselectAllGrips()
    {
        List<int> gripIds = [];
        foreach (var drawable in Drawables.Values)
        {
            switch (drawable)
            {
                case GripDrawable grip:
                    gripIds.Add(grip.Id);  // Grips need to be deleted
                    break;
            }
        }
        foreach (int id in gripIds)
            m_drawables.Remove(id);
    }

    /// <summary>
    /// Dictionary.Add throws on a duplicate id, so a drawable can be added only once.
    /// </summary>
    public void AddDrawable(CanvasDrawable drawable)
    {
        m_drawables.Add(drawable.Id, drawable);
    }

    public void AddDrawables(IEnumerable<CanvasDrawable> drawables)
    {
        foreach (var drawable in drawables)
        {
            m_drawables.Add(drawable.Id, drawable);
        }
    }

    /// <summary>
    /// Old grip ids go first because UpdateGrips may keep the same grip objects, and adding them
    /// again would throw on the duplicate key.
    /// </summary>
    public void AddGripsForDrawable(EditableDrawable drawable)
    {
        foreach (var g in drawable.Grips.Values)
            m_drawables.Remove(g.Id);
        drawable.UpdateGrips();
        AddDrawables(drawable.Grips.Values);
    }

    /// <summary>
    /// A closed PolylineCurve becomes a polygon, an open one a polyline, a NurbsCurve a curve
    /// through its control points, and a Point a text label; any other geometry gives null and
    /// nothing is added.
    /// </summary>
    public CanvasDrawable? AddDrawableFromWorld(GeometryBase geo, string text, Font font, float fontSize)
    {
        var bbox = geo.GetBoundingBox(false);
        // pt is the world box's top-left, min X with max Y, because world Y points up: a box from
        // (0,0) to (10,5) gives (0,5).
        var pt = bbox.Min;
        pt.Y += bbox.Diagonal.Y;

        CanvasDrawable? drawable = null;
        var world2canvas = GetWorld2Canvas();
        pt.Transform(world2canvas);

        switch (geo)
        {
            case PolylineCurve edgecrv:
                {
                    if (edgecrv.IsClosed)
                    {
                        PolygonDrawable polygon = CreateDrawable<PolygonDrawable>();
                        polygon.Origin = new PointF((float)pt.X, (float)pt.Y);

                        // A closed polyline repeats its first point at the end, so the last one is
                        // skipped.
                        for (var i = 0; i < edgecrv.PointCount - 1; i++)
                        {
                            var p = edgecrv.Point(i);
                            p.Transform(world2canvas);
                            polygon.AddPoint((float)p.X, (float)p.Y);
                        }

                        drawable = polygon;
                    }
                    else
                    {
                        PolylineDrawable polyline = CreateDrawable<PolylineDrawable>();
                        // Each AddPoint on a polyline resets Origin to the minimum of its canvas
                        // points, so this value lasts only until the first point is added.
                        polyline.Origin = new PointF((float)pt.X, (float)pt.Y);
                        for (int i = 0; i < edgecrv.PointCount; i++)
                        {
                            var p = edgecrv.Point(i);
                            p.Transform(world2canvas);
                            polyline.AddPoint((float)p.X, (float)p.Y);
                        }
                        drawable = polyline;
                    }
                    break;
                }
            case NurbsCurve splinecrv:
                {
                    CurveDrawable curve = CreateDrawable<CurveDrawable>();
                    curve.Origin = new PointF((float)pt.X, (float)pt.Y);

                    for (int i = 0; i < splinecrv.Points.Count; i++)
                    {
                        var cp = splinecrv.Points[i];
                        var p = cp.Location;
                        p.Transform(world2canvas);
                        // Control points are rounded to whole pixels here, halves going to even,
                        // while polylines keep float coordinates.
                        curve.AddPoint(p.X.ToInt(), p.Y.ToInt());
                    }

                    drawable = curve;
                    break;
                }
            case Rhino.Geometry.Point point:
                {
                    TextDrawable textDrawable = CreateDrawable<TextDrawable>();
                    // pt has already been transformed to canvas.
                    var p = new Point3d(pt);
                    textDrawable.Origin = new PointF((float)p.X, (float)p.Y);
                    textDrawable.Text = text;
                    textDrawable.TextFont = font;
                    textDrawable.FontSize = fontSize;

                    drawable = textDrawable;
                    break;
                }
        }

        if (drawable != null)
        {
            drawable.WorldGeometry = geo;
            AddDrawable(drawable);
        }

        return drawable;
    }

    /// <summary>
    /// Top-level ids are found directly; otherwise each editable drawable's Grips is searched, so a
    /// grip is found even if it was never added to the shared dictionary.
    /// </summary>
    public CanvasDrawable? GetDrawable(int id)
    {
        if (Drawables.ContainsKey(id))
            return Drawables[id];
        else
        {
            foreach(var drawable in Drawables)
            {
                switch (drawable.Value)
                {
                    case EditableDrawable e:
                        foreach(var grip in e.Grips)
                        {
                            if (grip.Value.Id == id)
                                return grip.Value;
                        }
                        break;
                }
            }
        }
        return null;
    }

    #endregion

    #region Canvas-World transforms

    /// <summary>
    /// Fits the world box into the largest centered square on the canvas. For a box 20 wide and 10
    /// high on an 800x600 canvas, offsetY is 5, so the square is 20 by 20 around the box; the
    /// canvas is landscape, so worldScale is 600/20 = 30 and squareOffsetX is (800-600)/2 = 100,
    /// and world (Min.X, Max.Y+5) lands at canvas (100, 0).
    /// </summary>
    public void SetModelTransforms(float canvasWidth, float canvasHeight, BoundingBox worldBbox)
    {
        // Encapsulate the drawing area (the bbox of world points) to a square,
        // as the canvas width/height may not be the same
        var offsetX = worldBbox.Diagonal.X < worldBbox.Diagonal.Y
                        ? (worldBbox.Diagonal.X - worldBbox.Diagonal.Y) * 0.5
                        : 0.0;
        // offsetX is negative for a tall box and offsetY positive for a wide one; added to Min.X
        // and Max.Y below, either one moves the square's top-left out by half the difference in
        // side lengths.
        var offsetY = worldBbox.Diagonal.X < worldBbox.Diagonal.Y
                        ? 0.0
                        : (worldBbox.Diagonal.X - worldBbox.Diagonal.Y) * 0.5;

        var portrait = canvasWidth < canvasHeight;
        var maxLenAxis = Math.Max(worldBbox.Diagonal.X, worldBbox.Diagonal.Y);
        // Scale world to fit canvas, (use Max because trying to get a scale to make it fit)
        var worldScale = (portrait 
            ? canvasWidth / maxLenAxis
            : canvasHeight / maxLenAxis);

        // Canvas translation of the square to maintain aspect
        // One of these offsets (Y for Portrait; X for landscape) will be 0.0
        var squareOffsetX = portrait ? 0.0 : (canvasWidth - canvasHeight) * 0.5;
        var squareOffsetY = portrait ? (canvasHeight - canvasWidth) * 0.5 : 0.0;

        // W2C matrix
        // Note that screen Y is positive down and world Y is positive up
        
        var T1 = Transform.Translation(Point3d.Origin - new Point3d(worldBbox.Min.X + offsetX, worldBbox.Max.Y + offsetY, 0.0));
        // The negative Y scale turns world Y-up into screen Y-down, and the zero Z scale flattens
        // everything onto the canvas plane.
        var S1 = Transform.Scale(Plane.WorldXY, worldScale, -worldScale, 0.0);
        var T2 = Transform.Translation(new Vector3d(squareOffsetX, squareOffsetY, 0.0));
        // Applied right to left: T1 moves the square's top-left to the origin, S1 scales and
        // flips, T2 centers the square on the canvas.
        var w2c = T2 * S1 * T1;

        // Inverse to get the C2W matrix
        if (!w2c.TryGetInverse(out var c2w) && !c2w.IsValid)
            Logger.Error("Could not compute inverse transform for drawables.");

        // Creates a drawable map based in the inverse canvas2world.
        ModelTransforms = new ModelMapper(w2c, c2w, worldScale, 1.0 / worldScale);
    }

    /// <summary>
    /// Throws if SetModelTransforms has not run, as ModelTransforms is still null.
    /// </summary>
    public Transform GetCanvas2World()
    {
        return ModelTransforms.Canvas2World;
    }

    public Transform GetWorld2Canvas()
    {
        return ModelTransforms.World2Canvas;
    }

    /// <summary>
    /// ScaleC2W is the reciprocal of ScaleW2C, e.g. 1/30 for a scale of 30.
    /// </summary>
    public class ModelMapper
    {
        public Transform World2Canvas { get; set; } = Transform.Identity;
        public Transform Canvas2World { get; set; } = Transform.Identity;

        public double ScaleW2C { get; set; } = 1.0;  // Zoom in
        public double ScaleC2W { get; set; } = 1.0;  // Zoom out

        public ModelMapper(Transform w2c, Transform c2w, double scaleW2C, double scaleC2W)
        {
            World2Canvas = w2c;
            Canvas2World = c2w;

            ScaleW2C = scaleW2C;
            ScaleC2W = scaleC2W;
        }
    }
    #endregion

    #region Attributes Management
    public static readonly string AttrProcKey = "proc";
    public static readonly string AttrNotesKey = "notes";

    /// <summary>
    /// Inserts or overwrites one value, creating the id's table on first use. A Processing stored
    /// under AttrProcKey is subscribed to the drawable's OnAttributeUpdated only if the drawable is
    /// already in Drawables, so an attribute set before AddDrawable gets no subscription.
    /// </summary>
    public void SetAttributeForDrawable(int id, string name, object value)
    {
        if (Attributes.ContainsKey(id))
        {
            if (Attributes[id].ContainsKey(name))
                Attributes[id][name] = value;
            else
                Attributes[id].Add(name, value);
        }
        else
        {
            var entries = new Dictionary<string, object>();
            entries.Add(name, value);
            
            Attributes.Add(id, entries);
        }

        // listen for processing attribute update
        if (name == AttrProcKey)
        {
            if (value is Processing proc && Drawables.ContainsKey(id))
            {
                proc.PropertyChanged += Drawables[id].OnAttributeUpdated;
            }
        }
    }

    /// <summary>
    /// Null when the id or the name is absent, and also when the stored value is not a T.
    /// </summary>
    public T? GetAttributeForDrawable<T>(int id, string name) where T : class
    {
        if (!Attributes.ContainsKey(id))
            return null;

        if (!Attributes[id].ContainsKey(name))
            return null;

        return Attributes[id][name] as T;
    }

    /// <summary>
    /// A null or empty name removes the id's whole table, otherwise only that entry; false when
    /// either is absent.
    /// </summary>
    public bool DeleteAttributesForDrawable(int id, string name = "")
    {
        if (!Attributes.ContainsKey(id))
            return false;

        if (string.IsNullOrEmpty(name))
            return Attributes.Remove(id);

        return Attributes[id].Remove(name);
    }

    #endregion

    #region Accessors and members

    //------- Members
    private Dictionary<int, CanvasDrawable> m_drawables = new Dictionary<int, CanvasDrawable>();

    private int m_width;
    private int m_height;

    //------- Accessors
    public IReadOnlyDictionary<int, CanvasDrawable> Drawables => m_drawables;

    /// <summary>
    /// Built anew on each read, from the shared dictionary only, so grips count only once they have
    /// been added to it.
    /// </summary>
    public List<int> SelectedDrawableIds
    {
        get
        {
            List<int> ret = new List<int>();
            foreach(var drawable in Drawables)
            {
                if (drawable.Value.Selected == true)
                    ret.Add(drawable.Value.Id);
            }
            return ret;
        }
    }

    public Dictionary<int, Dictionary<string, object>> Attributes = new Dictionary<int, Dictionary<string, object>>();

    /// <summary>
    /// Null until SetModelTransforms assigns it.
    /// </summary>
    public ModelMapper ModelTransforms;

    /// <summary>
    /// Mask background; ids never take its ARGB value, so no shape's mask color can match it.
    /// </summary>
    public readonly Color SelectionMaskBackColor = Colors.White;

    #endregion
}

#pragma warning restore IDE1006 // Naming Styles
