/*
 * Streams an XML pattern file with one forward-only XmlReader and turns it into Rhino curves and
 * pattern-part nodes in the document. Read scans the whole file, passing Properties elements to
 * ParseModelProperties and GradedSets elements to ParseGradedSet. ParseGradedSet acquires one part
 * per GradedPart, named after the part, size and fitting. ParseGradedPart then sends each geometry
 * element to the stab, path or print-box reader. All helpers share the reader's position, so each
 * one advances it and leaves it where the calling loop resumes. SVG y values are negated to fit
 * Rhino's y-up plane, and the print box is built last because it anchors to a boundary added
 * earlier.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace JPatternImport
{
    class XGeomtryImporter
    {
        /// <summary>
        /// Created by the constructor on the file. Its current position is the only parse state the
        /// methods pass to each other.
        /// </summary>
        private XmlReader m_xml = null;
        
        /// <summary>
        /// Filled from the NoSizes property. TryParse leaves it 0 when the value does not parse.
        /// </summary>
        private int m_partCount;

        private int m_sizeCount;
        private string m_modelSize;
        private string m_modelFitting;

        /// <summary>
        /// Numbers are parsed with the invariant culture, so '.' is always the decimal separator
        /// whatever the machine's locale.
        /// </summary>
        private CultureInfo m_format = CultureInfo.InvariantCulture;

        private readonly Color LineColor = Color.Black;
        private readonly Color StabColor = Color.White;
        /// <summary>
        /// ReadPathNode compares colours to decide whether a path becomes a boundary, so
        /// BoundaryColor and InternalBoundaryColor must stay different from LineColor and
        /// MarkerColor.
        /// </summary>
        private readonly Color BoundaryColor = Color.White;
        private readonly Color MarkerColor = Color.Magenta;
        private readonly Color InternalBoundaryColor = Color.DarkRed;
        private readonly Color PrintBoxColor = Color.LawnGreen;

        public XGeomtryImporter(string filename)
        {
            m_xml = XmlReader.Create(filename);
        }

        public void Read(RhinoDoc doc)
        {
            while (m_xml.Read())
            {
                // IsStartElement first moves past whitespace and comments to the next content
                // node, then reports whether it is a start tag.
                if (m_xml.IsStartElement())
                {
                    if (m_xml.Name == "Properties")
                    {
                        ParseModelProperties();
                    }
                    else if (m_xml.Name == "GradedSets")
                    {
                        ParseGradedSet(doc);
                    }
                }
            }
        }

        public void ParseModelProperties()
        {
            // The loop stops at the first node that is not named Property, so the properties must
            // follow one another directly. A name that is not recognised leaves every field
            // unchanged.
            while (m_xml.Read() && m_xml.Name == "Property")
            {
                if (m_xml["name"] == "NoSizes")
                {
                    Int32.TryParse(m_xml["value"], out m_partCount);
                }
                else if (m_xml["name"] == "NoWidths")
                {
                    Int32.TryParse(m_xml["value"], out m_sizeCount);
                }
                else if (m_xml["name"] == "ModelSize")
                {
                    m_modelSize = m_xml["value"];
                }
                else if (m_xml["name"] == "ModelFit")
                {
                    m_modelFitting = m_xml["value"];
                }
            }
        }

        private void ParseGradedSet(RhinoDoc doc)
        {
            IxdeTo.Parts.PartManager partMgr = IxdeTo.Parts.PartManager.AcquireFromDoc(doc);

            string setSize = "";
            string setFit = "";

            // This loop reads to the end of the document, not just to the end of GradedSets. Each
            // GradedSet node overwrites the current size and fitting, and later parts use those
            // values.
            while (m_xml.Read())
            {
                if (m_xml.Name == "GradedSet")
                {
                    setSize = m_xml["size"];
                    setFit = m_xml["fitting"];
                }
                else if (m_xml.Name == "GradedPart" && m_xml.NodeType != XmlNodeType.EndElement)
                {
                    // For example, part "Front" in a set with size "38" and fitting "B" is named
                    // "Front_38B". A missing attribute adds nothing to the name.
                    string partName = m_xml["name"] + "_" + setSize + setFit;
                    IxdeTo.Parts.PatternPart part = partMgr.Acquire(partName);
                    ParseGradedPart(doc, part);
                }
            }
        }

        private void ParseGradedPart(RhinoDoc doc, IxdeTo.Parts.PatternPart part)
        {
            // The loop below runs until the GradedPart end tag. It handles only start tags,
            // because the end tags of inner elements share their names.
            m_xml.ReadToDescendant("PartGeometry");
            Tuple<List<Point3d>, bool[]> printBoxData = null;
            while (m_xml.Read() && (m_xml.Name != "GradedPart" || m_xml.NodeType != XmlNodeType.EndElement))
            {
                if (m_xml.Name == "StabGeom" && m_xml.NodeType != XmlNodeType.EndElement)
                {
                    ReadStabGeom(doc, part);
                }
                else if (m_xml.Name == "MarkerGeom" && m_xml.NodeType != XmlNodeType.EndElement)
                {
                    ReadPathNode(doc, MarkerColor, part);
                }
                else if (m_xml.Name == "LineGeom" && m_xml.NodeType != XmlNodeType.EndElement)
                {
                    ReadPathNode(doc, LineColor, part);
                }
                else if (m_xml.Name == "InternalBoundaryGeom" && m_xml.NodeType != XmlNodeType.EndElement)
                {
                    ReadPathNode(doc, InternalBoundaryColor, part);
                }
                else if (m_xml.Name == "ExternalBoundaryGeom" && m_xml.NodeType != XmlNodeType.EndElement)
                {
                    // Only the WithoutSizeCodeGeometry subtree of the external boundary is read.
                    if (m_xml.ReadToDescendant("WithoutSizeCodeGeometry"))
                    {
                        ReadPathNode(doc, BoundaryColor, part);
                    }
                }
                else if (m_xml.Name == "PrintBox" && m_xml.NodeType != XmlNodeType.EndElement)
                {
                    // If a part has more than one PrintBox, only the data from the last one is
                    // kept.
                    printBoxData = ReadPrintBoxNode(doc, PrintBoxColor, part);
                }
            }
            // This runs after the loop, so that the part's boundaries already exist when the print
            // box looks for its anchor.
            BuildPrintBox(printBoxData, part);
        }

        private void ReadStabGeom(RhinoDoc doc, IxdeTo.Parts.PatternPart part)
        {
            // Only the first circle under the svg element is read. Its y value is negated like
            // every other coordinate.
            if (m_xml.ReadToDescendant("svg") && m_xml.ReadToDescendant("circle"))
            {
                double cx = Double.Parse(m_xml["cx"], m_format);
                double cy = Double.Parse(m_xml["cy"], m_format);
                double r = Double.Parse(m_xml["r"], m_format);
                IxdeTo.StabIntersectionNode newNode = IxdeTo.StabIntersectionNode.CreateFreeStab(doc, new Point3d(cx, -cy, 0), r);
                // If the stab fails to evaluate, the Rhino object created for it is deleted and
                // the node is detached. It is then neither registered nor added to the part.
                if (!newNode.EvaluateNode(""))
                {
                    IxdeTo.Utility.DeleteRhinoObject(doc, newNode.ParentObjectId);
                    newNode.LostObjectConnection(doc);
                    return;
                }
                IxdeTo.NodeRegistry.RegisterNode(newNode, true);
                part.AddNode(newNode);
            }
        }

        private void ReadPathNode(RhinoDoc doc, Color lineColor, IxdeTo.Parts.PatternPart part)
        {
            if (m_xml.ReadToDescendant("svg") && m_xml.ReadToDescendant("path"))
            {
                List<Curve> curves = new List<Curve>();

                // The first path and then each sibling path are parsed. Any path that ParsePath
                // rejects is skipped instead of stopping the read.
                Curve segment = ParsePath();
                if(segment != null)
                {
                    curves.Add(segment);
                }

                while(m_xml.ReadToNextSibling("path"))
                {
                    segment = ParsePath();
                    if (segment != null)
                    {
                        curves.Add(segment);
                    }
                }

                // Segments whose ends lie within 0.01 of each other are joined, so one SVG element
                // can produce several curves.
                Curve[] joinedCurves = IxdeTo.GeometryUtility.JoinCurves(curves, 0.01, false);
                ObjectAttributes attr = doc.CreateDefaultAttributes();
                attr.ObjectColor = lineColor;
                attr.ColorSource = ObjectColorSource.ColorFromObject;

                List<RhinoObject> rObjs = new List<RhinoObject>();

                foreach (Curve jc in joinedCurves)
                {
                    var rObjId = doc.Objects.Add(jc, attr);
                    rObjs.Add(IxdeTo.Utility.FindObject(doc, rObjId));
                }

                // The colour picks the node type. Boundary curves are recoloured black and
                // collected into one BoundaryNode, with a hint at the middle of each curve's
                // domain. All other curves become one node each.
                if (lineColor == InternalBoundaryColor || lineColor == BoundaryColor)
                {
                    var boundaryNode = IxdeTo.BoundaryNode.Create(doc);
                    foreach (RhinoObject ro in rObjs)
                    {
                        ro.Attributes.ObjectColor = System.Drawing.Color.Black;
                        ro.CommitChanges();
                        Curve c = ro.Geometry as Curve;
                        boundaryNode.PushHint(ro.Id, c.Domain.Mid);
                    }

                    if (boundaryNode.EvaluateNode(""))
                    {
                        IxdeTo.NodeRegistry.RegisterNode(boundaryNode, true);
                        part.AddNode(boundaryNode);
                    }
                    else
                    {
                        // If the boundary fails to evaluate, its node is detached but the curves
                        // stay in the document.
                        boundaryNode.LostObjectConnection(doc);
                    }
                }
                else
                {
                    foreach (RhinoObject ro in rObjs)
                    {
                        part.AddNode(IxdeTo.NodeRegistry.AcquireNode(doc, ro, false));
                    }
                }
            }
        }

        /// <summary>
        /// Returns five corner points together with six flags for the printed fields, in the order
        /// the switch below sets them. Returns null when there is no polyline or it does not hold
        /// exactly ten numbers.
        /// </summary>
        private Tuple<List<Point3d>, bool[]> ReadPrintBoxNode(RhinoDoc doc, Color printBoxColor, IxdeTo.Parts.PatternPart part)
        {
            Tuple<List<Point3d>, bool[]> retTuple = new Tuple<List<Point3d>, bool[]>(new List<Point3d>(), new bool[6]);

            if (m_xml.ReadToDescendant("Properties"))
            {
                while(m_xml.Read() && (m_xml.Name != "Properties" || m_xml.NodeType != XmlNodeType.EndElement))
                {
                    // A node with no name attribute gives null, which matches no case and changes
                    // no flag.
                    switch(m_xml["name"])
                    {
                        case @"Pattern Name":
                            retTuple.Item2[0] = true;
                            break;
                        case @"Part Name":
                            retTuple.Item2[1] = true;
                            break;
                        case @"Size and Fitting":
                            retTuple.Item2[2] = true;
                            break;
                        case @"Area":
                            retTuple.Item2[3] = true;
                            break;
                        case @"Periphery":
                            retTuple.Item2[4] = true;
                            break;
                        case @"Date":
                            retTuple.Item2[5] = true;
                            break;
                    }
                }
            }

            // ReadToFollowing searches forward from the current position. This lets it find the
            // svg element after the Properties subtree has been consumed.
            if (m_xml.ReadToFollowing("svg") && m_xml.ReadToDescendant("polyline"))
            {
                string pointsStr = m_xml["points"];
                // For example, "0,0 10,0 10,5 0,5 0,0" splits into ten numbers and gives five
                // points. Empty pieces from doubled separators are skipped.
                string[] pointsStrs = pointsStr.Split(new char[] { ' ', ',' });
                List<double> points = new List<double>();
                foreach(string str in pointsStrs)
                {
                    double v;
                    if(!String.IsNullOrWhiteSpace(str) && Double.TryParse(str, NumberStyles.Any, m_format, out v))
                    {
                        points.Add(v);
                    }
                }

                if(points.Count != 10)
                {
                    return null;
                }

                retTuple.Item1.Add(new Point3d(points[0], -points[1], 0));
                retTuple.Item1.Add(new Point3d(points[2], -points[3], 0));
                retTuple.Item1.Add(new Point3d(points[4], -points[5], 0));
                retTuple.Item1.Add(new Point3d(points[6], -points[7], 0));
                retTuple.Item1.Add(new Point3d(points[8], -points[9], 0));

                return retTuple;
            }
            return null;
        }

        /// <summary>
        /// Anchors the box to the external boundary, or to the first internal boundary if there is
        /// none. With no boundary at all, no print box is made.
        /// </summary>
        private void BuildPrintBox(Tuple<List<Point3d>, bool[]> data, IxdeTo.Parts.PatternPart part)
        {
            if (data == null)
            {
                return;
            }
            List<Point3d> points = data.Item1;
            bool[] items = data.Item2;

            IxdeTo.BoundaryNode anchorNode = part.GetExternalBoundary();
            if (anchorNode == null)
            {
                List<IxdeTo.BoundaryNode> internalBoundaries = part.GetInternalBoundaries();
                if (internalBoundaries.Count == 0)
                    return;
                anchorNode = internalBoundaries[0];
            }

            var printBoxNode = IxdeTo.PrintBoxNode.Create(anchorNode);

            var originPt = anchorNode.GetCachedCurve("").PointAtStart;
            // The offset is measured from the anchor curve's start point to the box's first
            // corner.
            var distanceVec = points[0] - originPt;
            var vec = points[1] - points[0];
            // Atan folds the edge angle into -90..90 degrees, then it is turned to its signed angle
            // from the y axis: a vertical edge, up or down, gives 0, a box turned counter-clockwise
            // a positive angle, one turned clockwise a negative one. A zero-length edge is vertical.
            double rotate = vec.IsZero ? Math.PI / 2 : Math.Atan(vec.Y / vec.X);
            // For example, a horizontal first edge such as (10, 0) gives Atan 0, which becomes
            // -π/2. An edge of (1, 1) gives π/4, which becomes -π/4.
            rotate = rotate >= 0 ? rotate - Math.PI / 2 : rotate + Math.PI / 2;

            printBoxNode.Distance = distanceVec;
            printBoxNode.Rotation = rotate;
            printBoxNode.AnchorPointParam = 0;

            printBoxNode.PrintModelName = items[0];
            printBoxNode.PrintPartName = items[1];
            printBoxNode.PrintSize = items[2];
            printBoxNode.PrintArea = items[3];
            printBoxNode.PrintPeripheral = items[4];
            printBoxNode.PrintDate = items[5];

            // A box that fails to evaluate is neither registered nor added to the part.
            if (!printBoxNode.EvaluateNode(""))
            {
                return;
            }
            IxdeTo.NodeRegistry.RegisterNode(printBoxNode, true);
            part.AddNode(printBoxNode);
        }

        /// <summary>
        /// Accepts only a single cubic segment, such as "M0,0 C10,0 10,10 0,10". Splitting on M, C,
        /// spaces and commas leaves eight numbers, which give four control points of a degree-3
        /// curve. Any other count returns null.
        /// </summary>
        private Curve ParsePath()
        {
            string[] strs = m_xml["d"].Split(new char[] { 'M', 'C', ' ', ',' });
            int degree = 3;
            List<double> points = new List<double>();
            foreach (string str in strs)
            {
                double v;
                if (!String.IsNullOrWhiteSpace(str) && Double.TryParse(str, NumberStyles.Any, m_format, out v))
                {
                    points.Add(v);
                }
            }

            if (points.Count == 8)
            {
                return Curve.CreateControlPointCurve(new List<Point3d> { new Point3d(points[0], -points[1], 0),
                    new Point3d(points[2], -points[3], 0),
                    new Point3d(points[4], -points[5], 0),
                    new Point3d(points[6], -points[7], 0)}, degree);
            }
            return null;
        }
    }
}
