using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;

using Rhino;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
namespace IxdeTo
{

    /// <summary>
    /// Provides input for sampling curve parameters to generate curve points
    /// </summary>
    public class VariableMarginTemplate
    {
        private string m_name;
        public string Name
        {
            get => m_name;
            set
            {
                m_name = value;
            }
        }

        public int PointCount => m_stopPoints.Count;
        public bool Flip { get; set; }
        public bool Smooth { get; set; }

        private List<StopPoint> m_stopPoints = new List<StopPoint>();

        public VariableMarginTemplate(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// Clones this template with a new name, copying over properties (but not the ID, obviously)
        /// </summary>
        public VariableMarginTemplate CloneWithName(string name)
        {
            var template = new VariableMarginTemplate(name);
            template.Flip = Flip;
            template.Smooth = Smooth;

            foreach (var point in m_stopPoints)
            {
                // AddPoint creates each copied point with a fresh ID and keeps the points sorted.
                template.AddPoint(point.Label, point.Percentage, point.Offset);
            }

            return template;
        }

        public static string VariableMarginTemplateFilePath => Path.Combine(Utility.AcquireUserDataFolder(), "varMarginTemplates.json");

        public static VariableMarginTemplate FromJson(SimpleJSON.JSONNode json)
        {
            // Missing fields fall back to whatever SimpleJSON returns for an absent key.
            var marginTemplate = new VariableMarginTemplate(json["name"].Value);
            marginTemplate.Flip = json["flip"].AsBool;
            marginTemplate.Smooth = json["smooth"].AsBool;
            var points = json["points"].AsArray;

            foreach (var pointJsonPair in points)
            {
                var point = pointJsonPair.Value.AsObject;
                var label = point["label"];
                // Percentages are stored and read as integers, so the file keeps whole numbers
                // only.
                var _perc = point["perc"].AsInt;
                var offset = point["offset"].AsDouble;

                marginTemplate.AddPoint(label, _perc, offset);
            }

            return marginTemplate;
        }
        
        public SimpleJSON.JSONNode ToJson()
        {
            var jsonResult = new SimpleJSON.JSONObject();
            jsonResult.Add("name", Name);
            jsonResult.Add("flip", Flip);
            jsonResult.Add("smooth", Smooth);
            var pointArray = new SimpleJSON.JSONArray();

            foreach (var pt in m_stopPoints)
            {
                var ptObj = new SimpleJSON.JSONObject()
                {
                    ["label"] = pt.Label,
                    ["perc"] = pt.Percentage,
                    ["offset"] = pt.Offset
                };

                pointArray.Add(ptObj);
            }

            jsonResult.Add("points", pointArray);

            return jsonResult;
        }

        public static bool WriteToFile(IEnumerable<VariableMarginTemplate> marginTemplates)
        {
            var json = new SimpleJSON.JSONArray();
            foreach (var marginTemplate in marginTemplates)
            {
                json.Add(marginTemplate.ToJson());
            }

            // Only IOException is handled. Other exceptions from writing reach the caller.
            try
            {
                File.WriteAllText(
                    VariableMarginTemplateFilePath,
                    json.ToString()
                );
            }
            catch (IOException e)
            {
                RhinoApp.WriteLine($"Error writing variable margins file: {e.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a new <see cref="VariableMarginTemplate"/> object from the margins JSON file
        /// </summary>
        public static bool ReadFromFile(out List<VariableMarginTemplate> marginTemplates)
        {
            // Assigned before the try block, so callers always receive a list, which is empty when
            // false is returned.
            marginTemplates = new List<VariableMarginTemplate>();

            try
            {
                // default to hard-coded if there's no file
                if (!File.Exists(VariableMarginTemplateFilePath))
                {
                    // The default template lives only in memory. Nothing is written until
                    // WriteToFile is called.
                    var defaultTemplate = new VariableMarginTemplate("Default");
                    defaultTemplate.AddPoint("H", 0, 2);
                    defaultTemplate.AddPoint("Q", 20, 4);
                    defaultTemplate.AddPoint("E", 40, 6);
                    defaultTemplate.AddPoint("V", 75, 8);
                    defaultTemplate.AddPoint("C", 100, 12);

                    marginTemplates.Add(defaultTemplate);

                    return true;
                }

                var jsonDoc = SimpleJSON.JSONNode.Parse(
                    File.ReadAllText(VariableMarginTemplateFilePath));

                // A root that is not a JSON array counts as a failed read and leaves the list
                // empty.
                if (!(jsonDoc is SimpleJSON.JSONArray array))
                {
                    return false;
                }

                

                for (int i = 0; i < array.Count; i++)
                {
                    var marginTemplate = FromJson(array[i]);
                    marginTemplates.Add(marginTemplate);
                }
                
            }
            catch (IOException e)
            {
                RhinoApp.WriteLine($"Error reading from variable margins file: {e.Message}");
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Adds a new <see cref="StopPoint"/> to the template and sorts the internal list.
        /// </summary>
        /// <returns>The <b>ID</b> of the added point</returns>
        public Guid AddPoint(string label, int percentage, double offset)
        {
            var stopPoint = new StopPoint(label, percentage, offset);

            m_stopPoints.Add(stopPoint);
            // Keeps stop points in ascending percentage order. GenerateMargins reads the lowest
            // and highest intersected index from the first and last tuple, and Create takes the
            // first and last stop point, so both rely on this order. List.Sort is not stable, so
            // points with equal percentages may swap places.
            m_stopPoints.Sort((x, y) => x.Percentage.CompareTo(y.Percentage));
            return stopPoint.ID;
        }

        public bool RemovePoint(Guid id)
        {
            int index = m_stopPoints.FindIndex(x => x.ID == id);
            if (index != -1)
            {
                m_stopPoints.RemoveAt(index);
                return true;
            }

            return false;
        }

        public bool SetPointLabel(Guid id, string newLabel)
        {
            int index = m_stopPoints.FindIndex(x => x.ID == id);
            if (index != -1)
            {
                m_stopPoints[index].Label = newLabel;

                return true;
            }

            return false;
        }

        public bool SetPointPercent(Guid id, int percentage)
        {
            int index = m_stopPoints.FindIndex(x => x.ID == id);
            if (index != -1)
            {
                m_stopPoints[index].Percentage = percentage;
                m_stopPoints.Sort((x, y) => x.Percentage.CompareTo(y.Percentage));

                return true;
            }

            return false;
        }

        public bool SetPointOffset(Guid id, double offset)
        {
            int index = m_stopPoints.FindIndex(x => x.ID == id);
            if (index != -1)
            {
                m_stopPoints[index].Offset = offset;

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Returns <c>null</c> if the index was invalid.
        /// </summary>
        public StopPoint PointAt(int index)
        {
            if (0 <= index && index < m_stopPoints.Count)
            {
                return m_stopPoints[index];
            }

            return null;
        }

        /// <summary>
        /// Gets the reference bounding box as the union of the bounding boxes of the given
        /// margin curves
        /// </summary>
        public BoundingBox GetReferenceBBox(List<PatternNode> referenceNodes)
        {
            var bbox = BoundingBox.Empty;

            // find bounding box of union of reference curves
            foreach (var patternNode in referenceNodes)
            {
                // Nodes without a cached curve are skipped. If none has one, the result is
                // BoundingBox.Empty.
                var curve = patternNode.GetCachedCurve("");
                if (!(curve is null))
                {
                    bbox.Union(curve.GetBoundingBox(accurate: true));
                }
            }

            return bbox;
        }

        /// <summary>
        /// Creates margins using given reference bounding box and parent nodes, with
        /// offset stops calculated using the reference bounding box.
        /// <para>
        /// Each of the parent nodes intersected by the vertical lines created from each
        /// stop point will be given its own margin node.
        /// </para>
        /// </summary>
        public List<MarginNode> GenerateMargins(
            List<PatternNode> referenceNodes, List<PatternNode> parentNodes, out List<Line> lines)
        {
            var bbox = GetReferenceBBox(referenceNodes);
            
            lines = new List<Line>();

            // key: index of parentNode
            // value: indices of m_stopPoints each parent node is supposed to intersect
            // and its corresponding parameter on the parent curve
            var intersectionIndices = new Dictionary<int, List<Tuple<int, double>>>();

            for (int p = 0; p < parentNodes.Count; p++)
            {
                // The cached curve is used without a null check, unlike in GetReferenceBBox.
                var curve = parentNodes[p].GetCachedCurve("");

                for (int i = 0; i < m_stopPoints.Count; i++)
                {
                    double t = m_stopPoints[i].GetParameter(bbox, curve, out var line, out bool exactIsectFound);

                    if (exactIsectFound)
                    {
                        var tuple = Tuple.Create(i, t);

                        if (intersectionIndices.ContainsKey(p))
                        {
                            intersectionIndices[p].Add(tuple);
                        }
                        else
                        {
                            intersectionIndices.Add(p, new List<Tuple<int, double>> { tuple });
                        }
                    }

                    // only need 1 set of reference lines
                    if (p == 0)
                    {
                        // Lines are collected only while processing the first parent. With no
                        // parent nodes, the list stays empty, and the preview, which reads one
                        // line per stop point, needs at least one parent.
                        lines.Add(line);
                    }
                }
            }

            var marginNodes = new List<MarginNode>();

            foreach (var pair in intersectionIndices)
            {
                var patternNode = parentNodes[pair.Key];
                var curve = patternNode.GetCachedCurve("");
                
                // A curve is treated as reversed when it runs from right to left. This decides
                // which end receives the first and which the last stop offset.
                bool reverse = curve.PointAtStart.X > curve.PointAtEnd.X;
                var margin = Create(patternNode, reverse);
                margin.Flip = Flip;
                margin.Smooth = Smooth;

                var intersectionPts = pair.Value;

                // one less than lowest index 
                int lowestIdx = Math.Max(0, intersectionPts[0].Item1 - 1);
                // one more than highest index
                int highestIdx = Math.Min(m_stopPoints.Count - 1, intersectionPts[intersectionPts.Count - 1].Item1 + 1);

                // iterate through stop points with 1 extra at each end
                for (int i = lowestIdx; i <= highestIdx; i++)
                {
                    // determine the parameter used to place this offset point
                    // if this point intersects the parent curve, use intersection parameter
                    // otherwise use the closest parameter and interpolate the offset
                    // if that point lies within the bounding box
                    var pointTuple = intersectionPts.Find(x => x.Item1 == i);
                    double t = 0;
                    bool interpolate = false;
                    if (pointTuple is null)
                    {
                        // might still intersect, but not exactly after rounding from getting intersection
                        t = m_stopPoints[i].GetParameter(bbox, curve, out _, out _);
                        // The offset is interpolated only when the fallback endpoint lies inside
                        // the reference box. Otherwise the stop's own offset is used unchanged.
                        interpolate = bbox.Contains(curve.PointAt(t));
                    }
                    else
                    {
                        t = pointTuple.Item2;
                    }

                    double offset = m_stopPoints[i].Offset;

                    if (interpolate)
                    {
                        // The interpolation position is the curve start or end point, not
                        // PointAt(t). Since t here is always a domain end, these are the same
                        // point.
                        Point3d pt = curve.PointAtStart;
                        var other = m_stopPoints[Math.Max(i - 1, 0)];

                        // if the intersection point is the end point, use the end point
                        // for interpolation
                        if (t == curve.Domain.Max)
                        {
                            pt = curve.PointAtEnd;

                            if (!reverse)
                            {
                                other = m_stopPoints[Math.Min(i + 1, m_stopPoints.Count - 1)];
                            }
                        }
                        else if (reverse)
                        {
                            other = m_stopPoints[Math.Min(i + 1, m_stopPoints.Count - 1)];
                        }

                        // the added point on the curve was within the bounding box,
                        // so need to interpolate the offset value
                        offset = InterpolateStopPoints(bbox, m_stopPoints[i], other, pt);
                    }

                    margin.AddOffsetPoint(t, offset, curve);
                }
                
                marginNodes.Add(margin);
            }

            return marginNodes;
        }

        /// <summary>
        /// Given a stop point and a point in the bounding contained by the horizontal line
        /// of the given point, finds the offset distance of the point
        /// by interpolating between the offset values at 0% and 100% of the bounding box.
        /// </summary>
        private double InterpolateStopPoints(BoundingBox box, StopPoint fst, StopPoint snd, Point3d pt)
        {
            // offset % measured from the right side of the bounding box
            double percent = (1 - ((pt.X - box.Min.X) / box.Diagonal.X)) * 100;

            if (fst.Percentage < snd.Percentage)
            {
                int fstPer = fst.Percentage;
                int sndPer = snd.Percentage;

                // Example with fst at 40% offset 6, snd at 75% offset 8, and percent 50: sndWeight
                // = 10/35 ≈ 0.286 and fstWeight ≈ 0.714. The result is 6·0.714 + 8·0.286 ≈ 6.57.
                double sndWeight = (percent - fstPer) / (sndPer - fstPer);
                double fstWeight = 1 - sndWeight;

                return (fst.Offset * fstWeight) + (snd.Offset * sndWeight);
            }
            else
            {
                int sndPer = snd.Percentage;
                int fstPer = fst.Percentage;

                double fstWeight = (percent - sndPer) / (fstPer - sndPer);
                double sndWeight = 1 - fstWeight;

                return (snd.Offset * sndWeight) + (fst.Offset * fstWeight);
            }
        }

        /// <summary>
        /// Creates a basic <see cref="MarginNode"/> with start and end values that match
        /// the first and last <see cref="StopPoint"/> of this template.
        /// </summary>
        private MarginNode Create(PatternNode node, bool reverse)
        {
            // The code below indexes OffsetPoints 0 and 1, so it relies on the created node having
            // at least two offset points.
            var margin = MarginNode.Create(node, 0);

            if (reverse)
            {
                // Requires at least one stop point. An empty template makes these indexes throw.
                margin.OffsetPoints[0].Offset = m_stopPoints[0].Offset;
                margin.OffsetPoints[1].Offset = m_stopPoints[m_stopPoints.Count - 1].Offset;
            }
            else
            {
                margin.OffsetPoints[1].Offset = m_stopPoints[0].Offset;
                margin.OffsetPoints[0].Offset = m_stopPoints[m_stopPoints.Count - 1].Offset;
            }

            return margin;
        }

        /// <summary>
        /// Represents a point with an associated label, percentage (0 - 100), and
        /// an offset value.
        /// </summary>
        public class StopPoint
        {
            private Guid m_id;
            private string m_label;
            private int m_percentage;
            private double m_offset;

            public Guid ID
            {
                get => m_id;
                set { m_id = value; }
            }
            public string Label
            {
                get => m_label;
                set { m_label = value; }
            }
            public int Percentage
            {
                get => m_percentage;
                set { m_percentage = value; }
            }
            public double Offset
            {
                get => m_offset;
                set { m_offset = value; }
            }

            public StopPoint(string label, int percentage, double offset)
            {
                m_label = label;
                m_percentage = percentage;
                m_offset = offset;
                m_id = Guid.NewGuid();
            }

            public double GetParameter(BoundingBox referenceBbox, Curve parentCurve, out Line line, out bool actualIsectFound)
            {
                actualIsectFound = true;
                var start = new Point3d(
                    referenceBbox.Max.X - (referenceBbox.Diagonal.X * Percentage / 100), referenceBbox.Min.Y, 0);

                var end = new Point3d(
                    referenceBbox.Max.X - (referenceBbox.Diagonal.X * Percentage / 100), referenceBbox.Max.Y, 0);

                line = new Line(start, end);

                double parameter = parentCurve.Domain.Min;
                // Only the first intersection is used, so a curve crossing the line more than once
                // gets the parameter that Rhino lists first.
                var intersections = Intersection.CurveLine(parentCurve, line, 0.01, 0.01);
                if (!(intersections is null) && intersections.Count > 0)
                {
                    parameter = intersections[0].ParameterA;
                }
                else
                {
                    actualIsectFound = false;

                    // use closest endpoint
                    if (line.ClosestPoint(parentCurve.PointAtStart, limitToFiniteSegment: false)
                        .DistanceTo(parentCurve.PointAtStart) <
                        line.ClosestPoint(parentCurve.PointAtEnd, limitToFiniteSegment: false)
                        .DistanceTo(parentCurve.PointAtEnd))
                    {
                        parameter = parentCurve.Domain.Min;
                    }
                    else
                    {
                        parameter = parentCurve.Domain.Max;
                    }
                }

                return parameter;
            }
        }

        /// <summary>
        /// Display conduit used to show the result of a <see cref="VariableMarginTemplate.GenerateMargins"/> call,
        /// including:
        /// <list type="bullet">
        /// <item>Each parent node becomes a margin node, highlighted a unique color</item>
        /// <item>Bounding box of the reference curves</item>
        /// <item>Stop points shown as labelled vertical lines across the bounding box</item>
        /// </list>
        /// </summary>
        public class PreviewConduit : ZalmedexDisplayConduit, IDisposable
        {
            private VariableMarginTemplate m_marginTemplate;
            private List<PatternNode> m_referenceNodes;
            private List<PatternNode> m_parentNodes;

            private readonly Color[] PreviewColors =
            {
                Color.Blue,
                Color.DarkRed,
                Color.ForestGreen,
                Color.Goldenrod,
                Color.Indigo,
                Color.OrangeRed,
                Color.LawnGreen,
                Color.SaddleBrown,
                Color.DarkMagenta
            };

            public PreviewConduit(
                RhinoDoc doc, VariableMarginTemplate template, List<PatternNode> referenceNodes, List<PatternNode> parentNodes)
                : base(doc)
            {
                m_marginTemplate = template;
                m_referenceNodes = referenceNodes;
                m_parentNodes = parentNodes;
            }

            public void Dispose()
            {
                // Disposing only turns the conduit off, which stops further drawing.
                Enabled = false;
            }

            /// <summary>
            /// Only the template is replaced. The reference and parent node lists stay the ones
            /// given to the constructor.
            /// </summary>
            public void UpdateTemplate(VariableMarginTemplate newTemplate)
            {
                m_marginTemplate = newTemplate;
            }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e))
                {
                    return;
                }
                
                var bbox = m_marginTemplate.GetReferenceBBox(m_referenceNodes);
                
                e.Display.DrawBox(bbox, NodeSettings.PreviewColor);

                // Margins are regenerated on every redraw, so edits to the template show in the
                // next frame.
                var margins = m_marginTemplate.GenerateMargins(
                    m_referenceNodes, m_parentNodes, out var lines);

                for (int i = 0; i < m_marginTemplate.PointCount; i++)
                {
                    var line = lines[i];
                    var stopPoint = m_marginTemplate.PointAt(i);
                    e.Display.DrawLine(line, NodeSettings.PreviewColor);
                    e.Display.Draw2dText(
                        stopPoint.Label, 
                        NodeSettings.PreviewColor, 
                        (line.From - new Vector3d(0, 10, 0)),
                        true,
                        Utility.ScalePixels(18));
                }

                for (int i = 0; i < margins.Count; i++)
                {
                    var margin = margins[i];
                    // Colours repeat after nine margins.
                    var color = PreviewColors[i % PreviewColors.Length];
                    var parent = margin.GetParentGeometry("", true);

                    if (!(parent is null))
                    {
                        e.Display.DrawCurve(parent, color, Utility.ScalePixels(1));
                    }

                    var generatedCurve = margin.CreateGeometry(parent, "");
                    if (!(generatedCurve is null))
                    {
                        e.Display.DrawCurve(generatedCurve, color, Utility.ScalePixels(3));
                    }

                    // stop points
                    foreach (var marginPoint in margin.OffsetPoints)
                    {
                        var pt = marginPoint.GetPoint3d(parent);
                        e.Display.DrawPoint(pt, Rhino.Display.PointStyle.RoundActivePoint, Utility.ScalePixels(3), color);
                    }
                }
            }
        }
    }
}
