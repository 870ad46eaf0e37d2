/*
 * Display conduit that runs before Rhino draws document objects and, in standard modeling
 * viewports only, paints active chain nodes as thick colored curves and highlights marker nodes.
 * One shared instance is exposed through Instance. Chains are drawn from each node's cached curve,
 * with the color chosen by node type, and markers are skipped while Utility.InSemiModal is set.
 */
using Rhino;
using Rhino.Display;
using System.Drawing;
using System.Linq;

namespace IxdeTo
{
    public class NodeDrawingConduit : DisplayConduit
    {
        private static NodeDrawingConduit s_instance;
        private NodeDrawingConduit()
        {
        }

        /// <summary>
        /// The instance is created on first access and reused afterwards; the constructor is
        /// private, so this property is the only way to get the conduit.
        /// </summary>
        public static NodeDrawingConduit Instance
        {
            get
            {
                // Singleton pattern to ensure only one instance of NodeDrawingConduit exists.
                if (s_instance == null)
                {
                    s_instance = new NodeDrawingConduit();
                }
                return s_instance;
            }
        }

        protected override void PreDrawObjects(DrawEventArgs e)
        {
            // Only draw in standard modeling viewports.
            if (e.Viewport?.ViewportType != ViewportType.StandardModelingViewport)
            {
                return;
            }
            // A setting of 0 or less turns off chain drawing, but the marker highlighting further
            // down still runs.
            int chainThickness = Utility.ScalePixels(NodeSettings.ChainThickness);
            var doc = e.RhinoDoc;
            if (doc == null) return;

            var display = e.Display;
            // Draw each chain
            if (chainThickness > 0)
            {
                // A chain is drawn only when its Rhino object is found, its layer is visible, its
                // linetype index is 0 or less and the node itself is visible.
                foreach (var node in NodeRegistry.GetAllActive<ChainCurveNode>(Utility.GetIdFromDoc(doc)))
                {
                    var rhObj = Utility.FindObject(doc, node.RhinoId);
                    if (rhObj != null)
                    {
                        int layerIndex = rhObj.Attributes.LayerIndex;
                        if (doc.Layers[layerIndex].IsVisible)
                        {
                            if (rhObj.Attributes.LinetypeIndex <= 0 && node.IsVisible)
                            {
                                // The type checks run in order, so a node that is a BoundaryNode
                                // gets the boundary color even if it would also match a later
                                // check; any other chain gets ChainColor.
                                Color color;

                                // We differentiate the draw color by the type of the chain
                                if (node is BoundaryNode)
                                {
                                    color = NodeSettings.BoundaryColor;
                                }
                                else if (node is ConstrainedChainNode)
                                {
                                    color = NodeSettings.ConstrainedColor;
                                }
                                else
                                {
                                    color = NodeSettings.ChainColor;
                                }
                                // Draw a thick but single curve
                                display.DrawCurve(node.GetCachedCurve(), color, chainThickness);
                            }
                        }
                    }
                }
            }
            // Do not draw line markers during semi-modal (e.g. Fit Line Marker to point distance) as it will be done by a dedicated conduit for all
            // line markers.
            if (!Utility.InSemiModal)
            {
                if (NodeSettings.HighlightLineMarkers > 0)
                {
                    var markers = NodeRegistry.GetAllActive<MarkerNode>(doc);
                    // The marker width never falls below ScalePixels(3). For example, with
                    // chainThickness 0 it is the larger of ScalePixels(1) and ScalePixels(3).
                    var thickness = System.Math.Max(Utility.ScalePixels(chainThickness + 1), Utility.ScalePixels(3));
                    foreach (var node in markers)
                    {
                        // Only nodes that are MarkerNode instances and report ShouldBeHighlighted
                        // for this document are drawn, each in its own node color.
                        if (node is MarkerNode marker && marker.ShouldBeHighlighted(doc))
                        {
                            display.DrawCurve(marker.GetCachedCurve(), marker.GetNodeColor(), thickness);
                        }
                    }
                }

            }

        }
    }
}
