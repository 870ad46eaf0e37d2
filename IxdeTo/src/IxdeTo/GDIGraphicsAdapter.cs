/*
 * Implements the IGraphics drawing calls on a System.Drawing.Graphics surface by unwrapping each
 * PenAdapter and PointAdapter into its GDI pen and PointF and forwarding them to the matching GDI
 * method. The adapter keeps the surface given to its constructor for all later calls and does not
 * create or dispose it.
 */
using Rhino;

namespace IxdeTo
{
    public class GDIGraphicsAdapter : IGraphics
    {
        System.Drawing.Graphics m_graphics;
        public GDIGraphicsAdapter(System.Drawing.Graphics g) { m_graphics = g; }

        public void DrawLine(PenAdapter pen, PointAdapter start, PointAdapter end)
        {
            m_graphics.DrawLine(pen.GDIPen, start.GDIPoint, end.GDIPoint);
        }

        public void DrawLines(PenAdapter pen, PointAdapter[] points)
        {
            // GDI takes its own point type, so a new PointF array of the same length is filled in
            // order. An empty input array gives an empty GDI array.
            System.Drawing.PointF[] gdiPoints = new System.Drawing.PointF[points.Length];
            for (int i = 0; i < points.Length; ++i)
                gdiPoints[i] = points[i].GDIPoint;
            m_graphics.DrawLines(pen.GDIPen, gdiPoints);
        }
        public void DrawCurve(PenAdapter pen, PointAdapter[] points)
        {
            System.Drawing.PointF[] gdiPoints = new System.Drawing.PointF[points.Length];
            for (int i = 0; i < points.Length; ++i)
                gdiPoints[i] = points[i].GDIPoint;
            m_graphics.DrawCurve(pen.GDIPen, gdiPoints);
        }

        public void DrawString(string text, FontAdapter font, System.Drawing.Color fontColor, float posX, float posY)
        {
        }

        public void DrawArc(PenAdapter pen, float x, float y, float width, float height, float startAngle, float sweep)
        {
            m_graphics.DrawArc(pen.GDIPen, x, y, width, height, startAngle, sweep);
        }
    }
}
