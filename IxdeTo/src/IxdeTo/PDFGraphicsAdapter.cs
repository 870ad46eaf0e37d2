/*
 * Implements IGraphics over a PdfSharp XGraphics surface, forwarding each call with the PDF pen,
 * point or font held by the adapters. Point arrays are copied into XPoint arrays of the same
 * length.
 */
using Rhino;
using PdfSharp.Drawing;
using System.Drawing;

namespace IxdeTo
{
    public class PDFGraphicsAdapter : IGraphics
    {
        PdfSharp.Drawing.XGraphics m_graphics;
        public PDFGraphicsAdapter(PdfSharp.Drawing.XGraphics g) { m_graphics = g; }

        public void DrawLine(PenAdapter pen, PointAdapter start, PointAdapter end)
        {
            m_graphics.DrawLine(pen.PDFPen, start.PDFPoint, end.PDFPoint);
        }

        public void DrawLines(PenAdapter pen, PointAdapter[] points)
        {
            PdfSharp.Drawing.XPoint[] xPoints = new PdfSharp.Drawing.XPoint[points.Length];
            for (int i = 0; i < points.Length; ++i)
                xPoints[i] = points[i].PDFPoint;
            m_graphics.DrawLines(pen.PDFPen, xPoints);
        }
        public void DrawCurve(PenAdapter pen, PointAdapter[] points)
        {
            PdfSharp.Drawing.XPoint[] xPoints = new PdfSharp.Drawing.XPoint[points.Length];
            for (int i = 0; i < points.Length; ++i)
                xPoints[i] = points[i].PDFPoint;
            m_graphics.DrawCurve(pen.PDFPen, xPoints);
        }
        public void DrawArc(PenAdapter pen, float x, float y, float width, float height, float startAngle, float sweep)
        {
            m_graphics.DrawArc(pen.PDFPen, x, y, width, height, startAngle, sweep);
        }

        public void DrawString(string text, FontAdapter font, System.Drawing.Color fontColor, float posX, float posY)
        {
            // The colour is built from the ARGB value, then its alpha is forced to 1.0, which is
            // fully opaque on XColor's 0 to 1 scale, so any alpha in fontColor is dropped.
            XColor color = XColor.FromArgb(fontColor.ToArgb());
            color.A = 1.0;
            XSolidBrush brush = new XSolidBrush(color);
            m_graphics.DrawString(text, font.PDFFont, brush, posX, posY);
        }
    }
}
