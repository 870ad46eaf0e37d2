/*
 * Converts a parsed pattern model into Rhino document objects and pattern nodes. It adds layers
 * and note annotations first, then one curve per base line, then each derived entity (margins,
 * markers, mirrors, notches, stabs, chains, boundaries and transforms) as a node on curves
 * recorded earlier, then parts, the grading table with its centres and rules, and finally the
 * document's pattern properties. Entities find their parents through the model's GetNode and
 * GetObjectId by line reference, and builders record their result, or a null object on failure,
 * with AddCurve under the entity's key; that is why Build runs the stages in a fixed order.
 * Intersections chosen from stored intersect-line data travel as JIntersectionEvent parameter
 * pairs, with NaN marking a failed search, and extension nodes collected while entities are built
 * are grouped into their own part at the end of BuildParts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;

using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;

namespace JPatternImport
{
    /// <summary>
    /// Pairs one Rhino document with one parsed model. Each build step reads model entities and
    /// writes both document objects and curve records back into the model. The extender list filled
    /// during entity building is consumed by BuildParts.
    /// </summary>
    public class PatternModelBuilder
    {
        #region Fields
        private PatternModel m_patternModel;
        private RhinoDoc m_doc;

        /// <summary>
        /// Edge length below which an interior base point is flagged ShortEdge in BuildBaseLines:
        /// .8 / 1000 is 0.0008 in document units.
        /// </summary>
        private const double MinCornerEdge = .8 / 1000;

        /// <summary>
        /// Every EndExtenderNode created by ExtendAndJoin is appended here, and BuildParts puts all
        /// of them into one part named "Check Extenders" after the regular parts.
        /// </summary>
        private List<EndExtenderNode> m_endExtenderNodes = new List<EndExtenderNode>();
        /// <summary>
        /// Diagnostic text appended by the intersection and hint steps. BuildBoundary and
        /// BuildChain reset it to empty when they start, so messages from earlier boundaries or
        /// chains are dropped.
        /// </summary>
        private string m_debugLog = "";
        #endregion

        #region Constructor
        /// <summary>
        /// Stores the references only; nothing is read or created until Build is called.
        /// </summary>
        public PatternModelBuilder(RhinoDoc doc, PatternModel model)
        {
            m_patternModel = model;
            m_doc = doc;
        }
        #endregion

        #region Build Functions

        /// <summary>
        /// Runs the stages in dependency order. Layers, notes and base curves come first, because
        /// entities look their parent curves up by line reference. Parts and grading follow the
        /// entities, because they resolve nodes created there, and pattern properties come last.
        /// Only the entity, part and grading stages are wrapped, so an exception there is logged
        /// and the next stage still runs, while an exception in the first three stages or in
        /// BuildPatternProps leaves Build. The result is true whenever Build returns.
        /// </summary>
        public bool Build()
        {
            BuildLayers();
            BuildNotes();
            BuildBaseLines();
            try
            {
                this.BuildEntities();
            }
            catch (Exception e)
            {
                Logger.Error("[IMPORT] Exception building entities:");
                Logger.Error($"{e.Message}\n{e.StackTrace}");
            }

            try
            {
                this.BuildParts();
            }
            catch (Exception e)
            {
                Logger.Error("[IMPORT] Exception building parts:");
                Logger.Error($"{e.Message}\n{e.StackTrace}");
            }

            try
            {
                this.BuildGrading();
            }
            catch (Exception e)
            {
                Logger.Error("[IMPORT] Exception building grading:");
                Logger.Error($"{e.Message}\n{e.StackTrace}");
            }

            this.BuildPatternProps();
            // A single redraw after all stages shows every object added or replaced along the way.
            m_doc.Views.Redraw();
            return true;
        }

        /// <summary>
        /// Adds a layer for a model layer name only when FindLayerByFullPath returns -1 for it;
        /// layers that are found are left untouched.
        /// </summary>
        private void BuildLayers()
        {
            foreach (var layer in m_patternModel.Layers)
            {
                if (Utility.FindLayerByFullPath(m_doc, layer.Name) == -1)
                {
                    var rhinoLayer = new Layer();
                    rhinoLayer.Name = layer.Name;
                    m_doc.Layers.Add(rhinoLayer);
                }
            }
        }

        /// <summary>
        /// Places each note as a document annotation and stores its object id in note.TextObjectId,
        /// which BuildPart later uses to put the note into its part.
        /// </summary>
        private void BuildNotes()
        {
            // Returning before touching dimension styles means a model with no notes adds no
            // NoteStyle.
            if (m_patternModel.Notes.Count == 0)
                return;

            // An existing NoteStyle is reused as found; only a newly added one gets the 3.0 text
            // height and arrow length.
            DimensionStyle dimStyle = m_doc.DimStyles.FindName("NoteStyle");
            int dimStyleIndex = -1;
            if (dimStyle == null)
            {
                dimStyleIndex = m_doc.DimStyles.Add("NoteStyle");
                dimStyle = m_doc.DimStyles[dimStyleIndex];
                dimStyle.TextHeight = 3.0;
                dimStyle.LeaderArrowLength = 3.0;
            }
            else
                dimStyleIndex = dimStyle.Index;
            for (int i = 0; i < m_patternModel.Notes.Count; i++)
            {
                var note = m_patternModel.Notes[i];

                // create text object
                var textEntity = new TextEntity();
                textEntity.PlainText = note.Text;
                textEntity.TextVerticalAlignment = TextVerticalAlignment.Bottom;
                textEntity.TextHeight = 3.0;
                // The text lies on a plane parallel to world XY, with its origin at the note
                // position and z = 0.
                textEntity.Plane = new Plane(new Point3d(note.X, note.Y, 0), Vector3d.ZAxis);

                // A leader is drawn when both arrow coordinates are set. The elbow is 1 unit from
                // the text, on the side the arrow points to.
                if (!double.IsNaN(note.ArrowX) && !double.IsNaN(note.ArrowY))
                {
                    // dirX is +1 when the arrow is at or to the right of the note and -1 when it
                    // is to the left. Example: a note at (20,5) with its arrow at (10,5) gives -1,
                    // so the leader runs (10,5) to (19,5) to (20,5).
                    double dirX = note.ArrowX - note.X >= 0 ? 1 : -1;
                    var pointList = new List<Point2d>();
                    pointList.Add(new Point2d(note.ArrowX, note.ArrowY));
                    Guid leaderId;

                    if (dirX < 0)
                    {
                        pointList.Add(new Point2d(note.X + dirX, note.Y));
                        pointList.Add(new Point2d(note.X, note.Y));
                    }
                    else
                    {
                        // For an arrow on the right, the leader attaches at the right edge of the
                        // text, taken from the bounding box of the TextEntity built above, so the
                        // elbow sits one unit past that edge.
                        var bbox = textEntity.GetBoundingBox(true);
                        pointList.Add(new Point2d(bbox.Max.X + dirX, note.Y));
                        pointList.Add(new Point2d(bbox.Max.X, note.Y));
                    }
                    // The leader carries the note text itself, so in this branch the TextEntity is
                    // used only for measuring and is never added; the leader's id becomes the
                    // note's object id.
                    leaderId = m_doc.Objects.AddLeader(note.Text, Plane.WorldXY, pointList);
                    var leaderObj = Utility.FindObject(m_doc, leaderId);
                    var leader = leaderObj.Geometry as Leader;
                    note.TextObjectId = leaderId;
                    // The size changes are made on the document object's leader geometry, and
                    // CommitChanges writes the edited geometry back to that object.
                    leader.LeaderArrowSize = 3.0;
                    leader.TextHeight = 3.0;
                    leaderObj.CommitChanges();
                }
                else
                {
                    // If either arrow coordinate is NaN, the note becomes plain text and no leader
                    // is drawn.
                    note.TextObjectId = m_doc.Objects.AddText(textEntity);
                }
            }
        }

        /// <summary>
        /// Repairs only one shape: exactly three points whose first and last coincide (distance
        /// below double.Epsilon, in effect identical). It then returns a two-point polyline from
        /// the first two points; for example, (0,0),(5,0),(0,0) gives the segment (0,0)-(5,0). Any
        /// other input returns null, and the list passed by ref is not altered.
        /// </summary>
        private Curve TryCorrectPolylineCurve(ref Point3dList points)
        {
            Curve crv = null;
            if (points.Count == 3)
            {
                if (points[0].DistanceTo(points[2]) < double.Epsilon)
                {
                    var newPoints = new Point3dList();
                    newPoints.Add(new Point3d(points[0]));
                    newPoints.Add(new Point3d(points[1]));

                    crv = new PolylineCurve(newPoints);
                }
            }
            return crv;
        }

        /// <summary>
        /// Separates consecutive points closer than float.Epsilon, editing the list in place, and
        /// returns false if any such pair was found. A run of coincident points is spread toward
        /// the next distinct point when one follows. When the run ends the list it is spread back
        /// toward the previous point. When the whole list from index 0 is one repeated point, the
        /// duplicates are removed.
        /// </summary>
        private static bool CheckPolylinePoints(Point3dList points)
        {
            bool check = true;
            for (int i = 0; i < points.Count - 1; i++)
            {
                int nextIndex = i + 1;
                var distance = (points[nextIndex] - points[i]).Length;
                if (distance < float.Epsilon)
                {
                    // Counts how many points after i coincide with points[i]; on exit, nextIndex
                    // is the last point of that run.
                    int numDuplicates = 1;
                    check = false;
                    // found a duplicate
                    for (; nextIndex + 1 < points.Count; nextIndex++)
                    {
                        if ((points[nextIndex + 1] - points[i]).Length >= float.Epsilon)
                        {
                            break;
                        }
                        ++numDuplicates;
                    }

                    if (nextIndex + 1 < points.Count)
                    {
                        // move duplicate points forward
                        Point3d nextPoint = points[nextIndex + 1];
                        // Duplicate number j (1-based) moves j steps along the direction to the
                        // next distinct point, each step a tenth of that gap capped at 0.1.
                        // Example: for (0,0),(0,0),(10,0) the gap is 10 and the step min(0.1, 1) =
                        // 0.1, so the second point moves to (0.1,0) while the first stays.
                        var forwardDir = new Vector3d(nextPoint - points[nextIndex]);
                        var forwardSep = forwardDir.Length / 10;
                        forwardSep = Math.Min(1e-1, forwardSep);
                        forwardDir.Unitize();
                        for (int j = 0; j < numDuplicates; ++j)
                        {
                            points[i + j + 1] += forwardSep * (j + 1) * forwardDir;
                        }
                    }
                    else if (i != 0)
                    {
                        Point3d prevPoint = points[i - 1];
                        // The run ends the list, so its points except the last move back toward
                        // points[i - 1], the one nearest the run's end moving least. Example: for
                        // (0,0),(5,0),(5,0) the middle point moves 0.1 toward the origin, to
                        // (4.9,0).
                        var backwardDir = new Vector3d(prevPoint - points[nextIndex]);
                        var backwardSep = backwardDir.Length / 10;
                        backwardSep = Math.Min(1e-1, backwardSep);
                        backwardDir.Unitize();
                        for (int j = 0; j < numDuplicates; ++j)
                        {
                            points[nextIndex - 1 - j] += backwardSep * (j + 1) * backwardDir;
                        }
                    }
                    else
                    {
                        // Every point equals the first, so the duplicates are removed at index 1
                        // and a single point remains; BuildBaseLines checks for that one-point
                        // result.
                        for (int j = 1; j <= numDuplicates; ++j)
                        {
                            points.RemoveAt(1);
                        }
                    }
                }
            }
            return check;
        }

        /// <summary>
        /// Splits a mixed base line into runs and appends one segment per run. A run of corner
        /// points becomes a polyline, a run of smooth points a B-spline through them, and a run of
        /// only two points a straight polyline either way. Corner flags and distances come from
        /// baseLine.Points while coordinates come from points, so the two lists must stay
        /// index-aligned. Returns null when no segment could be appended.
        /// </summary>
        private static PolyCurve GetPolycurve(BaseLine baseLine, Point3dList points)
        {
            var polycurve = new PolyCurve();
            bool samePoints = true;
            for (int i = 0; i < baseLine.Points.Count - 1; i++)
            {
                BasePoint point = baseLine.Points[i];
                if (i != 0)
                {
                    // The run type is first taken from point i, then overwritten at j == i + 1 by
                    // the next point's flag, so in effect the second point of the run decides
                    // between a corner run and a smooth run.
                    samePoints = point.HasCorner();
                }
                var subCurvePoints = new Point3dList();
                subCurvePoints.Add(points[i]);
                for (int j = i + 1; j < baseLine.Points.Count; j++)
                {
                    BasePoint nextPoint = baseLine.Points[j];
                    double distances = (nextPoint.Point - baseLine.Points[j - 1].Point).Length;

                    bool nextHasCorner = nextPoint.HasCorner();
                    if (j == i + 1)
                    {
                        samePoints = nextHasCorner;
                    }

                    // A corner run takes only corner points, while a smooth run takes every point,
                    // including the corner that ends it. Points whose distance from their
                    // predecessor is at most double.Epsilon are left out.
                    if (nextHasCorner || !samePoints)
                    {
                        if (distances > Double.Epsilon)
                        {
                            subCurvePoints.Add(points[j]);
                        }
                    }

                    // The run stops at the first point whose corner flag differs from the run
                    // type. For a corner run that point is not included; for a smooth run it was
                    // already added above.
                    if (samePoints ^ nextHasCorner)
                    {
                        break;
                    }
                }
                if (subCurvePoints.Count > 1)
                {
                    int totalPoints = subCurvePoints.Count;
                    // Two-point runs become straight polylines even when smooth; invalid segments
                    // are skipped without logging.
                    if (samePoints || subCurvePoints.Count == 2)
                    {
                        PolylineCurve subPolycurve = new PolylineCurve(subCurvePoints);
                        if (subPolycurve != null && subPolycurve.IsValid)
                        {
                            polycurve.Append(subPolycurve);
                        }
                    }
                    else
                    {
                        var subCurve = CrispinInterpolator.ConvertToBSpline(subCurvePoints);
                        if (subCurve != null && subCurve.IsValid)
                        {
                            polycurve.Append(subCurve);
                        }
                    }
                    // Moves i to the run's last added point (the loop's i++ supplies the final
                    // step), so consecutive segments share an end point. Example: with points 1
                    // and 2 as corners and 3 smooth, the run 0,1,2 becomes a polyline, i becomes
                    // 2, and the next run 2,3,4 becomes a B-spline.
                    i += totalPoints - 2;
                }
            }

            if (polycurve.SegmentCount > 0)
            {
                return polycurve;
            }
            return null;
        }

        /// <summary>
        /// Builds a document curve for each base line where possible and records it in the model
        /// under the line's Key with its Index. A line that fails, or has no points, is recorded
        /// with a null object so its key is still present. The kind of curve follows the count of
        /// interior corners: a straight line or polyline, a smooth B-spline, or a mixed polycurve.
        /// </summary>
        private void BuildBaseLines()
        {
            var attributes = new ObjectAttributes();
            int linetypeCount = m_doc.Linetypes.Count;
            attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
            attributes.LinetypeIndex = 0;

            for (int i = 0; i < m_patternModel.BaseLines.Count; i++)
            {
                var baseLine = m_patternModel.BaseLines[i];
                int nCorners = 0;
                var points = new Point3dList(baseLine.Points.Count);
                // gradeRef is the first non-zero point grade on the line, or 0 if there is none;
                // it is passed to AddGradingInfo for lines that succeed.
                var gradeRef = 0;
                foreach (var p in baseLine.Points)
                {
                    if (p.Grade != 0)
                    {
                        gradeRef = p.Grade;
                        break;
                    }
                }

                for (int pi = 0; pi < baseLine.Points.Count; pi++)
                {
                    var p = baseLine.Points[pi];
                    // Only interior points are examined, so end points are never flagged ShortEdge
                    // or counted as corners. ShortEdge is set before HasCorner is queried for the
                    // same point.
                    if (pi > 0 && pi < baseLine.Points.Count - 1)
                    {
                        var previousDist = p.Point.DistanceTo(baseLine.Points[pi - 1].Point);
                        if (previousDist > Double.Epsilon)
                        {
                            var nextDist = p.Point.DistanceTo(baseLine.Points[pi + 1].Point);
                            // A point gets ShortEdge when it is not coincident with either
                            // neighbour and at least one of its two edges is shorter than
                            // MinCornerEdge. Example: edges of 0.0005 and 2 flag the point, while
                            // edges of 0 and 0.0005 do not, because the previous edge is zero.
                            if (previousDist < MinCornerEdge || nextDist < MinCornerEdge)
                            {
                                if (nextDist > Double.Epsilon)
                                {
                                    p.ShortEdge = true;
                                }
                            }
                        }

                        if (p.HasCorner())
                        {
                            nCorners++;
                        }
                    }

                    // The Z coordinate is dropped: each point is placed at z = 0.
                    points.Add(p.Point.X, p.Point.Y, 0);
                }

                bool isLine = false;
                bool isPolyline = false;

                // Classification: two points, or every interior point a corner (nCorners == Count
                // - 2), gives a straight line or polyline; no interior corner gives a smooth
                // curve; anything between gives a mixed polycurve. Example: 5 points with 3
                // corners make a polyline, with 0 corners a B-spline, and with 1 corner a
                // polycurve. A single point also sets isPolyline but is handled by the Count == 1
                // branch.
                if (points.Count == 2 || nCorners == points.Count - 2)
                {
                    isLine = true;
                }
                else if (nCorners == 0)
                {
                    isPolyline = true;
                }

                if (points.Count > 1)
                {
                    if (isLine)
                    {
                        // CheckPolylinePoints runs only on the straight and smooth paths, where
                        // point indexes no longer need to match baseLine.Points. The mixed path
                        // skips it because GetPolycurve reads both lists by index.
                        CheckPolylinePoints(points);
                        if (points.Count == 1)
                        {
                            Logger.Error($"Invalid (one point) polyline created (key={baseLine.Key})");
                            // A line that collapsed to one point is recorded with a null object
                            // and a new GradeCentre as its entity rather than the base line, and
                            // then skipped.
                            m_patternModel.AddCurve(null, baseLine.Key, new GradeCentre(), baseLine.Index);
                            continue;
                        }

                        Curve crv = null;

                        if (points.Count == 2)
                            crv = new LineCurve(points[0], points[1]);
                        else
                            crv = new PolylineCurve(points);
                        // For an invalid line or polyline, the only repair tried is the closed
                        // three-point case of TryCorrectPolylineCurve; any other case leaves crv
                        // null and the line is logged.
                        if (crv == null || !crv.IsValid)
                        {
                            crv = TryCorrectPolylineCurve(ref points);
                        }

                        if (crv != null && crv.IsValid)
                        {
                            // On success the curve is added to the document and recorded under Key
                            // with the line's Index. Its grade reference is stored, a node is
                            // acquired for the object, and the node's ProgressiveId is set to the
                            // line's Key.
                            var guid = m_doc.Objects.AddCurve(crv);
                            var rhinoObj = Utility.FindObject(m_doc, guid);
                            m_patternModel.AddCurve(rhinoObj, baseLine.Key, baseLine, baseLine.Index);
                            m_patternModel.AddGradingInfo(gradeRef, baseLine);
                            var baseCurveNode = NodeRegistry.AcquireNode(m_doc, rhinoObj);
                            baseCurveNode.ProgressiveId = baseLine.Key;
                            SetMarkSpace(baseLine.LineStyle, rhinoObj);
                        }
                        else
                        {
                            Logger.Error($"Invalid polyline created (key={baseLine.Key})");
                            m_patternModel.AddCurve(null, baseLine.Key, baseLine, baseLine.Index);
                        }
                    }
                    else
                    {
                        Curve polyCrv = null;
                        if (isPolyline)
                        {
                            CheckPolylinePoints(points);
                            // A smooth line (no interior corners) becomes one B-spline through all
                            // of its points once duplicates have been separated.
                            polyCrv = CrispinInterpolator.ConvertToBSpline(points);
                        }
                        else
                        {
                            polyCrv = GetPolycurve(baseLine, points);
                            // A polycurve that fails validation is retried in its NURBS form
                            // before the line is given up.
                            if (polyCrv != null && !polyCrv.IsValid)
                                polyCrv = polyCrv.ToNurbsCurve();
                        }

                        if (polyCrv != null && polyCrv.IsValid)
                        {
                            var guid = m_doc.Objects.AddCurve(polyCrv);
                            var rhinoObj = Utility.FindObject(m_doc, guid);
                            m_patternModel.AddCurve(rhinoObj, baseLine.Key, baseLine, baseLine.Index);
                            m_patternModel.AddGradingInfo(gradeRef, baseLine);
                            var baseCurveNode = NodeRegistry.AcquireNode(m_doc, rhinoObj);
                            baseCurveNode.ProgressiveId = baseLine.Key;
                            SetMarkSpace(baseLine.LineStyle, rhinoObj);
                        }
                        else
                        {
                            if (polyCrv != null)
                            {
                                // IsValidWithLog fills log with the validation text, which is
                                // written before the generic error.
                                polyCrv.IsValidWithLog(out var log);
                                Logger.Error(log);
                            }
                            Logger.Error($"Invalid polycurve created (key={baseLine.Key})");
                            m_patternModel.AddCurve(null, baseLine.Key, baseLine, baseLine.Index);
                        }
                    }
                }
                else if (points.Count == 1)
                {
                    // A one-point base line is drawn as a small degree-1 curve through four points
                    // 0.05 from it: from left to right, then to the top, then straight down to the
                    // bottom. It gets a node and a record, but no grading info and no linetype
                    // change.
                    var pt = points[0];
                    var ptList =
                        new List<Point3d>(){
                            new Point3d(pt.X - .05, pt.Y, 0),
                            new Point3d(pt.X + .05, pt.Y, 0),
                            new Point3d(pt.X, pt.Y + .05, 0),
                            new Point3d(pt.X, pt.Y - .05, 0),
                        };
                    var guid = m_doc.Objects.AddCurve(Curve.CreateInterpolatedCurve(ptList, 1));
                    var rhinoObj = Utility.FindObject(m_doc, guid);
                    m_patternModel.AddCurve(rhinoObj, baseLine.Key, baseLine, baseLine.Index);
                    var baseCurveNode = NodeRegistry.AcquireNode(m_doc, rhinoObj);
                    baseCurveNode.ProgressiveId = baseLine.Key;
                }
                else
                {
                    // A line with no points is recorded with a null object.
                    m_patternModel.AddCurve(null, baseLine.Key, baseLine, baseLine.Index);
                }
            }
        }

        /// <summary>
        /// Only a positive MarkSpace changes anything: the object then takes its linetype from its
        /// own attributes with linetype index 0, and CommitChanges stores the edited attributes.
        /// </summary>
        private void SetMarkSpace(LineStyle ls, RhinoObject obj)
        {
            if (ls.MarkSpace > 0)
            {
                obj.Attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
                obj.Attributes.LinetypeIndex = 0;
                obj.CommitChanges();
            }
        }

        /// <summary>
        /// Walks every level's entities in level order and list order, so an entity can use curves
        /// built before it in the same pass. Dispatch compares the exact runtime type, so an
        /// instance of a subclass of these types matches no branch and is neither built nor
        /// recorded. A failure inside one entity's builder is caught and recorded, and the loop
        /// moves on.
        /// </summary>
        private void BuildEntities()
        {
            Type gradeCenter = typeof(GradeCentre);
            Type margin = typeof(Margin);
            Type marker = typeof(Marker);
            Type mirror = typeof(Mirror);
            Type gimp = typeof(Gimp);
            Type feature = typeof(Feature);
            Type notch = typeof(Notch);
            Type stabSet = typeof(StabSet);
            Type chain = typeof(Chain);
            Type boundary = typeof(Boundary);
            Type nest = typeof(Nest);
            Type transformation = typeof(Transformation);
            Type offset = typeof(OffsetEntity);
            Type rotate = typeof(RotationEntity);
            Type construction = typeof(Construction);

            // The progress meter runs from 0 to TotalEntitiesCount and is advanced once per
            // entity, whether that entity was built, unmatched or failed.
            StatusBar.ShowProgressMeter(0, m_patternModel.TotalEntitiesCount, I18n.Tr("Importing entities..."), true, true);

            foreach (var level in m_patternModel.Levels)
            {
                for (int i = 0; i < level.Value.Entities.Count; i++)
                {
                    var entity = level.Value.Entities[i];
                    try
                    {
                        var entityType = entity.GetType();
                        if (entityType == gradeCenter)
                        {
                            var graderCenter = (GradeCentre)entity;
                            this.BuildGradeCenter(graderCenter);
                        }
                        else if (entityType == margin)
                        {
                            var m = (Margin)entity;
                            this.BuildMargin(m);
                        }
                        else if (entityType == marker)
                        {
                            var m = (Marker)entity;
                            this.BuildMarker(m);
                        }
                        else if (entityType == mirror)
                        {
                            var m = (Mirror)entity;
                            this.BuildMirror(m);
                        }
                        else if (entityType == gimp)
                        {
                            var m = (Gimp)entity;
                            this.BuildGimp(m);
                        }
                        else if (entityType == feature)
                        {
                            var m = (Feature)entity;
                            this.BuildFeature(m);
                        }
                        else if (entityType == notch)
                        {
                            var m = (Notch)entity;
                            this.BuildNotch(m);
                        }
                        else if (entityType == stabSet)
                        {
                            var m = (StabSet)entity;
                            this.BuildStabSet(m);
                        }
                        else if (entityType == chain)
                        {
                            var m = (Chain)entity;
                            this.BuildChain(m);
                        }
                        else if (entityType == boundary)
                        {
                            var boundaryEntity = (Boundary)entity;
                            this.BuildBoundary(boundaryEntity);
                        }
                        else if (entityType == nest)
                        {
                            var m = (Nest)entity;
                            // Nest entities produce no geometry here; they are only recorded with
                            // a null object.
                            m_patternModel.AddCurve(null, m.Key, m, -1);
                        }
                        else if (entityType == transformation)
                        {
                            var m = (Transformation)entity;
                            this.BuildTransformation(m);
                        }
                        else if (entityType == offset)
                        {
                            var m = (OffsetEntity)entity;
                            this.BuildOffset(m);
                        }
                        else if (entityType == rotate)
                        {
                            var m = (RotationEntity)entity;
                            this.BuildRotation(m);
                        }
                        else if (entityType == construction)
                        {
                            var m = (Construction)entity;
                            this.BuildConstruction(m);
                        }
                    }
                    catch (Exception e)
                    {
                        // Recording a null object under the key marks the entity as failed in the
                        // model after an exception.
                        m_patternModel.AddCurve(null, entity.Key, entity, -1);
                        Logger.Error($"EXCEPTION: {e.Message}\n{e.StackTrace}");
                    }
                    StatusBar.UpdateProgressMeter(1, false);
                }
            }

            StatusBar.HideProgressMeter();
        }
        #endregion

        #region Grade Center
        /// <summary>
        /// Grade centre entities are only recorded with a null object here; the centres themselves
        /// are built later by BuildGrading from the model's grading data.
        /// </summary>
        private void BuildGradeCenter(GradeCentre gradeCenter)
        {
            m_patternModel.AddCurve(null, gradeCenter.Key, gradeCenter, -1);
        }
        #endregion

        #region Margin
        /// <summary>
        /// Reports whether the base at the root of a LineRef chain is extended. It walks LineRef
        /// from entity to entity until it reaches a BaseLine or an entity already marked extended.
        /// The result is written into each intermediate entity's IsExtended, so later queries stop
        /// sooner. Example: margin -&gt; margin -&gt; extended base line sets both margins to true.
        /// A reference with no entity gives false.
        /// </summary>
        private bool IsBaseExtended(int lineRef)
        {
            LevelEntity entity = m_patternModel.GetEntity(lineRef);
            if (entity == null)
            {
                return false;
            }

            if (entity.IsExtended || entity is BaseLine)
            {
                return entity.IsExtended;
            }

            bool isBaseExtended = IsBaseExtended(entity.LineRef);
            entity.IsExtended = isBaseExtended;
            return isBaseExtended;
        }
        /// <summary>
        /// Makes fromNode reach targetNode at one end and returns the node callers should use from
        /// then on. It returns fromNode unchanged when the curves already meet near that end, when
        /// no end can be chosen, or for notches. For a short extension of a base curve it replaces
        /// the curve's geometry in place. Otherwise it creates, registers and returns an
        /// EndExtenderNode. Callers compare the result with fromNode to see whether a new node
        /// appeared.
        /// </summary>
        private PatternNode ExtendAndJoin(PatternNode fromNode, PatternNode targetNode, int refToUpdate, bool nearestPts = false, EndExtenderNode.EExtremity guessedExtreme = EndExtenderNode.EExtremity.Invalid)
        {
            var fromCurve = fromNode.GetCachedCurve("");
            var targetCurve = targetNode.GetCachedCurve("");
            var extreme = guessedExtreme;

            // Without a guessed end, the end of fromNode nearer targetNode is chosen, and
            // nearestPts is passed through to that search.
            if (guessedExtreme == EndExtenderNode.EExtremity.Invalid)
            {
                extreme = EndExtenderNode.FindNearestExtremity(fromNode, targetNode, nearestPts);
            }

            if (FastIntersection.CurveCurve(fromCurve, targetCurve, out var isects, .01))
            {
                // An existing intersection counts as already joined when its parameter on
                // fromCurve lies within 2% of the domain length of the chosen end, or within 40%
                // when the base is extended. Example: domain [0,10] gives 0.2, so a hit at t = 9.9
                // with End chosen returns fromNode; an extended base widens the window to 4.
                double margin = fromCurve.Domain.Length * 0.02;
                if (this.IsBaseExtended(refToUpdate))
                {
                    margin *= 20;
                }
                foreach (var isect in isects)
                {
                    if (RhinoMath.EpsilonEquals(isect.ParameterA, fromCurve.Domain.T0, margin) &&
                        extreme == EndExtenderNode.EExtremity.Start)
                        return fromNode;

                    if (RhinoMath.EpsilonEquals(isect.ParameterA, fromCurve.Domain.T1, margin) &&
                        extreme == EndExtenderNode.EExtremity.End)
                        return fromNode;
                }
            }

            if (extreme != EndExtenderNode.EExtremity.Invalid)
            {
                // The extension is built once as a check. For a base curve, an extension shorter
                // than 10% of the base's own length is joined into the curve directly instead of
                // adding a node.
                var tempCurveForCheck = EndExtenderNode.CreateGeometry(fromCurve, extreme, targetNode.GetCachedCurve(""), false);
                PatternNode patternNode;
                if (fromNode is BaseCurveNode &&
                        tempCurveForCheck != null && tempCurveForCheck.GetLength() < fromCurve.GetLength() * 0.1)
                {
                    // The joined curve replaces the document object's geometry with the original's
                    // direction and domain, so parameters taken on the old curve stay in the same
                    // range. If joining does not give exactly one curve, the original curve is
                    // written back unchanged.
                    var joinCrv = GeometryUtility.JoinCurves(new List<Curve>() { fromCurve, tempCurveForCheck }, 0.01, false);
                    Curve replaceCurve = joinCrv.Length == 1 ? joinCrv[0] : fromCurve;
                    if (!GeometryUtility.HaveCurvesSameDirection(fromCurve, replaceCurve, 0.5))
                    {
                        replaceCurve.Reverse();
                    }
                    replaceCurve.Domain = fromCurve.Domain;
                    m_doc.Objects.Replace(fromNode.RhinoId, replaceCurve);
                    patternNode = fromNode;
                }
                else if (fromNode is NotchNode)
                {
                    patternNode = fromNode;
                }
                else
                {
                    // If the new extender fails to evaluate, fromNode is returned. A successful
                    // one is registered and kept in m_endExtenderNodes for the "Check Extenders"
                    // part.
                    patternNode = EndExtenderNode.Create(fromNode, extreme, targetNode);
                    if (!patternNode.EvaluateNode())
                    {
                        return fromNode;
                    }

                    NodeRegistry.RegisterNode(patternNode);
                    m_endExtenderNodes.Add(patternNode as EndExtenderNode);
                }
                return patternNode;
            }
            return fromNode;
        }
        #endregion

        #region Parts
        /// <summary>
        /// Note references are taken to be the highest numbers used by parts, so the offset is the
        /// largest reference minus the note count. Example: a largest reference of 120 with 5 notes
        /// gives offset 115, and BuildPart maps references 116..120 to notes 0..4. Each part is
        /// built on its own, so a failure in one is written to the command line and the next part
        /// still runs.
        /// </summary>
        private void BuildParts()
        {
            int biggestNoteId = -1;
            foreach (var part in m_patternModel.Parts)
            {
                foreach (int nodeRef in part.PartNodeRefs)
                {
                    if (nodeRef > biggestNoteId)
                        biggestNoteId = nodeRef;
                }
            }
            int notesOffset = biggestNoteId - m_patternModel.Notes.Count;

            foreach (var part in m_patternModel.Parts)
            {
                try
                {
                    this.BuildPart(part, notesOffset);
                }
                catch (Exception e)
                {
                    RhinoApp.WriteLine(e.Message);
                    RhinoApp.WriteLine(e.StackTrace);
                }
            }

            // All end extenders created during entity building go into one extra part, which is
            // added only when there is at least one extender.
            if (m_endExtenderNodes.Count != 0)
            {
                PatternPart patternPart = PartManager.AcquireFromDoc(m_doc).Acquire("Check Extenders");
                foreach (var endNode in m_endExtenderNodes)
                {
                    patternPart.AddNode(endNode);
                }
            }
        }

        /// <summary>
        /// Fills the part named part.Name with nodes for its line references, a print box for each
        /// PrintBox record, and its notes. Multi-markers and their mirrors are expanded so every
        /// sibling enters the part, not just the referenced one. References that resolve to no node
        /// are skipped.
        /// </summary>
        private void BuildPart(Part part, int noteOffset)
        {
            uint docId = Utility.GetIdFromDoc(m_doc);
            PatternPart patternPart = PartManager.AcquireFromDocId(docId).Acquire(part.Name);

            foreach (int p in part.PartLineRefs)
            {
                PatternNode refLine = m_patternModel.GetNode(p);
                if (refLine != null)
                {
                    // A multi-marker's Siblings list holds every marker of its group, itself
                    // included (see BuildMarker), so each of them is added.
                    if (refLine is MarkerNode coreMarker &&
                        coreMarker.IsMultiMarker)
                    {
                        foreach (var rhinoId in coreMarker.Siblings)
                        {
                            patternPart.AddNode(NodeRegistry.Get(docId, rhinoId));
                        }
                    }
                    else if (refLine is MirrorNode mirrorNode)
                    {
                        // For a mirror of a multi-marker, the mirrors of every sibling marker are
                        // added. They are chosen among each sibling's dependants by having the
                        // same MirrorLine as the referenced mirror.
                        if (NodeRegistry.Get(docId, mirrorNode.ParentObjectId) is MarkerNode parentMarker &&
                            parentMarker.IsMultiMarker)
                        {
                            foreach (var markerMirrorId in parentMarker.Siblings)
                            {
                                foreach (var mirrorId in NodeRegistry.Get(docId, markerMirrorId).Dependant)
                                {
                                    if (NodeRegistry.Get(docId, mirrorId) is MirrorNode mirrorSib &&
                                        mirrorSib.MirrorLine == mirrorNode.MirrorLine)
                                    {
                                        patternPart.AddNode(mirrorSib);
                                    }
                                }
                            }
                        }
                        else patternPart.AddNode(refLine);
                    }
                    else
                        patternPart.AddNode(refLine);
                }
            }

            foreach (var pb in part.PrintBoxes)
            {
                // A print box whose boundary reference resolves to no node is skipped with a
                // warning.
                PatternNode boundaryNode = m_patternModel.GetNode(pb.BoundaryLineRef);
                if (boundaryNode == null)
                {
                    Logger.Warning("[IMPORT] PrintBox lineRef pointing at null entity");
                    continue;
                }

                Boundary boundaryEntity = m_patternModel.GetEntity(pb.BoundaryLineRef) as Boundary;

                Point3d originPrintBox = Point3d.Unset;
                var printBoxOffset = new Vector3d(pb.xOffset, pb.yOffset, 0);
                Curve boundaryCurve = boundaryNode.GetCachedCurve("");

                // With a Boundary entity, the lock point is found by counting reference points
                // along the boundary. Otherwise, if the part has an external boundary, the box is
                // anchored at that boundary's start and offset to the centre of the part's
                // bounding box. In all remaining cases, or when no lock point was found, the start
                // of the boundary curve is used.
                if (boundaryEntity != null)
                {
                    originPrintBox = GetPrintBoxPointFromBoundary(pb, boundaryCurve, boundaryEntity);
                }
                else if (patternPart.GetExternalBoundary() is BoundaryNode externalBoundary)
                {
                    boundaryNode = externalBoundary;
                    boundaryCurve = externalBoundary.GetCachedCurve("");
                    originPrintBox = boundaryCurve.PointAtStart;
                    printBoxOffset = patternPart.GetBoundingBox("").Center - originPrintBox;
                }

                if (originPrintBox == Point3d.Unset)
                {
                    originPrintBox = boundaryCurve.PointAtStart;
                }

                double boundaryParam;
                // The anchor must lie within 0.1 of the boundary curve; otherwise the box is
                // dropped.
                if (!boundaryCurve.ClosestPoint(originPrintBox, out boundaryParam, 0.1))
                {
                    continue;
                }

                var printBoxNode = PrintBoxNode.Create(boundaryNode);
                printBoxNode.Rotation = pb.BoxRotation;
                printBoxNode.ScaleFactor = pb.Style.TextStyleSize;
                // Options is read at indexes 0 to 5, so each print box record needs at least six
                // options.
                printBoxNode.PrintModelName = pb.Options[0];
                printBoxNode.PrintPartName = pb.Options[1];
                printBoxNode.PrintSize = pb.Options[2];
                printBoxNode.PrintArea = pb.Options[3];
                printBoxNode.PrintPeripheral = pb.Options[4];
                printBoxNode.PrintDate = pb.Options[5];
                // The anchor is stored as a normalized parameter of the boundary domain, in [0,
                // 1].
                printBoxNode.AnchorPointParam = boundaryCurve.Domain.NormalizedParameterAt(boundaryParam);
                printBoxNode.Distance = printBoxOffset;

                // A print box is registered and added to the part only if it evaluates.
                if (printBoxNode.EvaluateNode())
                {
                    NodeRegistry.RegisterNode(printBoxNode);
                    patternPart.AddNode(printBoxNode);
                }
            }

            foreach (int p in part.PartNodeRefs)
            {
                // Converts a part node reference into a zero-based note index using the offset
                // from BuildParts. References outside the note range are ignored, and a note is
                // added only if its stored object is an annotation.
                int realNoteId = p - noteOffset - 1;
                if (realNoteId >= 0 && realNoteId < m_patternModel.Notes.Count)
                {
                    Note note = m_patternModel.Notes[realNoteId];
                    var objText = Utility.FindObject(m_doc, note.TextObjectId);
                    if (objText is AnnotationObjectBase)
                    {
                        patternPart.AddAnnotationObj(note.TextObjectId);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the boundary point numbered pb.LockPointRef by walking the boundary's intersect
        /// lines in order and counting candidate points from 1. A base line contributes each of its
        /// points that lies within 0.1 of the boundary curve. It also contributes one extra number
        /// where the walk enters an on-boundary stretch (the corner with the previous line) and one
        /// where it leaves it (the corner with the next line). A notch contributes three numbers,
        /// and any other entity stops the search with Point3d.Unset.
        /// </summary>
        private Point3d GetPrintBoxPointFromBoundary(PrintBox pb, Curve boundCrv, Boundary boundEntity)
        {
            var boundIntrsLines = boundEntity.IntersectLines;

            int pointIndex = 0;
            var point = Point3d.Unset;

            for (int i = 0;
                 i < boundIntrsLines.Count && point == Point3d.Unset;
                 i++)
            {
                IntersectLine isectLine = boundIntrsLines[i];
                LevelEntity lineEntity = m_patternModel.GetEntity(isectLine.LineRef);
                PatternNode lineNode = m_patternModel.GetNode(isectLine.LineRef);
                // A line whose node or curve is missing contributes no numbers.
                Curve lineCrv = lineNode?.GetCachedCurve("");

                if (lineCrv == null)
                {
                    continue;
                }

                if (lineEntity is BaseLine baseLine)
                {
                    bool pointsBehind = false;
                    for (int t = 0;
                         t < baseLine.Points.Count && point == Point3d.Unset;
                         t++)
                    {
                        var p = baseLine.Points[t];
                        var boundPt = new Point3d(p.Point.X, p.Point.Y, 0);

                        if (boundCrv.ClosestPoint(boundPt, out var boundParam, 0.1))
                        {
                            // Entering an on-boundary stretch, the corner with the previous
                            // intersect line takes the number before the point's own. Example: for
                            // points off, on, on with LockPointRef 3, the corner is 1, the first
                            // on-point 2, and the second on-point 3, which is returned.
                            if (!pointsBehind)
                            {
                                pointIndex++;
                                if (pointIndex == pb.LockPointRef)
                                {
                                    // The corner point is the intersection with the previous line
                                    // in cyclic order, evaluated on this line's curve.
                                    var missingIntsect = FindIsect(isectLine, boundIntrsLines[(i + boundIntrsLines.Count - 1) % boundIntrsLines.Count]);
                                    point = lineCrv.PointAt(missingIntsect.ParameterA);
                                }
                            }
                            pointsBehind = true;
                            pointIndex++;
                            if (pointIndex == pb.LockPointRef)
                            {
                                point = boundPt;
                            }
                        }
                        else
                        {
                            // Leaving the stretch, the corner with the next line takes the next
                            // number. pointsBehind starts false on each line, so the first
                            // on-boundary point of every line is preceded by its own corner
                            // number.
                            if (pointsBehind)
                            {
                                pointIndex++;
                                if (pointIndex == pb.LockPointRef)
                                {
                                    var missingIntsect = FindIsect(isectLine, boundIntrsLines[(i + 1) % boundIntrsLines.Count]);
                                    point = lineCrv.PointAt(missingIntsect.ParameterA);
                                }
                            }
                            pointsBehind = false;
                        }
                    }
                }
                else if (lineEntity is Notch _)
                {
                    // A notch counts as start, middle (domain midpoint, not arc-length midpoint)
                    // and end. If none of these is the lock point, all three numbers are skipped.
                    if (pb.LockPointRef == pointIndex + 1)
                    {
                        point = lineCrv.PointAtStart;
                    }
                    else if (pb.LockPointRef == pointIndex + 2)
                    {
                        point = lineCrv.PointAt(lineCrv.Domain.Mid);
                    }
                    else if (pb.LockPointRef == pointIndex + 3)
                    {
                        point = lineCrv.PointAtEnd;
                    }
                    else
                    {
                        pointIndex += 3;
                    }
                }
                else
                {
                    Logger.Warning("[IMPORT] PrintBox reference point is on a dependant");
                    return Point3d.Unset;
                }
            }

            return point;
        }
        #endregion

        #region Grading
        /// <summary>
        /// Builds the grading table from the model's size codes and increments, then the grade
        /// centres, then one grading rule per base curve, then grade-like margins. A missing sample
        /// dimension, increment list or sample size, or an invalid table, logs an error and stops
        /// before the later parts. After the increment loop, length and width hold the last
        /// increment applied, and the override increments further down use those values.
        /// </summary>
        private void BuildGrading()
        {
            PatternKeyInfo keyInfo = m_patternModel.PatternInfo.KeyInfo;
            string sampleName = keyInfo.ModelSize;
            double sampleLength = keyInfo.PatternLength;
            double sampleWidth = keyInfo.PatternWidth;
            // A zero pattern length or width is derived from its pair of measurement points; if
            // either point is unset, grading is abandoned.
            if (sampleLength == 0)
            {
                var p1 = keyInfo.LengthPoint1;
                var p2 = keyInfo.LengthPoint2;
                if (p1 == Point2d.Unset || p2 == Point2d.Unset)
                {
                    Logger.Error("[IMPORT GRADING] Cannot find sample size dimensions");
                    return;
                }

                sampleLength = p1.DistanceTo(p2);
            }

            if (sampleWidth == 0)
            {
                var p1 = keyInfo.WidthPoint1;
                var p2 = keyInfo.WidthPoint2;
                if (p1 == Point2d.Unset || p2 == Point2d.Unset)
                {
                    Logger.Error("[IMPORT GRADING] Cannot find sample size dimensions");
                    return;
                }

                sampleWidth = p1.DistanceTo(p2);
            }

            int incIndex = 1;
            var increments = m_patternModel.Grading.GradeIncrements;
            if (increments == null || increments.Count == 0)
            {
                Logger.Error("[IMPORT GRADING] No increments found");
                return;
            }
            var firstIncrement = increments[0];
            double length = firstIncrement.SizeLength;
            double width = firstIncrement.SizeWidth;

            var codePatterns = m_patternModel.Grading.SizeCodePatterns.CodePatterns;

            // The sample size is located in the code patterns by its symbol; sizes before it in
            // that list are treated as smaller and sizes after it as larger.
            int sampleIndex = codePatterns.FindIndex(x => x.Symbol == sampleName);
            if (sampleIndex == -1)
            {
                Logger.Error("[IMPORT GRADING] Cannot find sample size");
                return;
            }

            GradeProcessor grading = GradeProcessor.FromDoc(m_doc);
            var sample = new SizeItem(sampleName, new Point2d(sampleLength, sampleWidth), Point2d.Origin, new Point2d(length, width), Point2d.Origin);
            sample.Code = codePatterns[sampleIndex].Pattern;
            grading.CreateTable(sample, new Point2d(length, width), Point2d.Origin, false, false);
            // Smaller sizes are created with index 0, walking down from the sample, and larger
            // ones with the current size count, walking up. Read as insert positions, this
            // rebuilds the code order: for codes S, M, L, XL with sample M, S goes in front, then
            // L and XL go at the end.
            for (int i = sampleIndex - 1; i >= 0; i--)
            {
                CodePattern code = codePatterns[i];
                var item = grading.Table.CreateNewSize(code.Symbol, 0);
                item.Code = code.Pattern;
            }
            for (int i = sampleIndex + 1; i < codePatterns.Count; i++)
            {
                CodePattern code = codePatterns[i];
                var item = grading.Table.CreateNewSize(code.Symbol, grading.Table.Sizes.Count);
                item.Code = code.Pattern;
            }

            // we add the increments to the table
            for (int i = 0; i < grading.Table.Sizes.Count; i++)
            {
                var size = grading.Table.Sizes[i];
                // increments[0] applies from the first size. Each later increment takes over at
                // the size named by its StartSizeAndFitting and holds until the next one. Matching
                // is strictly in order, so an increment whose start size is never reached also
                // stops all later ones. Example: increments (2,1) and (3,1.5) starting at L give S
                // and M (2,1) and give L and XL (3,1.5).
                if (incIndex < increments.Count && increments[incIndex].StartSizeAndFitting == size.Name)
                {
                    var newInc = increments[incIndex];
                    length = newInc.SizeLength;
                    width = newInc.SizeWidth;
                    ++incIndex;
                }
                size.UpperIncrement = new Point2d(length, width);
            }
            // Regenerate runs after every size has its increment, so the table is computed from
            // the final values.
            grading.Table.Regenerate();

            // An invalid table is cleared, so the document keeps no partly built grading.
            if (!grading.IsTableValid(false))
            {
                Logger.Error("[IMPORT GRADING] Created table isn't valid");
                grading.ClearTable();
                return;
            }

            // pieces associated with codeNodes are aligned with the grain line, they must not move
            // (in legacy there was an associative relation between the code and notch)
            foreach (var node in NodeRegistry.GetAllActive<SizeCodeNode>(m_doc))
            {
                // Each size-code node is moved along its line by half the code pattern's character
                // length times ThisNewWidth. It is subtracted when exactly one of the node's
                // Mirror flag and the parent's mirror parity is set, and added otherwise. Example:
                // a 4-character code with ThisNewWidth 1.5 shifts Distance by 3.
                SizeCodeNode codeNode = node as SizeCodeNode;

                PatternNode parentNode = NodeRegistry.Get(m_doc, codeNode.ParentObjectId);

                var halfPatternWidth = sample.Code.Length * 0.5;

                if (codeNode.Mirror ^ IsMirrorCurve(parentNode))
                {
                    codeNode.Distance = codeNode.Distance - codeNode.ThisNewWidth * halfPatternWidth;
                }
                else
                {
                    codeNode.Distance = codeNode.Distance + codeNode.ThisNewWidth * halfPatternWidth;
                }

                codeNode.EvaluateNode();
            }

            // Each group set becomes a GradeGroup. Within it, every size from the section's
            // smallest to its largest symbol (inclusive, in code order) is replaced by the
            // section's model size. Example: smallest S and largest L at indexes 0 and 2 replace
            // S, M and L. When either symbol is unknown, the explicit GroupSizes list is used
            // instead, and a section with neither is skipped.
            foreach (GroupSet groupSet in m_patternModel.Grading.GroupGrades.GroupSets)
            {
                GradeGroup grade = new GradeGroup(groupSet.GradeRef, grading.Table);
                foreach (var section in groupSet.Groups)
                {
                    int initialSizeIdx = codePatterns.FindIndex(x => x.Symbol == section.SmallestSize);
                    int finalSizeIdx = codePatterns.FindIndex(x => x.Symbol == section.LargestSize);
                    if (initialSizeIdx == -1 || finalSizeIdx == -1)
                    {
                        if (section.GroupSizes.Count < 1)
                        {
                            Logger.Error("[IMPORT GRADING] Cannot find initial/final sizes and no sub-item in Group");
                            continue;
                        }
                        foreach (GroupSize sizeToAssign in section.GroupSizes)
                        {
                            grade.ReplaceSize(sizeToAssign.Size, section.ModelSize);
                        }
                        continue;
                    }

                    for (int sizeIdx = initialSizeIdx; sizeIdx <= finalSizeIdx; ++sizeIdx)
                    {
                        grade.ReplaceSize(codePatterns[sizeIdx].Symbol, section.ModelSize);
                    }
                }
                grading.Table.Groups.Add(grade);
            }

            // Positions and configures each grade centre entry. Number 1 is the table's upper
            // centre, whose point object is moved. Every other number creates a centre named
            // GC_<number>, either at the intersection of two lines or at a fixed point.
            foreach (GradeCentre graderCenter in m_patternModel.Grading.GradeCentres)
            {
                PatternNode lineNode = m_patternModel.GetNode(graderCenter.LineRef);
                BaseLine baseLine =
                        m_patternModel.GetEntity(graderCenter.LineRef)
                        as BaseLine;

                BasePoint column = new BasePoint();
                Point3d gcCoordinates = Point3d.Origin;
                // For a base line, the centre sits on the first point when NumIntersects is 0 and
                // on the last point otherwise. It is read from BaseLines[LineRef - 1], so
                // base-line references are treated as 1-based list positions. For other entities
                // the start or end of the node's curve is used in the same way; with neither, the
                // point stays at the origin.
                if (baseLine != null)
                {
                    BaseLine originalBaseLine = m_patternModel.BaseLines[graderCenter.LineRef - 1];
                    if (graderCenter.NumIntersects == 0)
                    {
                        column = originalBaseLine.Points[0];
                    }
                    else
                    {
                        column = originalBaseLine.Points[originalBaseLine.Points.Count - 1];
                    }
                    gcCoordinates = new Point3d(column.Point.X, column.Point.Y, 0);
                }
                else if (lineNode != null)
                {
                    Curve entityCrv = lineNode.GetCachedCurve("");
                    if (graderCenter.NumIntersects == 0)
                    {
                        gcCoordinates = entityCrv.PointAtStart;
                    }
                    else
                    {
                        gcCoordinates = entityCrv.PointAtEnd;
                    }
                }

                if (graderCenter.GradeCentreNumber == 1)
                {
                    // Centre 1 gets no new centre object; its existing point object in the
                    // document is replaced by the computed coordinates.
                    m_doc.Objects.Replace(grading.UpperCenter.PointId, gcCoordinates);
                }
                else
                {
                    GradeCenter gradeCenter;
                    Guid? line1Id = m_patternModel.GetObjectId(graderCenter.LineRef);
                    Guid? line2Id = m_patternModel.GetObjectId(graderCenter.Line2Ref);

                    if (graderCenter.Line2Ref != 0 && line1Id != null && line2Id != null)
                    {
                        // The intersection index is zero-based: IntersectUsed - 1 normally, or
                        // NumIntersects - IntersectUsed with a reversed projection. Example: 3
                        // intersections and IntersectUsed 1 give 0 normally and 2 reversed.
                        int index = graderCenter.IntersectUsed - 1;
                        // with a reversed projection the intersection is counted from the END rather than from the START
                        if (graderCenter.ProjectionType == LevelEntity.EProjectiontype.ReverseLine1 ||
                            graderCenter.ProjectionType == LevelEntity.EProjectiontype.ReverseLine2)
                        {
                            index = graderCenter.NumIntersects - graderCenter.IntersectUsed;
                        }
                        gradeCenter = IntersectionGradeCenter.Create(m_doc, grading, line1Id.Value, line2Id.Value, index, "GC_" + graderCenter.GradeCentreNumber);
                    }
                    else
                    {
                        gradeCenter = GradeCenter.Create("GC_" + graderCenter.GradeCentreNumber, gcCoordinates, m_doc);
                    }

                    // A Diecode of "-1" means no grade-like link is set.
                    if (graderCenter.Diecode != "-1")
                    {
                        gradeCenter.SetGradeLike(grading, graderCenter.Diecode);
                    }

                    // The master centre comes from the grade of the base point chosen above; for
                    // references that are not base lines, column is a fresh BasePoint.
                    int masterCenter = column.Grade;
                    if (masterCenter != 0)
                    {
                        gradeCenter.SetMasterCenter(m_doc, $"GC_{masterCenter}");
                    }

                    //trying to calculate manually the increments of the grading
                    if (graderCenter.ShellLength > 0 || graderCenter.ShellWidth > 0 || graderCenter.LengthIncSize != -1 || graderCenter.WidthIncSize != -1)
                    {
                        // Per-centre override: a non-zero shell length or width replaces that axis
                        // of the sample size. Each increment is the last table increment times the
                        // multiplier plus the fixed increment. Example: a last length increment of
                        // 5, LengthMultiplier 0.5 and LengthIncSize 1 give 3.5.
                        gradeCenter.IsOverride = true;
                        Point2d theSampleSize = new Point2d(sampleLength, sampleWidth);

                        if (graderCenter.ShellLength != 0)
                        {
                            theSampleSize.X = graderCenter.ShellLength;
                        }

                        if (graderCenter.ShellWidth != 0)
                        {
                            theSampleSize.Y = graderCenter.ShellWidth;
                        }
                        gradeCenter.SampleSizeDimension = theSampleSize;

                        var lengthIncrement = length * graderCenter.LengthMultiplier + graderCenter.LengthIncSize;
                        var widthIncrement = width * graderCenter.WidthMultiplier + graderCenter.WidthIncSize;
                        gradeCenter.Increment = new Point2d(lengthIncrement, widthIncrement);
                    }

                    // Only intersection centres are added to the processor here; other centres are
                    // made by GradeCenter.Create with the document.
                    if (gradeCenter is IntersectionGradeCenter)
                    {
                        grading.AddCenter(gradeCenter);
                    }
                }
            }

            // apply rule to curves
            foreach (GradeCentre graderCenter in m_patternModel.Grading.GradeCentres)
            {
                // The centre a curve set belongs to is the upper centre for number 1; otherwise it
                // is looked up by its GC_ name.
                GradeCenter gradeCenter = graderCenter.GradeCentreNumber == 1 ? grading.UpperCenter : grading.GetCenter("GC_" + graderCenter.GradeCentreNumber);
                List<int> curvesForCenter = m_patternModel.GetCurvesForCenter(graderCenter.GradeCentreNumber);
                foreach (int baseLineIdx in curvesForCenter)
                {
                    bool isMultiCenter = false;
                    // baseLineIdx is used below as a zero-based index into BaseLines, while object
                    // ids are looked up by 1-based reference, hence the + 1.
                    Guid? rhinoId = m_patternModel.GetObjectId(baseLineIdx + 1);
                    BaseCurveNode baseCurveNode = NodeRegistry.Get<BaseCurveNode>(m_doc, rhinoId.GetValueOrDefault());
                    if (baseCurveNode == null)
                    {
                        Logger.Warning("[GRADING IMPORT] Null BaseCurveNode to be assigned to center");
                        continue;
                    }
                    var curve = baseCurveNode.GetCachedCurve("");
                    GradeAnchorRule gradeRule = null;
                    int lastGradeRef = 0;
                    var anchors = new SortedList<GradeAnchorPoint, string>();
                    // From the second point on, each point whose non-zero grade differs from the
                    // last recorded grade adds an anchor. The anchor sits at the point's closest
                    // parameter on the curve, normalized to [0, 1], and is tied to that grade's
                    // centre. Example: grades 0, 0, 2, 2, 3 give anchors for GC_2 and GC_3.
                    // SortedList.Add throws on a key equal to one already present, and any
                    // exception here ends BuildGrading through the catch in Build.
                    for (int j = 1; j < m_patternModel.BaseLines[baseLineIdx].Points.Count; j++)
                    {
                        BasePoint point = m_patternModel.BaseLines[baseLineIdx].Points[j];
                        if (point.Grade == 0 || point.Grade == lastGradeRef)
                            continue;

                        isMultiCenter = true;
                        curve.ClosestPoint(new Point3d(point.Point.X, point.Point.Y, 0.0), out double param, 0.1);
                        GradeAnchorPoint gradeAnchor = new GradeAnchorPoint();
                        gradeAnchor.NormalParam = curve.Domain.NormalizedParameterAt(param);
                        gradeAnchor.ScaleAmount = 1;
                        GradeCenter center = point.Grade == 1 ? grading.UpperCenter : grading.GetCenter($"GC_{point.Grade}");
                        anchors.Add(gradeAnchor, center.Name);
                        lastGradeRef = point.Grade;
                    }

                    // With no anchors, the curve follows its own centre through a single anchor at
                    // the middle of the curve.
                    if (!isMultiCenter)
                    {
                        GradeAnchorPoint gradeAnchor = new GradeAnchorPoint();
                        gradeAnchor.NormalParam = 0.5f;
                        gradeAnchor.ScaleAmount = 1;
                        gradeRule = new SimpleAnchorRule(gradeCenter,
                                                        new List<GradeAnchorPoint>() { gradeAnchor });
                    }
                    else
                    {
                        // With anchors, the curve's own centre is added at parameter 0 when no
                        // anchor names it. Two anchors then make a two-centre rule, and any other
                        // count a multiple-centre rule. Example: anchors for GC_2 and GC_3 plus an
                        // own centre not among them give three anchors and a MultipleCenterRule.
                        if (!anchors.ContainsValue(gradeCenter.Name))
                        {
                            GradeAnchorPoint gradeAnchor = new GradeAnchorPoint();
                            gradeAnchor.NormalParam = 0;
                            gradeAnchor.ScaleAmount = 1;
                            anchors.Add(gradeAnchor, gradeCenter.Name);
                        }

                        if (anchors.Count == 2)
                        {
                            var centerOne = grading.GetCenter(anchors.Values[0]);
                            var centerTwo = grading.GetCenter(anchors.Values[1]);
                            gradeRule = new AnchorToTwoCenterRule(centerOne, centerTwo, anchors.Keys[0], anchors.Keys[1]);
                        }
                        else
                        {
                            gradeRule = new MultipleCenterRule(anchors);
                        }
                    }

                    baseCurveNode.AssignGradeAnchorRule(grading, gradeRule);
                }
            }

            // Grade like margins
            foreach (int marginBaseLine in m_patternModel.GradeLikeMarginRefs.Keys)
            {
                // Keys are base line references, and each value lists zero-based margin indexes,
                // converted with + 1. Pairs whose nodes are not base curve nodes are skipped, and
                // each target gets a rule that grades it like the base line.
                foreach (int marginGradeLike in m_patternModel.GradeLikeMarginRefs[marginBaseLine])
                {
                    if (!(m_patternModel.GetNode(marginBaseLine) is BaseCurveNode baseLineNode))
                        continue;

                    if (!(m_patternModel.GetNode(marginGradeLike + 1) is BaseCurveNode targetMargin))
                        continue;

                    targetMargin.AssignGradeAnchorRule(grading, new GradeLikeMarginRule(baseLineNode, null));
                }
            }
        }
        #endregion

        #region Pattern Properties
        /// <summary>
        /// Merges the import into the document's pattern properties. Existing properties, or a
        /// fresh set, are loaded and Description is overwritten. Model properties and then user
        /// properties are written over them, so a user property wins over a model property with the
        /// same key.
        /// </summary>
        private void BuildPatternProps()
        {
            Dictionary<string, string> patternProps;
            if (!PatternProps.AreContained(m_doc))
                patternProps = PatternProps.Initialize();
            else
                patternProps = PatternProps.Read(m_doc);
            var key = m_patternModel.PatternInfo.KeyInfo;
            patternProps["Description"] = key.Description;
            foreach (var keyPair in m_patternModel.PatternInfo.Properties)
            {
                patternProps[keyPair.Key] = keyPair.Value;
            }

            foreach(var keyPair in m_patternModel.PatternInfo.UserProperties)
            {
                patternProps[keyPair.Key] = keyPair.Value;
            }
            PatternProps.Write(m_doc, patternProps);
        }
        #endregion

        #region Legacy Auxiliary Functions
        /// <summary>
        /// Returns the mirror parity of the chain from this node up through its parent objects:
        /// each MirrorNode on the way, the node itself included, flips the result. Example: a
        /// mirror of a mirror is not mirrored. A null node, or one without a parent object, gives
        /// false.
        /// </summary>
        private bool IsMirrorCurve(PatternNode crvNode)
        {
            if (crvNode == null) return false;
            bool isMirrored = crvNode is MirrorNode;
            var parentObj = crvNode.GetParentObject(m_doc);
            if (parentObj == null) return false;
            PatternNode node = NodeRegistry.AcquireNode(m_doc, parentObj);
            while (node != null)
            {
                if (node is MirrorNode) isMirrored = !isMirrored;
                parentObj = node.GetParentObject(m_doc);
                if (parentObj == null) break;
                node = NodeRegistry.AcquireNode(m_doc, parentObj);
            }
            return isMirrored;
        }

        /// <summary>
        /// A line runs forward when its FirstLineDir is None; odd mirror parity of its node inverts
        /// that.
        /// </summary>
        private bool IsGoingForward(IntersectLine isectLine)
        {
            PatternNode lineNode = m_patternModel.GetNode(isectLine.LineRef);
            bool goingForward = isectLine.FirstLineDir == IntersectLine.EFirstLineDirection.None;
            if (IsMirrorCurve(lineNode))
            {
                goingForward = !goingForward;
            }
            return goingForward;
        }

        /// <summary>
        /// Applies the extensions requested by a closed list of intersect lines, pairing each line
        /// with the next one cyclically. Extend2 extends the next line toward the current one,
        /// while Extend1 extends the current line toward the next. A new extender is recorded as an
        /// auxiliary object and inserted as its own intersect line right after the current one.
        /// </summary>
        private void ExtendIsectLines(List<IntersectLine> boundaryIntrsLines, HashSet<int> toSkip = null)
        {
            int isectCount = boundaryIntrsLines.Count;
            for (int i = 0; i < isectCount; i++)
            {
                IntersectLine isectLine = boundaryIntrsLines[i];
                PatternNode nodeToBeExtended = null;
                PatternNode targetNode = null;
                IntersectLine otherIsectLine = boundaryIntrsLines[(i + 1) % isectCount];
                
                IntersectLine.EProjectionType projType = isectLine.ProjectionType;
                IntersectLine intrsLine;
                EndExtenderNode.EExtremity guessedExtreme = EndExtenderNode.EExtremity.Invalid;
                // IntersectUsed -3 or -4 asks for an extension to the nearest points; it is
                // handled like Extend1 and also passed to ExtendAndJoin as nearestPts.
                bool nearestPtsExtend1 = isectLine.IntersectUsed == -3 ||
                                      isectLine.IntersectUsed == -4;

                if (projType == IntersectLine.EProjectionType.Extend2)
                {
                    nodeToBeExtended = m_patternModel.GetNode(otherIsectLine.LineRef);
                    targetNode = m_patternModel.GetNode(isectLine.LineRef);
                    intrsLine = otherIsectLine;
                    // A forward-running next line is extended at its start and a backward one at
                    // its end. For Extend1, the current line is extended at its end when it runs
                    // forward.
                    guessedExtreme = IsGoingForward(otherIsectLine) ? EndExtenderNode.EExtremity.Start : EndExtenderNode.EExtremity.End;
                }
                else if (projType == IntersectLine.EProjectionType.Extend1 || nearestPtsExtend1)
                {
                    nodeToBeExtended = m_patternModel.GetNode(isectLine.LineRef);
                    targetNode = m_patternModel.GetNode(otherIsectLine.LineRef);
                    intrsLine = isectLine;
                    guessedExtreme = IsGoingForward(isectLine) ? EndExtenderNode.EExtremity.End : EndExtenderNode.EExtremity.Start;
                }
                else continue;
                if (nodeToBeExtended == null || targetNode == null) continue;
                PatternNode extendedNode = ExtendAndJoin(nodeToBeExtended, targetNode, intrsLine.LineRef, nearestPtsExtend1, guessedExtreme);

                if (extendedNode is EndExtenderNode)
                {
                    var auxRhinoObj = Utility.FindObject(m_doc, extendedNode.RhinoId);
                    // The auxiliary id becomes both the extender's ProgressiveId and the LineRef
                    // of the inserted line, which is given a single intersection with
                    // IntersectUsed 1.
                    m_patternModel.EndExtenderCount++;
                    int newProgresiveId = m_patternModel.AddAuxiliary(auxRhinoObj);
                    extendedNode.ProgressiveId = newProgresiveId;

                    var newIntrsLine = new IntersectLine();
                    newIntrsLine.LineRef = newProgresiveId;
                    newIntrsLine.IntersectUsed = 1;
                    newIntrsLine.NumIntersect = 1;
                    newIntrsLine.FirstLineDir = intrsLine.FirstLineDir;

                    // For Extend1 the corner radius and chamfers move from the extended line to
                    // the inserted extension line and are cleared on the original. AddSmoothIfAny
                    // therefore applies them at the corner between the extension and the next
                    // line.
                    if (projType != IntersectLine.EProjectionType.Extend2)
                    {
                        newIntrsLine.Radius = intrsLine.Radius;
                        newIntrsLine.ChamferIn = intrsLine.ChamferIn;
                        newIntrsLine.ChamferOut = intrsLine.ChamferOut;
                        intrsLine.Radius = 0;
                        intrsLine.ChamferIn = 0;
                        intrsLine.ChamferOut = 0;
                    }
                    boundaryIntrsLines.Insert(i + 1, newIntrsLine);
                    // i moves past the inserted line, so the inserted line is not itself examined
                    // for extension.
                    ++isectCount; ++i;
                    if (toSkip != null)
                    {
                        // The list grew by one, so toSkip is rebuilt with every index at or past i,
                        // the inserted line, raised by one. A HashSet cannot be edited in place while it is
                        // enumerated, which is why a copy is taken first.
                        var copyHashSet = new int[toSkip.Count];
                        toSkip.CopyTo(copyHashSet);
                        for (int j = 0; j < copyHashSet.Length; ++j)
                        {
                            if (copyHashSet[j] >= i)
                                ++copyHashSet[j];
                        }

                        toSkip.Clear();
                        foreach (var toSkipIdx in copyHashSet)
                            toSkip.Add(toSkipIdx);
                    }
                }
                else if (isectLine.IntersectUsed == -3)
                {
                    // Without an extension, a -3 request becomes a regular index: 0 when no
                    // intersections were recorded, otherwise the last intersection when the end is
                    // extended and the first when the start is.
                    if (intrsLine.NumIntersect <= 0)
                        intrsLine.IntersectUsed = 0;
                    else
                        intrsLine.IntersectUsed = guessedExtreme == EndExtenderNode.EExtremity.End ? intrsLine.NumIntersect : 1;
                }
            }
        }

        /// <summary>
        /// Returns the parameters, on the from-curve and on the to-curve, of the intersection that
        /// the stored intersect-line data selects, or InvalidIsect. When the curves do not
        /// intersect within 0.01, it tries touching end points, then the projection of a notch end
        /// onto the other curve, then a margin recomputed over its full length. Only when all of
        /// these fail is the result invalid.
        /// </summary>
        private PatternModelBuilder.JIntersectionEvent FindIsect(IntersectLine isectLineFrom, IntersectLine isectLineTo)
        {
            PatternNode lineFromNode, lineToNode;
            lineFromNode = m_patternModel.GetNode(isectLineFrom.LineRef);
            lineToNode = m_patternModel.GetNode(isectLineTo.LineRef);

            if (lineFromNode == null || lineToNode == null)
                return InvalidIsect;

            Curve lineFromCrv = lineFromNode.GetCachedCurve("");
            Curve lineToCrv = lineToNode.GetCachedCurve("");
            CurveIntersections isects = null;
            if (!FastIntersection.CurveCurve(lineFromCrv, lineToCrv, 0.01, 0.005, out isects))
            {
                // End points closer than 0.01 count as an intersection, checked start-start,
                // start-end, end-start, end-end, and the first match wins.
                if (lineFromCrv.PointAtStart.DistanceTo(lineToCrv.PointAtStart) < 0.01)
                {
                    return new JIntersectionEvent(lineFromCrv.Domain.T0, lineToCrv.Domain.T0);

                }
                if (lineFromCrv.PointAtStart.DistanceTo(lineToCrv.PointAtEnd) < 0.01)
                {
                    return new JIntersectionEvent(lineFromCrv.Domain.T0, lineToCrv.Domain.T1);
                }
                if (lineFromCrv.PointAtEnd.DistanceTo(lineToCrv.PointAtStart) < 0.01)
                {
                    return new JIntersectionEvent(lineFromCrv.Domain.T1, lineToCrv.Domain.T0);
                }
                if (lineFromCrv.PointAtEnd.DistanceTo(lineToCrv.PointAtEnd) < 0.01)
                {
                    return new JIntersectionEvent(lineFromCrv.Domain.T1, lineToCrv.Domain.T1);
                }

                // A notch gives its nearer end's parameter paired with the closest parameter on
                // the other curve.
                if (lineFromNode is NotchNode)
                {
                    EndExtenderNode.EExtremity ext = EndExtenderNode.FindNearestExtremity(lineFromNode, lineToNode, false);
                    if (ext == EndExtenderNode.EExtremity.Start)
                    {
                        lineToCrv.ClosestPoint(lineFromCrv.PointAtStart, out var param);
                        return new JIntersectionEvent(lineFromCrv.Domain.T0, param);
                    }
                    else if (ext == EndExtenderNode.EExtremity.End)
                    {
                        lineToCrv.ClosestPoint(lineFromCrv.PointAtEnd, out var param);
                        return new JIntersectionEvent(lineFromCrv.Domain.T1, param);
                    }
                }
                else if (lineToNode is NotchNode)
                {
                    EndExtenderNode.EExtremity ext = EndExtenderNode.FindNearestExtremity(lineToNode, lineFromNode, false);
                    if (ext == EndExtenderNode.EExtremity.Start)
                    {
                        lineFromCrv.ClosestPoint(lineToCrv.PointAtStart, out var param);
                        return new JIntersectionEvent(param, lineToCrv.Domain.T0);

                    }
                    else if (ext == EndExtenderNode.EExtremity.End)
                    {
                        lineFromCrv.ClosestPoint(lineToCrv.PointAtEnd, out var param);
                        return new JIntersectionEvent(param, lineToCrv.Domain.T1);
                    }
                }

                // try to recreate the margin node with no partialization (maybe the margin is not encompassing the entire div)
                if (lineFromNode is MarginNode marginFrom)
                {
                    // The margin's partialization is reset to its full curve and re-evaluated; the
                    // node keeps that change after this call.
                    lineFromCrv = marginFrom.GetFullCurve();
                    marginFrom.SetPartialization(lineFromCrv.Domain.T0, lineFromCrv.Domain.T1);
                    marginFrom.EvaluateNode();
                    if (!FastIntersection.CurveCurve(lineFromCrv, lineToCrv, 0.01, 0.005, out isects))
                    {
                        return InvalidIsect;
                    }
                }
                else if (lineToNode is MarginNode marginTo)
                {
                    lineToCrv = marginTo.GetFullCurve();
                    marginTo.SetPartialization(lineToCrv.Domain.T0, lineToCrv.Domain.T1);
                    marginTo.EvaluateNode();
                    if (!FastIntersection.CurveCurve(lineFromCrv, lineToCrv, 0.01, 0.005, out isects))
                    {
                        return InvalidIsect;
                    }
                }
                else
                {
                    return InvalidIsect;
                }
            }

            // A single intersection is returned whatever the recorded counts say.
            if (isects.Count == 1)
            {
                return new JIntersectionEvent(isects[0]);
            }

            int outputIdx = -1;
            IntersectionEvent[] isectsOrdered = new IntersectionEvent[isects.Count];
            // For a mirrored from-curve the intersections are taken in reverse order, so the
            // indexes below count from the curve's other end.
            for (int i = 0; i < isects.Count; ++i)
            {
                if (IsMirrorCurve(lineFromNode))
                {
                    isectsOrdered[i] = isects[isects.Count - i - 1];
                }
                else
                {
                    isectsOrdered[i] = isects[i];
                }
            }
            if (isectLineFrom.NumIntersect == 0)
            {
                // a curve which starts on the boundary: searching for the extremity which is forward on the curve
                outputIdx = IsGoingForward(isectLineFrom) ? 0 : isectsOrdered.Length - 1;
            }
            else
            {
                // With the invalid IntersectUsed marker, the last intersection is taken for a
                // forward line and the first otherwise.
                if (isectLineFrom.IntersectUsed == IntersectLine.InvalidIsectUsed)
                {
                    outputIdx = IsGoingForward(isectLineFrom) ? isectsOrdered.Length - 1 : 0;
                }
                else
                {
                    int n_isect = isectLineFrom.IntersectUsed;
                    // When the recorded and found counts differ, any overlap wins and its middle
                    // is returned. Otherwise the recorded index is scaled to the found count,
                    // rounding up. Example: intersection 2 of 4 recorded with 3 found gives ceil(2
                    // / 4 * 3) = 2.
                    if (isectLineFrom.NumIntersect != isectsOrdered.Length)
                    {
                        m_debugLog += $"\nDifferent number of intersections found between lineRefs {isectLineFrom.LineRef} and {isectLineTo.LineRef}";

                        foreach (IntersectionEvent i in isectsOrdered)
                        {
                            if (i.IsOverlap)
                            {
                                return new PatternModelBuilder.JIntersectionEvent(i.OverlapA.Mid, i.OverlapB.Mid);
                            }
                        }

                        n_isect = (int)Math.Ceiling((double)isectLineFrom.IntersectUsed / isectLineFrom.NumIntersect * isectsOrdered.Length);
                    }
                    // Forward lines count from the end of the ordered list: with 3 found and n = 1
                    // the index is 2 going forward and 0 going backward. Out-of-range indexes give
                    // InvalidIsect.
                    outputIdx = IsGoingForward(isectLineFrom) ? isectsOrdered.Length - n_isect : n_isect - 1;
                }
            }

            if (outputIdx < 0 || outputIdx >= isectsOrdered.Length)
            {
                return InvalidIsect;
            }
            return new PatternModelBuilder.JIntersectionEvent(isectsOrdered[outputIdx].ParameterA, isectsOrdered[outputIdx].ParameterB);
        }

        /// <summary>
        /// Adds a radius or chamfer corner when the first line's entry asks for one. It creates and
        /// registers a SmoothCornerNode and pushes it as a hint to the chain or boundary.
        /// SmoothedCornerCount is incremented whether or not the corner evaluates.
        /// </summary>
        private void AddSmoothIfAny(ChainCurveNode node, IntersectLine intrsLine1, IntersectLine intrsLine2, double aParam, double bParam)
        {
            bool isSmoothCorner = intrsLine1.Radius != 0;
            bool isChamfer = intrsLine1.ChamferIn != 0 || intrsLine1.ChamferOut != 0;

            if (isSmoothCorner || isChamfer)
            {
                SmoothCornerNode smoothNode;
                PatternNode patternNode1 = m_patternModel.GetNode(intrsLine1.LineRef);
                PatternNode patternNode2 = m_patternModel.GetNode(intrsLine2.LineRef);
                Curve crvA = patternNode1.GetCachedCurve("");
                Curve crvB = patternNode2.GetCachedCurve("");

                // A negative line reference, as the extension lines use, with a two-span curve is
                // treated as one curve with the corner between its own spans: each parameter is a
                // span midpoint and the lengths are measured per span.
                if (intrsLine1.LineRef < 0 && crvA.SpanCount == 2)
                {
                    smoothNode = SmoothCornerNode.Create(m_doc, patternNode1.RhinoId, patternNode1.RhinoId);
                    var spanA = crvA.SpanDomain(0);
                    var spanB = crvA.SpanDomain(1);
                    smoothNode.CurveAParam = spanA.Mid;
                    smoothNode.CurveBParam = spanB.Mid;

                    var lengthA = crvA.GetLength(spanA);
                    var lengthB = crvA.GetLength(spanB);
                    if (isSmoothCorner)
                    {
                        // The radius setback is limited so it fits the shorter span: distance =
                        // shorter length × tan(angle / 2). Example: spans of 4 and 6 at 90 degrees
                        // give 4 × tan 45° = 4, so a radius of 2 stays 2 and a radius of 10
                        // becomes 4.
                        var tangentA = crvA.PointAt(spanA.Min) - crvA.PointAt(spanA.Max);
                        var tangentB = crvA.PointAt(spanB.Max) - crvA.PointAt(spanB.Min);
                        var minorLength = Math.Min(lengthA, lengthB);
                        var angle = Vector3d.VectorAngle(tangentA, tangentB);
                        var distance = minorLength * Math.Tan(angle * 0.5);
                        smoothNode.CurveADistance = Math.Min(intrsLine1.Radius, distance);
                        smoothNode.CurveBDistance = smoothNode.CurveADistance;
                    }
                    else
                    {
                        // Each chamfer distance is capped at its own span's length.
                        smoothNode.CurveADistance = Math.Min(intrsLine1.ChamferIn, lengthA);
                        smoothNode.CurveBDistance = Math.Min(intrsLine1.ChamferOut, lengthB);
                    }
                }
                else
                {
                    smoothNode = SmoothCornerNode.Create(m_doc, patternNode1.RhinoId, patternNode2.RhinoId);
                    // Between two curves, each parameter is moved 0.2 away from the corner, with
                    // the side chosen by the line's direction. For a forward first line the
                    // parameter is first reflected within the domain as t' = max - t + min; on
                    // [0,10], 3 becomes 7.
                    var sign = (!IsGoingForward(intrsLine1) ? .2 : -.2);
                    if (IsGoingForward(intrsLine1)) aParam = crvA.Domain.Max - aParam + crvA.Domain.Min;
                    smoothNode.CurveAParam = aParam + sign;

                    sign = (IsGoingForward(intrsLine2) ? .2 : -.2);
                    if (!IsGoingForward(intrsLine2)) bParam = crvB.Domain.Max - bParam + crvB.Domain.Min;
                    smoothNode.CurveBParam = bParam + sign;

                    // In this case the limits use whole-curve lengths instead of span lengths, and
                    // the tangents run from each corner parameter to its shifted one.
                    var lengthA = crvA.GetLength();
                    var lengthB = crvB.GetLength();
                    var minorLength = Math.Min(lengthA, lengthB);
                    if (isSmoothCorner)
                    {
                        var tangentA = crvA.PointAt(smoothNode.CurveAParam) - crvA.PointAt(aParam);
                        var tangentB = crvB.PointAt(smoothNode.CurveBParam) - crvB.PointAt(bParam);
                        var angle = Vector3d.VectorAngle(tangentA, tangentB);
                        var distance = minorLength * Math.Tan(angle * 0.5);
                        smoothNode.CurveADistance = Math.Min(intrsLine1.Radius, distance);
                        smoothNode.CurveBDistance = smoothNode.CurveADistance;
                    }
                    else
                    {
                        smoothNode.CurveADistance = Math.Min(intrsLine1.ChamferIn, lengthA);
                        smoothNode.CurveBDistance = Math.Min(intrsLine1.ChamferOut, lengthB);
                    }
                }

                smoothNode.SmoothType = isSmoothCorner ? SmoothCornerNode.Sort.Radius : SmoothCornerNode.Sort.Chamfer;

                if (smoothNode.EvaluateNode())
                {
                    NodeRegistry.RegisterNode(smoothNode);
                    smoothNode.CleanUp();
                    node.PushHint(smoothNode.RhinoId);
                }
                else
                {
                    RhinoApp.WriteLine($"Couldn't create smoothed corner between {intrsLine1.LineRef} and {intrsLine2.LineRef}");
                    // A corner that fails to evaluate still reserves one auxiliary slot, with no
                    // object.
                    m_patternModel.AddAuxiliary(null);
                }
                m_patternModel.SmoothedCornerCount++;
            }
        }

        /// <summary>
        /// Turns a list of intersect lines into hints on a chain or boundary node. Each line that
        /// is not skipped gets a hint parameter just past its intersection with the previous line
        /// (cyclically), and corners are smoothed as requested. After the loop a chain gets extra
        /// hints on its first bound object, while a boundary is closed with CloseLegacy. Returns
        /// false when an intersection after the first one cannot be found.
        /// </summary>
        private bool PushChainHintsLegacyMode(ChainCurveNode node, List<IntersectLine> isectLineList, int key, HashSet<int> toSkip)
        {
            int isectLineCount = isectLineList.Count;
            List<double> isectsNotValid = new List<double>();
            JIntersectionEvent isectForBound = InvalidIsect;
            RhinoObject boundRhinoObj = null;
            RhinoObject firstRhinoObj = null;
            bool firstLineSign = true;
            bool isFirstSignSet = false;
            BoundaryNode boundNode = node as BoundaryNode;
            bool isBoundary = boundNode != null;
            for (int i = 0; i < isectLineCount; i++)
            {
                if (toSkip.Contains(i)) continue;
                // The previous line wraps around: for i = 0 it is the last line of the list.
                IntersectLine prevIsectLine = isectLineList[(i + isectLineCount - 1) % isectLineCount];
                PatternNode prevLineNode = m_patternModel.GetNode(prevIsectLine.LineRef);

                // A line whose reference has no object is skipped with a log entry and gets no
                // hint.
                if (!m_patternModel.GetObjectId(prevIsectLine.LineRef).HasValue)
                {
                    m_debugLog += $"\nNull curve pushing hint with lineRef={prevIsectLine.LineRef}";
                    continue;
                }

                // When the previous line is a notch, the line before it is the real neighbour. Its
                // object becomes the bound, and the intersection is found through
                // GetCorrectNotchIntersection on curve clones.
                NotchNode notchNode = prevLineNode as NotchNode;
                IntersectLine realPrevIsectLine = prevIsectLine;
                PatternNode realPrevLineNode = prevLineNode;
                if (notchNode != null)
                {
                    realPrevIsectLine = isectLineList[(i + isectLineCount - 2) % isectLineCount];
                    realPrevLineNode = m_patternModel.GetNode(realPrevIsectLine.LineRef);
                }

                boundRhinoObj = Utility.FindObject(m_doc, realPrevLineNode.RhinoId);

                var currIsectLine = isectLineList[i];
                Guid? object1 = m_patternModel.GetObjectId(currIsectLine.LineRef);

                if (!object1.HasValue)
                {
                    m_debugLog += $"\nNull curve pushing hint with lineRef={currIsectLine.LineRef}";
                    continue;
                }

                RhinoObject rhinoObj = Utility.FindObject(m_doc, object1.Value);
                var lineNode = m_patternModel.GetNode(currIsectLine.LineRef);
                var lineCrv = lineNode.GetCachedCurve("");
                double paramHint = double.NaN;

                if (i == 0)
                {
                    if (isBoundary)
                    {
                        // For a boundary, the last line's IntersectUsed is renumbered from the
                        // other end: used' = num - used + 1, so 1 of 3 becomes 3. The change stays
                        // on that IntersectLine object and is used at once by the FindIsect call
                        // below, where the last line is the from-line.
                        prevIsectLine.IntersectUsed = prevIsectLine.NumIntersect - prevIsectLine.IntersectUsed + 1;
                    }
                    else if (prevIsectLine.IntersectUsed == 0)
                    {
                        // Xnest set a special flag when the projection of the boundary on the curve is on one of the extreme points
                        paramHint = IsGoingForward(currIsectLine) ? lineCrv.Domain.T0 : lineCrv.Domain.T1;
                    }
                }

                var isect = InvalidIsect;
                if (double.IsNaN(paramHint))
                {
                    if (notchNode != null)
                    {
                        isect = GetCorrectNotchIntersection(realPrevIsectLine, prevIsectLine, currIsectLine, realPrevLineNode.GetCachedCurveClone(), lineNode.GetCachedCurveClone());
                    }
                    else
                    {
                        isect = FindIsect(prevIsectLine, currIsectLine);
                    }

                    if (double.IsNaN(isect.ParameterA) || double.IsNaN(isect.ParameterB))
                    {
                        if (i == 0)
                        {
                            // the first isect is not detected when two (or more) lines cross exactly at the same point
                            var dirScale = IsGoingForward(currIsectLine) ? lineCrv.Domain.Length * 0.25 : -lineCrv.Domain.Length * 0.25;
                            // Example: on domain [0,8] a forward line gets 4 + 2 = 6 and a
                            // backward one 4 - 2 = 2.
                            paramHint = lineCrv.Domain.Mid + dirScale;
                        }
                        else
                        {
                            m_debugLog += $"\nPushHint failed [Key={key}]: Invalid prev isect between {prevIsectLine.LineRef} and {currIsectLine.LineRef}";
                            return false;
                        }
                    }
                    else
                    {
                        // A found intersection puts the hint 1% of the domain length past it on
                        // the current curve. Example: an intersection at 3 on [0,10] gives 3.1.
                        var nextParamOffset = 0.01;
                        paramHint = isect.ParameterB + nextParamOffset * lineCrv.Domain.Length;
                        if (currIsectLine.LineRef < 0)
                        {
                            // extended lines: pointing the hint in the middle of the extension
                            paramHint = lineCrv.Domain.Mid;
                        }
                    }
                }

                if (node.Hints.Count == 0)
                {
                    node.PushHint(rhinoObj.Id, paramHint);
                }
                else
                {
                    // After the first hint, the node adds hints in legacy mode. It collects
                    // intersections it rejects into isectsNotValid.
                    var poppedHint = node.PushHintLegacyMode(rhinoObj, paramHint, boundRhinoObj, isectsNotValid, out Curve _);
                    if (poppedHint == null)
                        m_debugLog += $"\nNo hint has been added pushing, lineRef={currIsectLine.LineRef}";
                }

                // Only a valid intersection adds a smoothed corner, so a first line placed by the
                // fallback parameter gets none.
                if (isect.IsValid())
                {
                    AddSmoothIfAny(node, prevIsectLine, currIsectLine, isect.ParameterA, isect.ParameterB);
                }

                // The first processed line's intersection, or its fallback hint with a NaN second
                // parameter, is kept along with its bound object for closing the chain or boundary
                // after the loop.
                if (i == 0)
                {
                    if (isect.IsValid())
                        isectForBound = isect;
                    else
                        isectForBound = new JIntersectionEvent(paramHint, double.NaN);
                    firstRhinoObj = boundRhinoObj;
                }

                // The direction of the first hint is read once, as soon as two hints exist, and
                // later passed to CloseLegacy.
                if (!isFirstSignSet && node.Hints.Count > 1)
                {
                    firstLineSign = node.Hints[0].GoingForward;
                    isFirstSignSet = true;
                }
            }

            if (!isBoundary)
            {
                // For a chain, a rejected intersection parameter becomes a hint on the first bound
                // object. This happens when it lies at or beyond the first intersection for a
                // forward last line, or before it for a backward one.
                if (firstRhinoObj != null && !toSkip.Contains(isectLineCount - 1))
                {
                    foreach (var isectToNotValid in isectsNotValid)
                    {
                        // now pushing topological hints to go around the boundary properly
                        if (IsGoingForward(isectLineList[isectLineCount - 1]) ^ isectToNotValid < isectForBound.ParameterA)
                            node.PushHint(firstRhinoObj.Id, isectToNotValid);
                    }
                }
            }
            else if (!double.IsNaN(isectForBound.ParameterB))
            {
                // A boundary is closed only when the first intersection has a second parameter;
                // after the fallback hint it is not closed here.
                boundNode.CloseLegacy(isectForBound.IsValid(), isectForBound.ParameterB, isectForBound.ParameterA, firstRhinoObj, isectsNotValid, firstLineSign);
            }
            return true;
        }

        /// <summary>
        /// Builds a boundary node from the boundary's intersect lines. Notch lines are set aside,
        /// and the neighbours around referenced notch nodes are joined or marked to skip.
        /// Extensions are applied and hints pushed, notches are added as hints at parameter 0, and
        /// the node is evaluated and recorded. If the boundary has a size code position, a size
        /// code node is then placed on one of its lines.
        /// </summary>
        private void BuildBoundary(Boundary boundary)
        {
            var boundaryNode = BoundaryNode.Create(m_doc);
            HashSet<int> toSkip = new HashSet<int>();

            m_debugLog = "";
            List<IntersectLine> notches = new List<IntersectLine>();
            List<IntersectLine> intrsLines = new List<IntersectLine>();

            for (int i = 0; i < boundary.IntersectLines.Count; i++)
            {
                var intrsLine = boundary.IntersectLines[i];
                if (intrsLine.IsNotch)
                {
                    notches.Add(intrsLine);
                }
            }

            // Lines flagged IsNotch are removed from the entity's own IntersectLines list, so
            // later indexes into boundary.IntersectLines (first line, size code position) count
            // without them.
            foreach (var notch in notches)
            {
                boundary.IntersectLines.Remove(notch);
            }

            #region CleanUp the boundary from duplicate lines
            for (int i = 0; i < boundary.IntersectLines.Count; i++)
            {
                IntersectLine intrsLine = boundary.IntersectLines[i];
                PatternNode objNode = m_patternModel.GetNode(intrsLine.LineRef);

                if (objNode == null)
                {
                    m_debugLog += $"\nCurve not found";
                    continue;
                }

                int isectLineCount = boundary.IntersectLines.Count;

                // This handles a line whose node is a notch although it lacks the IsNotch flag. If
                // its neighbours do not intersect, the left neighbour is extended toward the right
                // one, and the extension replaces the notch in the list, taking over the left
                // line's corner settings. Otherwise the notch stays in the list with its index
                // skipped for hints, and when both neighbours are the same line the following
                // index is skipped too, unless the notch is the last line. If a neighbour is
                // missing, the notch is left out of the list.
                if (objNode is NotchNode)
                {
                    notches.Add(intrsLine);
                    int prevIndex = (i - 1 + isectLineCount) % isectLineCount;
                    IntersectLine prevIntrsLine = boundary.IntersectLines[prevIndex];
                    int leftLineRef = prevIntrsLine.LineRef;
                    var leftLineNode = m_patternModel.GetNode(leftLineRef);
                    int rightLineRef = boundary.IntersectLines[(i + 1) % isectLineCount].LineRef;
                    var rightLineNode = m_patternModel.GetNode(rightLineRef);
                    if (leftLineNode == null || rightLineNode == null)
                    {
                        m_debugLog += $"\nPrev or next curve in boundary not found filtering notches";
                    }
                    else
                    {
                        // The neighbours' intersection test uses 0.01 for both tolerances; only
                        // when they do not meet is the left one extended, in nearest-point mode.
                        CurveIntersections isects;
                        var closeCrvNode = leftLineNode;
                        if (!FastIntersection.CurveCurve(leftLineNode.GetCachedCurve(""), rightLineNode.GetCachedCurve(""), 0.01, 0.01, out isects))
                        {
                            closeCrvNode = ExtendAndJoin(leftLineNode, rightLineNode, leftLineRef, true);
                        }

                        if (closeCrvNode is EndExtenderNode)
                        {
                            var auxObjId = Utility.FindObject(m_doc, closeCrvNode.RhinoId);
                            m_patternModel.EndExtenderCount++;
                            int newProgresiveId = m_patternModel.AddAuxiliary(auxObjId);
                            closeCrvNode.ProgressiveId = newProgresiveId;

                            var newIntrsLine = new IntersectLine();
                            newIntrsLine.LineRef = newProgresiveId;
                            newIntrsLine.IntersectUsed = 1;
                            newIntrsLine.NumIntersect = 1;
                            newIntrsLine.Radius = prevIntrsLine.Radius;
                            newIntrsLine.ChamferIn = prevIntrsLine.ChamferIn;
                            newIntrsLine.ChamferOut = prevIntrsLine.ChamferOut;
                            prevIntrsLine.Radius = 0;
                            prevIntrsLine.ChamferIn = 0;
                            prevIntrsLine.ChamferOut = 0;

                            intrsLines.Add(newIntrsLine);
                        }
                        else
                        {
                            intrsLines.Add(intrsLine);
                            toSkip.Add(intrsLines.Count - 1);

                            if (rightLineRef == leftLineRef && i != boundary.IntersectLines.Count - 1)
                            {
                                toSkip.Add(intrsLines.Count);
                            }
                        }
                    }
                }
                else
                {
                    intrsLines.Add(intrsLine);
                }
            }

            // A single remaining line gets one hint at the middle of its domain, without
            // extensions or intersection searches.
            if (intrsLines.Count == 1)
            {
                // special case for boundaries on nests
                IntersectLine line = intrsLines[0];
                var objRhinoId = m_patternModel.GetObjectId(line.LineRef);
                if (!objRhinoId.HasValue)
                {
                    m_debugLog += $"\nChain not created [Key={boundary.Key}]: null curve";
                    return;
                }

                RhinoObject obj = Utility.FindObject(m_doc, objRhinoId.Value);
                Curve crv = obj.Geometry as Curve;
                boundaryNode.PushHint(obj.Id, crv.Domain.Mid);
            }
            else
            {
                // Extensions change both the list and the skip set before hints are pushed, so the
                // two are passed together.
                ExtendIsectLines(intrsLines, toSkip);
                if (!PushChainHintsLegacyMode(boundaryNode, intrsLines, boundary.Key, toSkip))
                {
                    m_debugLog += $"\nBoundary not created [Key={boundary.Key}]: failed to push some hint";
                    WriteLog();
                    boundaryNode.LostObjectConnection(m_doc);
                    m_patternModel.AddCurve(null, boundary.Key, boundary, -1);
                    return;
                }
            }

            #endregion

            // Notches are pushed after all line hints, each at parameter 0 on its curve, and
            // notches whose object is missing are skipped. The list includes the notch nodes found
            // in the loop above.
            foreach (IntersectLine notch in notches)
            {
                var notchRefCurve = m_patternModel.GetObjectId(notch.LineRef);
                if (notchRefCurve != null)
                {
                    boundaryNode.PushHint(notchRefCurve.Value, 0);
                }
            }

            boundaryNode.CleanUp();

            // A boundary that does not evaluate has its object connection dropped and is recorded
            // with a null object, and no size code is built.
            if (!boundaryNode.EvaluateNode())
            {
                boundaryNode.LostObjectConnection(m_doc);
                RhinoApp.WriteLine(I18n.Tr("Cannot properly init the node"));
                m_patternModel.AddCurve(null, boundary.Key, boundary, -1);
                return;
            }
            else
            {
                boundaryNode.ProgressiveId = boundary.Key;
                RhinoObject rhinoObj = Utility.FindObject(m_doc, boundaryNode.RhinoId);
                m_patternModel.AddCurve(rhinoObj, boundary.Key, boundary, -1);
                NodeRegistry.RegisterNode(boundaryNode);

                // for some reason after the first projection the isectLine are flipped i don't know why (this hack is here to solve this problem...)
                var firstIntrsLine =
                        boundary.FirstSegmentOn ?
                        boundary.IntersectLines[0] : boundary.IntersectLines[1];
                if (!IsGoingForward(firstIntrsLine))
                {
                    boundaryNode.EvaluateNode();
                }
            }

            // grainline
            var sizeCodePos = boundary.SizeCodePosn;
            // int.MaxValue marks a boundary without a size code. LineRef is 1-based into the
            // notch-free line list; if it lands on a notch node, the following entry is used
            // instead.
            if (sizeCodePos.LineRef != int.MaxValue)
            {
                IntersectLine intrsLine = boundary.IntersectLines[sizeCodePos.LineRef - 1];
                Curve boundCrv = intrsLine.OnBoundCrv;

                var lineNode = m_patternModel.GetNode(intrsLine.LineRef);
                if (lineNode is NotchNode)
                {
                    intrsLine = boundary.IntersectLines[sizeCodePos.LineRef];
                    lineNode = m_patternModel.GetNode(intrsLine.LineRef);
                }

                if (lineNode == null)
                    return;

                var sizeCodeNode = SizeCodeNode.Create(lineNode, boundaryNode.RhinoId);
                var grainCurve = lineNode.GetCachedCurve("");

                // Without a stored on-boundary curve, the whole line curve stands in for it.
                if (boundCrv == null)
                    boundCrv = grainCurve;

                // Distance = on-boundary length × FractionalPosn + curve length from the grain
                // curve's start to OnBoundStartParam. Example: an on-boundary length of 20,
                // fraction 0.1 and 5 before the start give 7. When the chosen line's FirstLineDir
                // is Reverse, it is measured from the other end instead: 20 - 7 = 13.
                var lengthToOnBoundStart = grainCurve.GetLength(
                    new Interval(grainCurve.Domain.T0, intrsLine.OnBoundStartParam));

                sizeCodeNode.Distance = boundCrv.GetLength() * sizeCodePos.FractionalPosn
                                            + lengthToOnBoundStart;

                bool mirror = intrsLine.FirstLineDir == IntersectLine.EFirstLineDirection.Reverse;
                if (mirror)
                {
                    sizeCodeNode.Mirror = true;
                    sizeCodeNode.Distance = boundCrv.GetLength() - sizeCodeNode.Distance;
                }

                sizeCodeNode.ScaleFactor = sizeCodePos.Scale;

                var boundaryCrv = boundaryNode.GetCachedCurve("");
                var plane = new Plane();
                boundaryCrv.TryGetPlane(out plane);
                // Flip starts true when the mirror flag equals the position's Orientation. It is
                // inverted when the boundary plane's Z sign and the first line's reversal agree. A
                // line with odd mirror parity then inverts both Mirror and Flip.
                sizeCodeNode.Flip = mirror == sizeCodePos.Orientation;
                if (!((plane.ZAxis.Z < 0) ^ (intrsLines[0].FirstLineDir == IntersectLine.EFirstLineDirection.Reverse)))
                {
                    sizeCodeNode.Flip = !sizeCodeNode.Flip;
                }

                if (IsMirrorCurve(lineNode))
                {
                    sizeCodeNode.Mirror = !sizeCodeNode.Mirror;
                    sizeCodeNode.Flip = !sizeCodeNode.Flip;
                }

                // A size code that fails to evaluate is dropped while the boundary stays. A
                // passing one is registered and pushed into the boundary as a hint, and if the
                // boundary then fails to evaluate, the size code node is deleted.
                if (!sizeCodeNode.EvaluateNode())
                {
                    sizeCodeNode.LostObjectConnection(m_doc);
                    return;
                }
                else NodeRegistry.RegisterNode(sizeCodeNode, true);

                boundaryNode.PushHint(sizeCodeNode.RhinoId);
                if (!boundaryNode.EvaluateNode())
                    Utility.DeleteNodeAndReturnFailure(sizeCodeNode, m_doc);
            }
        }

        /// <summary>
        /// Picks the intersection between the real previous curve and the next curve that lies past
        /// the notch, using the notch's parameter on the previous curve as the reference. Forward
        /// lines take the first intersection in list order with a larger parameter, and backward
        /// lines the last one with a smaller parameter. When none qualifies, the intersection
        /// closest to the notch parameter is tried; if none is found there either, the last
        /// intersection (forward) or the first (backward) is used.
        /// </summary>
        private JIntersectionEvent GetCorrectNotchIntersection(IntersectLine prevIsectLine, IntersectLine notchIsect, IntersectLine nextIsectLine, Curve prevCurve, Curve nextCurve)
        {
            JIntersectionEvent notchEvent = FindIsect(prevIsectLine, notchIsect);
            // Intersections are taken on the curve clones passed in, with 0.01 tolerances; finding
            // none at all gives InvalidIsect.
            CurveIntersections nextIsects = Intersection.CurveCurve(prevCurve, nextCurve, 0.01, 0.01);
            if (nextIsects.Count == 0)
            {
                return InvalidIsect;
            }

            bool goingForward = IsGoingForward(prevIsectLine);

            var best = 0;
            var ok = false;
            IntersectionEvent targetEvent;
            if (goingForward)
            {
                best = nextIsects.Count - 1;
                for (var j = nextIsects.Count - 1; j >= 0; --j)
                {
                    IntersectionEvent current = nextIsects[j];
                    var currentParam = current.ParameterA;
                    if (currentParam > notchEvent.ParameterA)
                    {
                        best = j;
                        ok = true;
                    }

                    if (current.IsOverlap)
                    {
                        if (currentParam > current.OverlapA.Max)
                        {
                            best = j;
                            ok = true;
                        }
                    }
                }
            }
            else
            {
                for (var j = 0; j < nextIsects.Count; j++)
                {
                    IntersectionEvent current = nextIsects[j];
                    var currentParam = current.ParameterA;
                    if (currentParam < notchEvent.ParameterA)
                    {
                        best = j;
                        ok = true;
                    }

                    if (current.IsOverlap)
                    {
                        if (currentParam < current.OverlapA.Max)
                        {
                            best = j;
                            ok = true;
                        }
                    }
                }
            }

            targetEvent = nextIsects[best];
            if (!ok)
            {
                IntersectionEvent closestEvent =
                        FastIntersection.GetClosestIntersection(
                            prevCurve, nextCurve, notchEvent.ParameterA, 0.01);
                if (closestEvent != null)
                {
                    targetEvent = closestEvent;
                }
            }

            if (targetEvent == null)
            {
                return InvalidIsect;
            }

            // For an overlap, each curve uses the end of its overlap interval that lies in its own
            // direction of travel.
            if (targetEvent.IsOverlap)
            {
                double paramA = goingForward ? targetEvent.OverlapA.Max : targetEvent.OverlapA.Min;
                double paramB = IsGoingForward(nextIsectLine) ? targetEvent.OverlapB.Max : targetEvent.OverlapB.Min;
                return new JIntersectionEvent(paramA, paramB);
            }
            return new JIntersectionEvent(targetEvent);
        }

        /// <summary>
        /// Builds a constrained chain. The intersect lines are copied and extended, and an open
        /// start or end is constrained to its bounding line at the intersection parameter. Hints
        /// are pushed for the lines between, and the result is evaluated and recorded. Constraints
        /// whose bound the finished curve no longer meets within 0.01 are removed before
        /// evaluation.
        /// </summary>
        private void BuildChain(Chain chain)
        {
            m_debugLog = "";

            var constrainedChanNode = ConstrainedChainNode.Create(m_doc);
            // The chain works on a copy of the list, so extensions inserted here do not change the
            // entity's IntersectLines.
            List<IntersectLine> isectLines = new List<IntersectLine>(chain.IntersectLines);
            int isectLineCount = chain.IntersectLines.Count;
            HashSet<int> toSkip = new HashSet<int>();
            // ExtendIsectLines runs before the start and end handling, so the index checks below
            // already see the inserted extension entries.
            ExtendIsectLines(isectLines);
            JIntersectionEvent startIsectForBound = InvalidIsect;
            JIntersectionEvent endIsectForBound = InvalidIsect;
            Guid? startBoundRef = null;
            Guid? endBoundRef = null;
            
            #region Projections and Work Planes

            // the boundary has two isectLine adjustment for the boundary first and the last one (legacy)
            // the fields are useless for boundaries but i'm setting anyways (in this way i can generify the functions just passing it a list of isectLines)
            if (!chain.FirstSegmentOn)
            {
                // When the start is off, an extension inserted right after the first line replaces
                // that line as the start bound. This does not happen when the first line's
                // projection is Extend2, because then the extension belongs to the next line. The
                // start bound line itself gets no hint.
                if (isectLines[1].LineRef < 0 && isectLines[0].ProjectionType != IntersectLine.EProjectionType.Extend2)
                    isectLines.RemoveAt(0);

                toSkip.Add(0);

                startBoundRef = m_patternModel.GetObjectId(isectLines[0].LineRef);
                if (startBoundRef == null)
                {
                    m_debugLog += $"\nChain not created [Key={chain.Key}]: null start curve";
                    return;
                }

                // The start constraint uses parameter A of the search, the one on the bound line,
                // at its intersection with the first chain line.
                startIsectForBound = FindIsect(isectLines[0], isectLines[1]);
                if (double.IsNaN(startIsectForBound.ParameterA) || double.IsNaN(startIsectForBound.ParameterB))
                {
                    m_debugLog += $"\nChain not created [Key={chain.Key}]: cannot find end isect({isectLines[0].LineRef} - {isectLines[1].LineRef})";
                    WriteLog();
                    m_patternModel.AddCurve(null, chain.Key, chain, -1);
                    return;
                }
                constrainedChanNode.SetStartConstraint(startBoundRef.Value, startIsectForBound.ParameterA);
            }

            if (!chain.LastSegmentOn)
            {
                // The end mirrors the start: an extension of the last line, created by an Extend2
                // two entries before it, replaces the last line as the end bound. The end
                // constraint takes parameter B, which is again the one on the bound line.
                if (isectLines[isectLines.Count - 2].LineRef < 0 && isectLines[isectLines.Count - 3].ProjectionType == IntersectLine.EProjectionType.Extend2)
                    isectLines.RemoveAt(isectLines.Count - 1);

                // The skip index is taken after any removal, so it names the end bound line.
                toSkip.Add(isectLines.Count - 1);

                IntersectLine prevLine = isectLines[isectLines.Count - 2];
                IntersectLine endIsectLine = isectLines[isectLines.Count - 1];
                endBoundRef = m_patternModel.GetObjectId(endIsectLine.LineRef);
                if (endBoundRef == null)
                {
                    m_debugLog += $"\nChain not created [Key={chain.Key}]: null end curve";
                    WriteLog();
                    return;
                }

                endIsectForBound = FindIsect(prevLine, endIsectLine);
                if (double.IsNaN(endIsectForBound.ParameterA) || double.IsNaN(endIsectForBound.ParameterB))
                {
                    m_debugLog += $"\nChain not created [Key={chain.Key}]: cannot find end isect ({prevLine.LineRef} - {endIsectLine.LineRef})";
                    WriteLog();
                    m_patternModel.AddCurve(null, chain.Key, chain, -1);
                    return;
                }
                constrainedChanNode.SetEndConstraint(endBoundRef.Value, endIsectForBound.ParameterB);
            }

            // SPECIAL CASE: same points for start and end point,  closed curve
            if (JIntersectionEvent.AreSamePoint(startIsectForBound, endIsectForBound))
            {
                // NaN never equals NaN, so two InvalidIsect values are not the same point, and
                // this case is reached only when both ends were found. Both constraints are then
                // cleared and the chain is treated as closed.
                constrainedChanNode.SetStartConstraint(Guid.Empty, 0);
                constrainedChanNode.SetEndConstraint(Guid.Empty, 0);
                endBoundRef = null;
                startBoundRef = null;
            }
            #endregion

            if (!PushChainHintsLegacyMode(constrainedChanNode, isectLines, chain.Key, toSkip))
            {
                m_debugLog += $"\nChain not created [Key={chain.Key}]: Failed to push some hint";
                WriteLog();
                constrainedChanNode.LostObjectConnection(m_doc);
                m_patternModel.AddCurve(null, chain.Key, chain, -1);
                return;
            }

            // A trial geometry is built from the hints to check each bound, and a bound it does
            // not intersect within 0.01 is released by clearing that constraint.
            Curve crvResult = constrainedChanNode.CreateGeometry(null);
            double tolerance = 0.01;
            if (crvResult != null)
            {
                if (startBoundRef != null)
                {
                    var startBound = NodeRegistry.Get(m_doc, startBoundRef.Value).GetCachedCurve("");
                    CurveIntersections isects;
                    if (!FastIntersection.CurveCurve(crvResult, startBound, tolerance, tolerance, out isects))
                    {
                        constrainedChanNode.SetStartConstraint(Guid.Empty, 0);
                    }
                }
                if (endBoundRef != null)
                {
                    var endBound = NodeRegistry.Get(m_doc, endBoundRef.Value).GetCachedCurve("");
                    CurveIntersections isects;
                    if (!FastIntersection.CurveCurve(crvResult, endBound, tolerance, tolerance, out isects))
                    {
                        constrainedChanNode.SetEndConstraint(Guid.Empty, 0);
                    }
                }

                constrainedChanNode.CleanUp();
            }

            // A chain that does not evaluate is recorded with a null object, as for boundaries.
            if (!constrainedChanNode.EvaluateNode())
            {
                constrainedChanNode.LostObjectConnection(m_doc);
                RhinoApp.WriteLine(I18n.Tr("Cannot properly init the node"));
                m_patternModel.AddCurve(null, chain.Key, chain, -1);
                return;
            }
            else
            {
                constrainedChanNode.ProgressiveId = chain.Key;
                RhinoObject rhinoObj = Utility.FindObject(m_doc, constrainedChanNode.RhinoId);
                m_patternModel.AddCurve(rhinoObj, chain.Key, chain, -1);
                NodeRegistry.RegisterNode(constrainedChanNode);

                // for some reason after the first projection the isectLine are flipped i don't know why (this hack is here to solve this problem...)
                IntersectLine firstIntrsLine = chain.FirstSegmentOn ? chain.IntersectLines[0] : chain.IntersectLines[1];
                if (!IsGoingForward(firstIntrsLine))
                {
                    constrainedChanNode.EvaluateNode();
                }
            }
        }

        private void WriteLog()
        {
        }
        #endregion

        #region MODELING
        /// <summary>
        /// Builds an offset curve of the parent. The offset sign is -1, or +1 for a mirrored
        /// parent, applied to each recorded offset. With several offsets the value changes at
        /// points along the parent: for a non-base parent at arc-length positions taken from the
        /// cumulative point counts, for a base-line parent at the base point with the cumulative
        /// index. A partial margin is then trimmed to its normalized length range.
        /// </summary>
        private void BuildMargin(Margin margin)
        {
            PatternNode node = m_patternModel.GetNode(margin.LineRef);
            if (node != null)
            {
                Curve crv = node.GetCachedCurve("");
                bool mirror = IsMirrorCurve(node);
                double offsetMarker = mirror ? 1 : -1;
                double offset = offsetMarker * margin.MarginOffset[0].Offset;
                MarginNode marginNode = null;
                if (margin.MarginOffset.Count == 1)
                {
                    marginNode = MarginNode.Create(node, offset);
                }
                else if (margin.LineRef > m_patternModel.BaseLines.Count)
                {
                    // References above the base line count are taken as non-base entities, which
                    // have no base points to anchor offset changes on.
                    marginNode = MarginNode.Create(node, offset);
                    int numPoints = 0;
                    for (int i = 0; i < margin.MarginOffset.Count; i++)
                    {
                        numPoints += margin.MarginOffset[i].NumPoints;
                    }
                    double length = crv.GetLength();
                    int currentPoints = 0;
                    for (int j = 1; j < margin.MarginOffset.Count; j++)
                    {
                        offset = offsetMarker * margin.MarginOffset[j].Offset;
                        currentPoints += margin.MarginOffset[j - 1].NumPoints;
                        // Change j sits at cumulative points × length / (total points - 1).
                        // Example: counts 3, 4, 3 (total 10) on a length of 90 put the changes at
                        // 30 and 70, or at 60 and 20 when mirrored.
                        double pointOnLength = currentPoints * length / (numPoints - 1.0);
                        if (mirror)
                        {
                            pointOnLength = length - pointOnLength;
                        }
                        crv.LengthParameter(pointOnLength, out var t);
                        marginNode.AddOffsetPoint(t, offset, crv);
                    }
                    // The last offset point is given the final offset.
                    marginNode.OffsetPoints[marginNode.OffsetPoints.Count - 1].Offset = offset;
                }
                else
                {
                    BaseLine baseLine = m_patternModel.BaseLines[margin.LineRef - 1];
                    marginNode = MarginNode.Create(node, offset);
                    int currentBasePoint = 0;
                    for (int i = 1; i < margin.MarginOffset.Count; i++)
                    {
                        currentBasePoint += margin.MarginOffset[i - 1].NumPoints;
                        // An offset change lands on the base point at the cumulative index if that
                        // point exists and the curve passes within distance 1 of it; otherwise
                        // that change is dropped.
                        if (currentBasePoint < baseLine.Points.Count)
                        {
                            BasePoint basePoint = baseLine.Points[currentBasePoint];
                            double step = 1;
                            double param = 0;
                            Point3d pto = new Point3d(basePoint.Point.X, basePoint.Point.Y, 0);
                            if (crv.ClosestPoint(pto, out param, step))
                            {
                                offset = offsetMarker * margin.MarginOffset[i].Offset;
                                marginNode.AddOffsetPoint(param, offset, crv);
                            }
                        }
                    }
                    marginNode.OffsetPoints[marginNode.OffsetPoints.Count - 1].Offset = offset;
                }
                marginNode.Smooth = false;

                if (margin.PartialStart > 0 || margin.PartialEnd < 1)
                {
                    // Parameters for the partial range are taken on the full offset curve with
                    // self-intersection trimming switched off, and trimming is then restored. A
                    // mirrored margin uses the swapped complements, so 0.2..0.7 becomes 0.3..0.8.
                    marginNode.TrimSelfIntersections = false;
                    var crvForParam = marginNode.GetFullCurve();
                    marginNode.TrimSelfIntersections = true;
                    double tStart = 0, tEnd = 0;
                    if (!mirror)
                    {
                        crvForParam.NormalizedLengthParameter(margin.PartialStart, out tStart);
                        crvForParam.NormalizedLengthParameter(margin.PartialEnd, out tEnd);
                    }
                    else
                    {
                        crvForParam.NormalizedLengthParameter(1 - margin.PartialEnd, out tStart);
                        crvForParam.NormalizedLengthParameter(1 - margin.PartialStart, out tEnd);
                    }
                    marginNode.SetPartialization(tStart, tEnd);
                }

                if (!marginNode.EvaluateNode())
                {
                    m_patternModel.AddCurve(null, margin.Key, margin, -1);
                    marginNode.LostObjectConnection(m_doc);
                    RhinoApp.WriteLine(I18n.Tr("Cannot properly init the node"));
                    return;
                }

                marginNode.ProgressiveId = margin.Key;
                RhinoObject obj = Utility.FindObject(m_doc, marginNode.RhinoId);
                m_patternModel.AddCurve(obj, margin.Key, margin, -1);
                NodeRegistry.RegisterNode(marginNode);
                SetMarkSpace(margin.LineStyle, obj);
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for margin");
                m_patternModel.AddCurve(null, margin.Key, margin, -1);
            }
        }

        /// <summary>
        /// Creates one marker node per fractional position on the parent curve. With several
        /// positions, the markers form a document group and each one keeps the ids of all of them
        /// in Siblings. Only the first marker is recorded in the model under the entity's key.
        /// </summary>
        private void BuildMarker(Marker marker)
        {
            PatternNode node = m_patternModel.GetNode(marker.LineRef);
            List<Guid> guidList = new List<Guid>();
            bool multiMarkers = marker.FractionalPositions.Count > 1;
            int groupIdx = -1;
            if (node != null)
            {
                node.GetCachedCurve("");
                bool mirror = IsMirrorCurve(node);
                for (int i = 0; i < marker.FractionalPositions.Count; i++)
                {
                    FractionalPosition fp = marker.FractionalPositions[i];
                    var markerNode = MarkerNode.Create(node);
                    markerNode.MarkerHeight = marker.SlotWidth;
                    markerNode.BaselineOffset = marker.Offset;
                    // A cap as wide as the slot is drawn only when both bad-side dimensions are
                    // non-zero, and a negative bad-side height flips it.
                    if (marker.BadSideHeight != 0 && marker.BadSideWidth != 0)
                    {
                        markerNode.CapSize = marker.SlotWidth;
                        markerNode.CapFlip = marker.BadSideHeight < 0;
                    }
                    else
                    {
                        markerNode.CapSize = 0;
                    }
                    // The offset side follows mirror parity and is inverted for a positive offset.
                    // A mirrored parent also complements and swaps the positions: 0.2..0.25 becomes 0.75..0.8.
                    markerNode.OffsetFlip = mirror;
                    if (marker.Offset > 0)
                    {
                        markerNode.OffsetFlip = !markerNode.OffsetFlip;
                    }
                    double length = markerNode.GetParentGeometry().GetLength();
                    double fractionalPosStart = fp.FractionalPosStart;
                    double fractionalPosEnd = fp.FractionalPosEnd;
                    if (mirror)
                    {
                        fractionalPosStart = 1 - fp.FractionalPosEnd;
                        fractionalPosEnd = 1 - fp.FractionalPosStart;
                    }
                    // Positions become distances from both ends: start fraction × length and (1 -
                    // end fraction) × length. Example: 0.2..0.25 on a length of 100 gives 20 from
                    // the start and 75 from the end.
                    markerNode.DistanceFromStart = fractionalPosStart * length;
                    markerNode.DistanceFromEnd = (1 - fractionalPosEnd) * length;

                    if (!markerNode.EvaluateNode())
                    {
                        if (i == 0) m_patternModel.AddCurve(null, marker.Key, marker, -1);
                        markerNode.LostObjectConnection(m_doc);
                        RhinoApp.WriteLine(I18n.Tr("Cannot properly init the node"));
                        continue;
                    }
                    // marker.Key is raised by i on each successful marker, so the raises
                    // accumulate: with three markers the ProgressiveIds are Key, Key + 1 and Key +
                    // 3, and the entity keeps the last value. A failed marker skips its raise.
                    marker.Key += i;
                    if (i == 0)
                    {
                        var obj = Utility.FindObject(m_doc, markerNode.RhinoId);
                        m_patternModel.AddCurve(obj, marker.Key, marker, -1);
                        SetMarkSpace(marker.LineStyle, obj);
                    }

                    markerNode.ProgressiveId = marker.Key;
                    NodeRegistry.RegisterNode(markerNode);
                    // Each new marker receives the ids collected so far, its own included, and
                    // every earlier marker receives the new id, so after the loop every marker
                    // lists the whole group. The group itself is created on the first success.
                    // BuildPart and BuildMirror use this list to expand a multi-marker.
                    if (multiMarkers)
                    {
                        if (groupIdx == -1)
                        {
                            groupIdx = m_doc.Groups.Add();
                            m_doc.Groups.ChangeGroupName(groupIdx, "Marker group");
                        }

                        guidList.Add(markerNode.RhinoId);
                        markerNode.Siblings.AddRange(guidList);
                        markerNode.GroupIndex = groupIdx;
                        m_doc.Groups.AddToGroup(groupIdx, markerNode.RhinoId);

                        foreach (Guid curveRef in guidList)
                        {
                            if (curveRef != markerNode.RhinoId)
                            {
                                MarkerNode multiNode = NodeRegistry.Get<MarkerNode>(m_doc, curveRef);
                                multiNode.Siblings.Add(markerNode.RhinoId);
                            }
                        }
                    }
                }
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for marker");
                m_patternModel.AddCurve(null, marker.Key, marker, -1);
            }
        }

        /// <summary>
        /// Mirrors the node of LineRef across the curve of LineRef2. A multi-object node gets one
        /// MultiObjectMirrorNode, a multi-marker gets one mirror per sibling, and any other node
        /// gets a single MirrorNode. Only the first mirror is recorded in the model, and partial
        /// ranges are applied after a first successful evaluation.
        /// </summary>
        private void BuildMirror(Mirror mirror)
        {
            PatternNode baseNode = m_patternModel.GetNode(mirror.LineRef);
            PatternNode parentNode = m_patternModel.GetNode(mirror.LineRef2);
            if (parentNode != null && baseNode != null)
            {
                CurveObject mirrorCurveObj = (Utility.FindObject(m_doc, parentNode.RhinoId) as CurveObject);
                if (baseNode is MultiObjectNode objectSetNode)
                {
                    var multiMirrorNode = MultiObjectMirrorNode.Create(objectSetNode, mirrorCurveObj);

                    var valid = multiMirrorNode.EvaluateNode();
                    if (!valid)
                    {
                        m_patternModel.AddCurve(null, mirror.Key, mirror, -1);
                        multiMirrorNode.LostObjectConnection(m_doc);
                        RhinoApp.WriteLine(I18n.Tr("Cannot properly init the node"));
                        return;
                    }
                    multiMirrorNode.ProgressiveId = mirror.Key;
                    if (mirror.PartialStart > 0 || mirror.PartialEnd < 1)
                    {
                        // A multi-object partial range uses domain parameters of the complements,
                        // swapped into order. Example: PartialStart 0.2 and PartialEnd 0.6 on
                        // [0,1] give tStart 0.8 and tEnd 0.4, set as 0.4..0.8.
                        var curveDomain =
                                multiMirrorNode.GetCachedCurve("").Domain;
                        double tStart = curveDomain.ParameterAt(1 - mirror.PartialStart);
                        double tEnd = curveDomain.ParameterAt(1 - mirror.PartialEnd);

                        multiMirrorNode.SetPartialization(tEnd, tStart);
                        valid = multiMirrorNode.EvaluateNode();
                    }
                    if (valid)
                    {
                        RhinoObject i_rhinoObj = Utility.FindObject(m_doc, multiMirrorNode.RhinoId);
                        m_patternModel.AddCurve(i_rhinoObj, mirror.Key, mirror, -1);
                        SetMarkSpace(mirror.LineStyle, i_rhinoObj);
                        NodeRegistry.RegisterNode(multiMirrorNode);
                    }
                    else
                    {
                        multiMirrorNode.LostObjectConnection(m_doc);
                        m_patternModel.AddCurve(null, mirror.Key, mirror, -1);
                    }
                }
                else
                {
                    // Shared by the single and multi-marker paths; the first flag decides whether
                    // a failure or a success is recorded in the model under the mirror's key.
                    Action<MirrorNode, bool> FinishMirroring = (mirrorNode, first) =>
                    {
                        var valid = mirrorNode.EvaluateNode();
                        if (!valid)
                        {
                            if (first) m_patternModel.AddCurve(null, mirror.Key, mirror, -1);
                            mirrorNode.LostObjectConnection(m_doc);
                            RhinoApp.WriteLine(I18n.Tr("Cannot properly init the node"));
                            return;
                        }
                        mirrorNode.ProgressiveId = mirror.Key;
                        if (mirror.PartialStart > 0 || mirror.PartialEnd < 1)
                        {
                            var crvForParam = mirrorNode.GetFullCurve();
                            double tStart, tEnd;
                            // A base with odd mirror parity uses the fractions as given, while any
                            // other base uses the swapped complements, so 0.2..0.7 becomes
                            // 0.3..0.8.
                            if (IsMirrorCurve(baseNode))
                            {
                                crvForParam.NormalizedLengthParameter(mirror.PartialStart, out tStart);
                                crvForParam.NormalizedLengthParameter(mirror.PartialEnd, out tEnd);
                            }
                            else
                            {
                                crvForParam.NormalizedLengthParameter(1 - mirror.PartialEnd, out tStart);
                                crvForParam.NormalizedLengthParameter(1 - mirror.PartialStart, out tEnd);
                            }

                            mirrorNode.SetPartialization(tStart, tEnd);
                            valid = mirrorNode.EvaluateNode();
                        }

                        if (valid)
                        {
                            NodeRegistry.RegisterNode(mirrorNode);
                            RhinoObject i_rhinoObj = Utility.FindObject(m_doc, mirrorNode.RhinoId);
                            SetMarkSpace(mirror.LineStyle, i_rhinoObj);
                            if (first) m_patternModel.AddCurve(i_rhinoObj, mirror.Key, mirror, -1);
                        }
                        else
                        {
                            mirrorNode.LostObjectConnection(m_doc);
                            if (first) m_patternModel.AddCurve(null, mirror.Key, mirror, -1);
                        }
                    };
                    if (baseNode is MarkerNode marker && marker.IsMultiMarker)
                    {
                        int siblingId = 0;
                        foreach (Guid multiMarkerId in marker.Siblings)
                        {
                            MirrorNode multiMirrorNode = MirrorNode.Create(NodeRegistry.Get(m_doc, multiMarkerId), mirrorCurveObj);
                            FinishMirroring(multiMirrorNode, siblingId == 0);
                            ++siblingId;
                        }
                    }
                    else
                    {
                        MirrorNode mirrorNode = MirrorNode.Create(baseNode, mirrorCurveObj);
                        FinishMirroring(mirrorNode, true);
                    }
                }
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for mirror");
                m_patternModel.AddCurve(null, mirror.Key, mirror, -1);
            }
        }

        /// <summary>
        /// Builds a gimp node along Line1 using Line2's object. Flip is on unless the line
        /// direction is Reverse, and it is inverted again for a mirrored Line1. Blending is the
        /// inverse of SharpCorners.
        /// </summary>
        private void BuildGimp(Gimp gimp)
        {
            PatternNode line1 = m_patternModel.GetNode(gimp.Line1Ref);
            PatternNode line2 = m_patternModel.GetNode(gimp.Line2Ref);
            if (line1 != null && line2 != null)
            {
                var gimpNode = GimpNode.Create(line1, line2.RhinoId);
                gimpNode.ScaleX = gimp.xScale;
                gimpNode.ScaleY = gimp.yScale;
                gimpNode.DistanceFromStart = gimp.StartGap;
                gimpNode.DistanceFromEnd = gimp.EndGap;
                gimpNode.BlendPatterns = !gimp.SharpCorners;
                gimpNode.Flip = gimp.LineDirection != Gimp.ELineDirection.Reverse;

                if (IsMirrorCurve(line1))
                {
                    gimpNode.Flip = !gimpNode.Flip;
                }

                if (!gimpNode.EvaluateNode())
                {
                    gimpNode.LostObjectConnection(m_doc);
                    m_patternModel.AddCurve(null, gimp.Key, gimp, -1);
                    Logger.Warning("Cannot properly init gimp node");
                    return;
                }

                NodeRegistry.RegisterNode(gimpNode);
                RhinoObject i_rhinoObj = Utility.FindObject(m_doc, gimpNode.RhinoId);
                m_patternModel.AddCurve(i_rhinoObj, gimp.Key, gimp, -1);
                SetMarkSpace(gimp.LineStyle, i_rhinoObj);
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for gimp");
                m_patternModel.AddCurve(null, gimp.Key, gimp, -1);
            }
        }

        /// <summary>
        /// Reads the translation from M30 and M31 and the rotation angle, in radians, as atan2(M01,
        /// M00), rotating about the translated origin. Example: M00 = 0 and M01 = 1 give π/2.
        /// </summary>
        private void BuildTransformation(Transformation trafo)
        {
            PatternNode node = m_patternModel.GetNode(trafo.LineRef);
            if (node != null)
            {
                TransformNode transFormNode = TransformNode.Create(node);
                transFormNode.Translation = new Vector3d(trafo.M30, trafo.M31, 0);
                transFormNode.Rotation = Math.Atan2(trafo.M01, trafo.M00);
                transFormNode.RotationCenter = Point3d.Origin + transFormNode.Translation;
                if (!transFormNode.EvaluateNode())
                {
                    transFormNode.LostObjectConnection(m_doc);
                    m_patternModel.AddCurve(null, trafo.Key, trafo, -1);
                    Logger.Warning("Cannot properly init trafo node");
                    return;
                }

                NodeRegistry.RegisterNode(transFormNode);
                RhinoObject i_rhinoObj = Utility.FindObject(m_doc, transFormNode.RhinoId);
                m_patternModel.AddCurve(i_rhinoObj, trafo.Key, trafo, -1);
                SetMarkSpace(trafo.LineStyle, i_rhinoObj);
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for transform");
                m_patternModel.AddCurve(null, trafo.Key, trafo, -1);
            }
        }

        /// <summary>
        /// An offset entity is a pure translation by (X, Y), applied through a TransformNode.
        /// </summary>
        private void BuildOffset(OffsetEntity offset)
        {
            PatternNode node = m_patternModel.GetNode(offset.LineRef);
            if (node != null)
            {
                TransformNode transFormNode = TransformNode.Create(node);
                transFormNode.Translation = new Vector3d(offset.X, offset.Y, 0);
                if (!transFormNode.EvaluateNode())
                {
                    transFormNode.LostObjectConnection(m_doc);
                    m_patternModel.AddCurve(null, offset.Key, offset, -1);
                    Logger.Warning("Cannot properly init offset node");
                    return;
                }

                NodeRegistry.RegisterNode(transFormNode);
                RhinoObject i_rhinoObj = Utility.FindObject(m_doc, transFormNode.RhinoId);
                m_patternModel.AddCurve(i_rhinoObj, offset.Key, offset, -1);
                SetMarkSpace(offset.LineStyle, i_rhinoObj);
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for transform");
                m_patternModel.AddCurve(null, offset.Key, offset, -1);
            }
        }

        /// <summary>
        /// Rotates the node about one end of the pivot curve: FromStart selects the pivot curve's
        /// end point, otherwise its start point is used. The rotation value is passed through
        /// unchanged.
        /// </summary>
        private void BuildRotation(RotationEntity rotation)
        {
            PatternNode node = m_patternModel.GetNode(rotation.LineRef);
            PatternNode nodePivot = m_patternModel.GetNode(rotation.Line2Ref);
            if (node != null && nodePivot != null)
            {
                TransformNode transFormNode = TransformNode.Create(node);
                Curve pivotCrv = nodePivot.GetCachedCurve("");
                transFormNode.RotationCenter = rotation.FromStart ? pivotCrv.PointAtEnd : pivotCrv.PointAtStart;
                transFormNode.Rotation = rotation.Rotation;
                if (!transFormNode.EvaluateNode())
                {
                    transFormNode.LostObjectConnection(m_doc);
                    m_patternModel.AddCurve(null, rotation.Key, rotation, -1);
                    Logger.Warning("Cannot properly init rotation node");
                    return;
                }

                NodeRegistry.RegisterNode(transFormNode);
                RhinoObject i_rhinoObj = Utility.FindObject(m_doc, transFormNode.RhinoId);
                m_patternModel.AddCurve(i_rhinoObj, rotation.Key, rotation, -1);
                SetMarkSpace(rotation.LineStyle, i_rhinoObj);
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for transform");
                m_patternModel.AddCurve(null, rotation.Key, rotation, -1);
            }
        }

        /// <summary>
        /// Builds a construction line on the child curve with an angle and a length. It is placed
        /// either at a distance along the child or at an intersection with LineRef2's curve.
        /// </summary>
        private void BuildConstruction(Construction construction)
        {
            PatternNode childNode = m_patternModel.GetNode(construction.LineRef);
            PatternNode lineNode = m_patternModel.GetNode(construction.LineRef2);

            if (childNode != null)
            {

                ConstructionLineNode chilNode = ConstructionLineNode.Create(childNode, ConstructionLineNode.Sort.Distance);

                Curve childCurve = childNode.GetCachedCurve("");
                // A mirrored child turns the angle by 180 degrees, and the angle is then brought
                // into [0, 360). Example: -30 becomes 330, and 350 on a mirrored child becomes
                // 170. The entity's Angle keeps the added 180.
                if (IsMirrorCurve(childNode))
                {
                    construction.Angle = construction.Angle + 180.0;
                }

                chilNode.Angle = (construction.Angle + 360.0) % 360.0;
                chilNode.Length = construction.Length;

                // With a second line, IntersectUsed chooses the method. Values 1..899 with
                // recorded intersections pick an intersection counted from the end of the list.
                // 998 or -2 extends the second line toward the child, and 999 or -1 extends the
                // child toward it and swaps the ancestor. Anything else falls back to a distance
                // at the projection of the second line's start.
                if (lineNode is PatternNode intrsLine)
                {
                    chilNode.Kind = ConstructionLineNode.Sort.Intersection;
                    chilNode.IntersectingObject = intrsLine.RhinoId;
                    CurveIntersections isects;
                    Curve lineCurve = intrsLine.GetCachedCurve("");
                    if (construction.NumIntersect != 0 &&
                            construction.IntersectUsed > 0 &&
                            construction.IntersectUsed < 900)
                    {
                        // No intersection within 0.01 falls back to a distance along the child,
                        // measured to the closest point of the second line's start.
                        if (!FastIntersection.CurveCurve(childCurve, lineCurve, out isects, .01))
                        {
                            Logger.Error("Intersection for construction line not found (no extension). LineRefs: " + construction.LineRef + "," + construction.LineRef2);
                            childCurve.ClosestPoint(
                                    lineCurve.PointAtStart, out var param);
                            chilNode.Kind = ConstructionLineNode.Sort.Distance;
                            chilNode.DistanceFromStart =
                                    childCurve.GetLength(new Interval(childCurve.Domain.Min, param));
                        }
                        else
                        {
                            // Counted from the end: with 3 intersections, IntersectUsed 1 selects
                            // index 2.
                            chilNode.IntersectionHint =
                                    isects[isects.Count - construction.IntersectUsed].ParameterB;
                        }
                    }
                    else if (construction.IntersectUsed == 998 || construction.IntersectUsed == -2)
                    {
                        PatternNode extendedNode = ExtendAndJoin(intrsLine, childNode, construction.LineRef2);
                        chilNode.IntersectingObject = extendedNode.RhinoId;
                    }
                    else if (construction.IntersectUsed == 999 || construction.IntersectUsed == -1)
                    {
                        PatternNode extendedNode = ExtendAndJoin(childNode, intrsLine, construction.LineRef);
                        if (extendedNode != childNode)
                        {
                            chilNode.ReplaceAncestorNode(childNode, extendedNode);
                        }
                    }
                    else
                    {
                        Logger.Error("Construction line intersectionUsed value " + construction.IntersectUsed + " not recognized!");
                        childNode.GetCachedCurve("").ClosestPoint(lineNode.GetCachedCurve("").PointAtStart, out var param);
                        chilNode.Kind = ConstructionLineNode.Sort.Distance;
                        chilNode.DistanceFromStart =
                                childNode.GetCachedCurve("").GetLength(
                                    new Interval(childNode.GetCachedCurve("").Domain.Min, param));
                    }
                }
                else
                {
                    // Without a second line the position is Ratio × child length.
                    chilNode.DistanceFromStart = childCurve.GetLength() * construction.Ratio;
                }

                if (!chilNode.EvaluateNode())
                {
                    chilNode.LostObjectConnection(m_doc);
                    m_patternModel.AddCurve(null, construction.Key, construction, -1);
                    return;
                }

                NodeRegistry.RegisterNode(chilNode);
                RhinoObject i_rhinoObj = Utility.FindObject(m_doc, chilNode.RhinoId);
                m_patternModel.AddCurve(i_rhinoObj, construction.Key, construction, -1);
                SetMarkSpace(construction.LineStyle, i_rhinoObj);
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for construction");
                m_patternModel.AddCurve(null, construction.Key, construction, -1);
            }
        }

        /// <summary>
        /// Copies layout settings onto a decoration node; flip also chooses the spacing mode,
        /// Number when true and Distance when false.
        /// </summary>
        private static void SetDecorationNode(double fromStart, double fromEnd,
                          int number, double distance, bool flip, double offset, double scaleX, double scaleY,
                          DecorationNode node)
        {
            node.DistanceFromStart = fromStart;
            node.DistanceFromEnd = fromEnd;
            node.ObjectCount = number;
            node.DistanceBetweenObj = distance;
            node.Flip = flip;
            if (flip)
            {
                node.Kind = MultiObjectNode.Sort.Number;
            }
            else
            {
                node.Kind = MultiObjectNode.Sort.Distance;
            }

            node.OffsetValue = offset;
            node.ScaleX = scaleX;
            node.ScaleY = scaleY;
        }

        /// <summary>
        /// Repeats the objects of the feature's lines along the parent curve. Lines without an
        /// object are left out, and if none remain, nothing is built and nothing is recorded for
        /// the feature.
        /// </summary>
        private void BuildFeature(Feature feature)
        {
            PatternNode node = m_patternModel.GetNode(feature.LineRef);
            if (node != null)
            {
                List<Guid> objGuidList = new List<Guid>();
                for (int i = 0; i < feature.Lines.Count; i++)
                {
                    Guid? objId = m_patternModel.GetObjectId(feature.Lines[i].LineRef);
                    if (objId != null)
                    {
                        objGuidList.Add(objId.Value);
                    }
                }
                if (objGuidList.Count > 0)
                {
                    var decoNode = DecorationNode.Create(node, MultiObjectNode.Sort.Distance, objGuidList);
                    // Fixed settings: FeaturesOnLine objects placed by count (flip true), distance
                    // 1, no offset and unit scale.
                    SetDecorationNode(feature.StartGap, feature.EndGap, feature.FeaturesOnLine, 1, true, 0, 1, 1, decoNode);

                    if (!decoNode.EvaluateNode())
                    {
                        m_patternModel.AddCurve(null, feature.Key, feature, -1);
                        decoNode.LostObjectConnection(m_doc);
                        RhinoApp.WriteLine(I18n.Tr("Cannot properly init decoration"));
                        return;
                    }

                    decoNode.ProgressiveId = feature.Key;
                    RhinoObject i_rhinoObj = Utility.FindObject(m_doc, decoNode.RhinoId);
                    m_patternModel.AddCurve(i_rhinoObj, feature.Key, feature, -1);
                    SetMarkSpace(feature.LineStyle, i_rhinoObj);
                    NodeRegistry.RegisterNode(decoNode);
                }
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for decoration");
                m_patternModel.AddCurve(null, feature.Key, feature, -1);
            }
        }

        /// <summary>
        /// Builds a notch on the parent curve, either at an intersection with LineRef2's curve or
        /// at a fraction of the parent length, and maps the entity's shape to the node's shape.
        /// </summary>
        private void BuildNotch(Notch notch)
        {
            PatternNode node = m_patternModel.GetNode(notch.LineRef);
            PatternNode nodeAux = m_patternModel.GetNode(notch.LineRef2);
            if (node != null)
            {
                double length = node.GetCachedCurve("").GetLength();
                var notchNode = NotchNode.Create(node, NotchNode.Sort.Distance);
                bool mirror = IsMirrorCurve(node);
                if (nodeAux != null)
                {
                    notchNode.Kind = NotchNode.Sort.Intersection;
                    bool mirrorAux = nodeAux is MirrorNode;
                    notchNode.IntersectingObject = nodeAux.RhinoId;
                    // Flip starts as the opposite of whether the second line's node is itself a
                    // MirrorNode (a type check, not parity). It is inverted for ReverseLine2 or
                    // ReverseBothLines.
                    notchNode.Flip = !mirrorAux;

                    if (notch.ProjectionType == LevelEntity.EProjectiontype.ReverseLine2 || notch.ProjectionType == LevelEntity.EProjectiontype.ReverseBothLines)
                    {
                        notchNode.Flip = !notchNode.Flip;
                    }

                    CurveIntersections isects;
                    Curve node1Crv = node.GetCachedCurve("");
                    Curve node2Crv = nodeAux.GetCachedCurve("");
                    // For indexes 1..899, a mirrored parent counts intersections from the start
                    // and any other parent counts them from the end. Example: 3 intersections and
                    // IntersectUsed 1 give index 0 when mirrored and 2 otherwise.
                    if (notch.NumIntersect != 0 &&
                            notch.IntersectUsed > 0 && notch.IntersectUsed < 900)
                    {
                        if (!FastIntersection.CurveCurve(node1Crv, node2Crv, out isects, 0.01))
                        {
                            Logger.Error("Intersection for notch not found (no extension). LineRefs: " + notch.LineRef + "," + notch.LineRef2);
                            node1Crv.ClosestPoint(node2Crv.PointAtStart, out var param);
                            notchNode.Kind = NotchNode.Sort.Distance;
                            notchNode.DistanceFromStart = true;
                            notchNode.ActualDistance = node1Crv.GetLength(new Interval(node1Crv.Domain.Min, param));
                        }
                        else if (mirror)
                        {
                            notchNode.IntersectionHint = isects[notch.IntersectUsed - 1].ParameterB;
                        }
                        else
                        {
                            notchNode.IntersectionHint = isects[isects.Count - notch.IntersectUsed].ParameterB;
                        }
                    }
                    else
                    {
                        // In the extension cases, a ReverseLine1 projection inverts the flip once
                        // more.
                        if (notch.ProjectionType == LevelEntity.EProjectiontype.ReverseLine1)
                        {
                            notchNode.Flip = !notchNode.Flip;
                        }

                        if (notch.IntersectUsed == 998 || notch.IntersectUsed == -2)
                        {
                            PatternNode extendedNode = ExtendAndJoin(nodeAux, node, notch.LineRef2);
                            notchNode.IntersectingObject = extendedNode.RhinoId;
                        }
                        else if (notch.IntersectUsed == 999 || notch.IntersectUsed == -1)
                        {
                            PatternNode extendedNode = ExtendAndJoin(node, nodeAux, notch.LineRef);
                            if (extendedNode != node)
                            {
                                notchNode.ReplaceAncestorNode(node, extendedNode);
                            }
                        }
                        else
                        {
                            Logger.Error("Notch intersectionUsed value " + notch.IntersectUsed + " not recognized!");
                            node1Crv.ClosestPoint(node2Crv.PointAtStart, out var param);
                            notchNode.Kind = NotchNode.Sort.Distance;
                            notchNode.DistanceFromStart = true;
                            notchNode.ActualDistance = node1Crv.GetLength(new Interval(node1Crv.Domain.Min, param));
                        }
                    }
                }
                else
                {
                    notchNode.DistanceFromStart = true;
                    if (mirror)
                    {
                        // Without a second line the notch sits at OffsetFraction × length from the
                        // start, or at the complement on a mirrored parent, where flip is also
                        // inverted. Example: 0.3 on a length of 50 gives 15, or 35 when mirrored.
                        notchNode.ActualDistance = (1 - notch.OffsetFraction) * length;
                        notchNode.Flip = !notchNode.Flip;
                    }
                    else
                    {
                        notchNode.ActualDistance = notch.OffsetFraction * length;
                    }
                }
                notchNode.Width = notch.Width;
                notchNode.Height = notch.Height;

                // Shapes not listed here keep the node's default shape.
                Notch.EShape shape = notch.Shape;
                switch (shape)
                {
                    case Notch.EShape.V:
                        notchNode.Shape = NotchNode.ShapeType.V;
                        break;
                    case Notch.EShape.Tab:
                        notchNode.Shape = NotchNode.ShapeType.Square;
                        break;
                    case Notch.EShape.U:
                        notchNode.Shape = NotchNode.ShapeType.U;
                        break;
                    case Notch.EShape.Arc1:
                        notchNode.Shape = NotchNode.ShapeType.Arc1;
                        break;
                    case Notch.EShape.Arc2:
                        notchNode.Shape = NotchNode.ShapeType.Arc2;
                        break;
                }

                if (!notchNode.EvaluateNode())
                {
                    m_patternModel.AddCurve(null, notch.Key, notch, -1);
                    notchNode.LostObjectConnection(m_doc);
                    RhinoApp.WriteLine(I18n.Tr("Cannot properly init notch"));
                    return;
                }

                notchNode.ProgressiveId = notch.Key;
                RhinoObject i_rhinoObj = Utility.FindObject(m_doc, notchNode.RhinoId);
                m_patternModel.AddCurve(i_rhinoObj, notch.Key, notch, -1);
                SetMarkSpace(notch.LineStyle, i_rhinoObj);
                NodeRegistry.RegisterNode(notchNode);
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for notch");
                m_patternModel.AddCurve(null, notch.Key, notch, -1);
            }
        }

        /// <summary>
        /// Builds stabs on the parent curve in one of three ways: at an intersection with
        /// Line2Ref's curve, at several centre positions each through a short crossing line, or as
        /// a row spaced by count or by distance.
        /// </summary>
        private void BuildStabSet(StabSet stabSet)
        {
            PatternNode node = m_patternModel.GetNode(stabSet.LineRef);
            if (node != null)
            {
                bool mirror = IsMirrorCurve(node);
                // int.MaxValue marks no second line, and a second line whose object is missing
                // records a null curve.
                if (stabSet.Line2Ref != int.MaxValue)
                {
                    Guid? nodeAux = m_patternModel.GetObjectId(stabSet.Line2Ref);
                    if (nodeAux == null)
                    {
                        m_patternModel.AddCurve(null, stabSet.Key, stabSet, -1);
                        return;
                    }

                    var stabNode = StabIntersectionNode.Create(node, nodeAux.Value);
                    stabNode.Radius = stabSet.Radius;

                    if (stabSet.NumIntersect != 0 && stabSet.IntersectUsed > 0)
                    {
                        // The index is counted from the end, or from the start on a mirrored
                        // parent. Example: 4 intersections and IntersectUsed 1 give 3, or 0 when
                        // mirrored.
                        stabNode.IsectIndex = stabSet.NumIntersect - stabSet.IntersectUsed;
                        if (mirror)
                        {
                            stabNode.IsectIndex = stabSet.IntersectUsed - 1;
                        }
                    }
                    else
                    {
                        // The extension cases use intersection index 0 on the extended geometry;
                        // an unrecognised IntersectUsed drops the node and records a null curve.
                        stabNode.IsectIndex = 0;
                        PatternNode otherNode = NodeRegistry.Get(m_doc, nodeAux.Value);
                        if (stabSet.IntersectUsed == 998 || stabSet.IntersectUsed == -2)
                        {
                            PatternNode extendedNode = ExtendAndJoin(otherNode, node, stabSet.Line2Ref);
                            stabNode.IntersectingObject = extendedNode.RhinoId;
                        }
                        else if (stabSet.IntersectUsed == 999 || stabSet.IntersectUsed == -1)
                        {
                            PatternNode extendedNode = ExtendAndJoin(node, otherNode, stabSet.LineRef);
                            if (extendedNode != node)
                            {
                                stabNode.ReplaceAncestorNode(node, extendedNode);
                            }
                        }
                        else
                        {
                            Logger.Error("Stab intersectionUsed value " + stabSet.IntersectUsed + " not recognized!");
                            m_patternModel.AddCurve(null, stabSet.Key, stabSet, -1);
                            stabNode.LostObjectConnection(m_doc);
                            return;
                        }
                    }

                    if (!stabNode.EvaluateNode())
                    {
                        m_patternModel.AddCurve(null, stabSet.Key, stabSet, -1);
                        stabNode.LostObjectConnection(m_doc);
                        RhinoApp.WriteLine(I18n.Tr("Cannot properly init the node"));
                        return;
                    }

                    stabNode.ProgressiveId = stabSet.Key;
                    RhinoObject rhinoObj = Utility.FindObject(m_doc, stabNode.RhinoId);
                    m_patternModel.AddCurve(rhinoObj, stabSet.Key, stabSet, -1);
                    SetMarkSpace(stabSet.LineStyle, rhinoObj);
                    NodeRegistry.RegisterNode(stabNode);
                }
                else if (stabSet.StabCentres.Count > 1)
                {
                    Curve crv = node.GetCachedCurve("");
                    double param = 0;
                    RhinoObject firstRhinoObj = null;
                    for (int j = 0; j < stabSet.StabCentres.Count; j++)
                    {
                        var centre = stabSet.StabCentres[j];
                        if (crv.NormalizedLengthParameter(centre.Posn, out param))
                        {
                            Point3d pt = crv.PointAt(param);
                            Vector3d dir = crv.TangentAt(param);
                            dir.Rotate(Math.PI / 2, Vector3d.ZAxis);
                            var line = m_doc.Objects.AddLine(pt + dir, pt - dir);
                            var pointInLineNode = StabIntersectionNode.Create(node, line);
                            pointInLineNode.Radius = stabSet.Radius;
                            if (!pointInLineNode.EvaluateNode())
                            {
                                pointInLineNode.LostObjectConnection(m_doc);
                            }
                            else NodeRegistry.RegisterNode(pointInLineNode);
                            
                            if (firstRhinoObj == null)
                                firstRhinoObj = Utility.FindObject(m_doc, pointInLineNode.RhinoId);
                        }
                    }
                    // Only the first stab's object is recorded, and it is null if no centre
                    // resolved.
                    m_patternModel.AddCurve(firstRhinoObj, stabSet.Key, stabSet, -1);
                }
                else
                {
                    StabNode stabNode;
                    // A separation of 0 places QuantityOnLine stabs by count; any other separation
                    // spaces them by that distance.
                    if (stabSet.Separation == 0)
                    {
                        stabNode = StabNode.Create(node, MultiObjectNode.Sort.Number);
                        stabNode.ObjectCount = stabSet.QuantityOnLine;
                    }
                    else
                    {
                        stabNode = StabNode.Create(node, MultiObjectNode.Sort.Distance);
                        stabNode.DistanceBetweenObj = stabSet.Separation;
                    }
                    stabNode.OffsetValue = stabSet.Offset;
                    stabNode.Radius = stabSet.Radius;

                    stabNode.DistanceFromStart = stabSet.StartGap;
                    stabNode.DistanceFromEnd = stabSet.EndGap;
                    // A mirrored parent swaps the start and end gaps and inverts flip, and a
                    // negative offset inverts flip again, so the two together cancel.
                    if (mirror)
                    {
                        double tmpDistance = stabNode.DistanceFromStart;
                        stabNode.DistanceFromStart = stabNode.DistanceFromEnd;
                        stabNode.DistanceFromEnd = tmpDistance;
                        stabNode.Flip = !stabNode.Flip;
                    }
                    if (stabSet.Offset < 0)
                    {
                        stabNode.Flip = !stabNode.Flip;
                    }

                    if (!stabNode.EvaluateNode())
                    {
                        m_patternModel.AddCurve(null, stabSet.Key, stabSet, -1);
                        stabNode.LostObjectConnection(m_doc);
                        RhinoApp.WriteLine(I18n.Tr("Cannot properly init the node"));
                        return;
                    }

                    stabNode.ProgressiveId = stabSet.Key;
                    RhinoObject i_rhinoObj = Utility.FindObject(m_doc, stabNode.RhinoId);
                    m_patternModel.AddCurve(i_rhinoObj, stabSet.Key, stabSet, -1);
                    SetMarkSpace(stabSet.LineStyle, i_rhinoObj);
                    NodeRegistry.RegisterNode(stabNode);
                }
            }
            else
            {
                Logger.Error("[SHOE IMPORT] Cannot find parent for stab");
                m_patternModel.AddCurve(null, stabSet.Key, stabSet, -1);
            }
        }
        #endregion

        #region JIntersection
        /// <summary>
        /// Shared invalid result with both parameters NaN. Because NaN compares unequal to
        /// everything, InvalidIsect is not == to itself, so IsValid or double.IsNaN is the way to
        /// test for it.
        /// </summary>
        private static readonly JIntersectionEvent InvalidIsect = new JIntersectionEvent(double.NaN, double.NaN);
        /// <summary>
        /// Parameter pair of one intersection: ParameterA on the first curve and ParameterB on the
        /// second, in the order the curves were passed to the search.
        /// </summary>
        private struct JIntersectionEvent
        {
            public readonly double ParameterA;
            public readonly double ParameterB;

            public JIntersectionEvent(double ParamA, double ParamB)
            {
                this.ParameterA = ParamA;
                this.ParameterB = ParamB;
            }

            public JIntersectionEvent(IntersectionEvent intersectionEvent)
            {
                this = new JIntersectionEvent();
                this.ParameterA = intersectionEvent.ParameterA;
                this.ParameterB = intersectionEvent.ParameterB;
            }

            /// <summary>
            /// Equality compares both parameters exactly, with no tolerance.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is JIntersectionEvent))
                {
                    return false;
                }

                JIntersectionEvent jevent = (JIntersectionEvent)obj;
                return (this.ParameterA == jevent.ParameterA) && (this.ParameterB == jevent.ParameterB);
            }

            /// <summary>
            /// The hash is the sum of both parameters' hash codes, so events with swapped
            /// parameters hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return (this.ParameterA.GetHashCode() + this.ParameterB.GetHashCode());
            }

            public static bool operator !=(JIntersectionEvent a, JIntersectionEvent b)
            {
                return ((a.ParameterA != b.ParameterA) || (a.ParameterB != b.ParameterB));
            }

            public static bool operator ==(JIntersectionEvent a, JIntersectionEvent b)
            {
                return (a.ParameterA == b.ParameterA) && (a.ParameterB == b.ParameterB);
            }

            /// <summary>
            /// True for equal events, or for the same two values in swapped order. Example: (2,5)
            /// and (5,2) are the same point, which BuildChain reads as a chain whose start and end
            /// bounds meet at one spot.
            /// </summary>
            public static bool AreSamePoint(JIntersectionEvent a, JIntersectionEvent b)
            {
                return (a == b) || (a.ParameterA == b.ParameterB && a.ParameterB == b.ParameterA);
            }

            /// <summary>
            /// Valid means neither parameter is NaN.
            /// </summary>
            internal bool IsValid()
            {
                return !double.IsNaN(this.ParameterA) && !double.IsNaN(this.ParameterB);
            }
        }
        #endregion
    }
}
