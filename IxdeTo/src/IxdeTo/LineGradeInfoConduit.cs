/*
 * A display conduit that, after objects are drawn, outlines each base curve node in the preview
 * color and draws its grade rule, plus an optional grade center. It is enabled at construction and
 * disabled by Dispose; BaseCurves and GradeCenter can be swapped between redraws.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino;
using System.Drawing;
using IxdeTo.Grade;

namespace IxdeTo
{
    public class LineGradeInfoConduit : ZalmedexDisplayConduit, IDisposable
    {
        private GradeProcessor m_processor;
        private GradeCenter m_center;
        List<BaseCurveNode> m_nodes = new List<BaseCurveNode>();
        Color m_color = NodeSettings.PreviewColor;

        public LineGradeInfoConduit(RhinoDoc doc) : base(doc)
        {
            this.Enabled = true;

            // The grade processor is taken from the document once and reused for every rule drawn.
            m_processor = GradeProcessor.FromDoc(doc);
        }

        public List<BaseCurveNode> BaseCurves
        {
            get { return m_nodes; }
            set { m_nodes = value; }
        }

        public GradeCenter GradeCenter
        {
            get { return m_center; }
            set { m_center = value; }
        }

        public void Dispose()
        {
            this.Enabled = false;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Nothing is drawn when IsValidDoc rejects the event.
            if (!IsValidDoc(e))
            {
                return;
            }

            base.PostDrawObjects(e);

            foreach (var node in m_nodes)
            {
                var p = e.Display;

                var curve = node.GetCachedCurve("");
                // The line width goes through ScalePixels, so the 4-pixel stroke follows the
                // display's scaling.
                p.DrawCurve(curve, m_color, Utility.ScalePixels(4));
                GradeRuleVisualizer.DrawRule(m_processor, node, p);
            }

            if (m_center != null)
            {
                GradeCenter.Draw(e.Display, m_center);
            }
        }
    }
}
