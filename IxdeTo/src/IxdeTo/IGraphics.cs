/*
 * An internal drawing contract for lines, point polylines, curves through points, arcs and text.
 * Pens, points and fonts are passed as adapter types. DrawArc takes float position, size, start
 * and sweep values.
 */
using System.Collections.Concurrent;
using System.Drawing;

using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo.Grade;

namespace IxdeTo
{
    internal interface IGraphics
    {
        void DrawLine(PenAdapter pen, PointAdapter start, PointAdapter end);
        void DrawLines(PenAdapter pen, PointAdapter[] points);
        void DrawCurve(PenAdapter pen, PointAdapter[] points);
        void DrawArc(PenAdapter pen, float x, float y, float width, float height, float startAngle, float sweep);
        void DrawString(string text, FontAdapter font, Color fontColor, float posX, float posY);
    }
}
