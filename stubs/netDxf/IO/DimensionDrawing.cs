// Replacement of the netDxf library: draws the picture of a dimension (the anonymous *D block a DIMENSION refers to).
using System;
using System.Collections.Generic;
using System.Globalization;
using netDxf.Blocks;
using netDxf.Entities;

namespace netDxf.IO
{
    /// <summary>
    /// Builds the block that shows a dimension: extension lines, the dimension line or arc,
    /// open arrowheads and the measured value, sized by the dimension style. Its entities are on
    /// layer "0" with colour ByBlock, so they take the dimension's own.
    /// </summary>
    internal static class DimensionDrawing
    {
        /// <summary>
        /// Draw picks defaults first: text height 2.5 when the style gives none, and arrow size
        /// equal to the text height. It formats the measurement with at most two decimals, so
        /// 12.3456 becomes "12.35" and 12 becomes "12". The switch on the dimension's kind fills
        /// one list with lines, arrows and labels, passing through LinearPicture, Arrow, Label and
        /// Direction. The angular arc is a two vertex polyline with bulge tan(sweep/4); a 90 degree
        /// sweep gives bulge tan(22.5°), about 0.414. Readable keeps line labels between -90 and 90
        /// degrees. Any other kind adds nothing, so the block comes back empty.
        /// </summary>
        internal static Block Draw(Dimension dimension, string name)
        {
            var block = new Block(name);
            double textHeight = dimension.Style.TextHeight > 0 ? dimension.Style.TextHeight : 2.5;
            double arrow = dimension.Style.ArrowSize > 0 ? dimension.Style.ArrowSize : textHeight;
            var entities = new List<EntityObject>();
            string value = dimension.Measurement.ToString("0.##", CultureInfo.InvariantCulture);

            switch (dimension)
            {
                case AlignedDimension aligned:
                {
                    Vector2 u = Vector2.Subtract(aligned.SecondReferencePoint, aligned.FirstReferencePoint).Normalized();
                    Vector2 n = u.Perpendicular();
                    Vector2 a = aligned.FirstReferencePoint + n * aligned.Offset;
                    Vector2 b = aligned.SecondReferencePoint + n * aligned.Offset;
                    LinearPicture(entities, aligned.FirstReferencePoint, aligned.SecondReferencePoint, a, b, n, aligned.Offset, textHeight, arrow, value);
                    break;
                }
                case LinearDimension linear:
                {
                    double angle = linear.Rotation * Math.PI / 180.0;
                    Vector2 d = new Vector2(Math.Cos(angle), Math.Sin(angle));
                    Vector2 n = d.Perpendicular();
                    Vector2 line = (linear.FirstReferencePoint + linear.SecondReferencePoint) * 0.5 + n * linear.Offset;
                    Vector2 a = line + d * Vector2.Dot(Vector2.Subtract(linear.FirstReferencePoint, line), d);
                    Vector2 b = line + d * Vector2.Dot(Vector2.Subtract(linear.SecondReferencePoint, line), d);
                    LinearPicture(entities, linear.FirstReferencePoint, linear.SecondReferencePoint, a, b, n, linear.Offset, textHeight, arrow, value);
                    break;
                }
                case Angular3PointDimension angular:
                {
                    Vector2 c = angular.CenterPoint;
                    double start = Math.Atan2(angular.StartPoint.Y - c.Y, angular.StartPoint.X - c.X);
                    double sweep = angular.Measurement * Math.PI / 180.0;
                    double r = Math.Abs(angular.Offset);
                    Vector2 arcStart = c + Direction(start) * r;
                    Vector2 arcEnd = c + Direction(start + sweep) * r;
                    entities.Add(new Line(angular.StartPoint, arcStart));
                    entities.Add(new Line(angular.EndPoint, arcEnd));
                    var arc = new List<Polyline2DVertex>
                    {
                        new Polyline2DVertex(arcStart, Math.Tan(sweep / 4)),
                        new Polyline2DVertex(arcEnd)
                    };
                    entities.Add(new Polyline2D(arc));
                    Arrow(entities, arcStart, Direction(start).Perpendicular(), arrow);
                    Arrow(entities, arcEnd, Direction(start + sweep).Perpendicular() * -1, arrow);
                    double middle = start + sweep / 2;
                    entities.Add(Label(value + "%%d", c + Direction(middle) * (r + textHeight), textHeight, middle * 180 / Math.PI - 90));
                    break;
                }
                case RadialDimension radial:
                {
                    Vector2 c = radial.CenterPoint;
                    Vector2 p = radial.ReferencePoint;
                    double mark = dimension.Style.CenterMarkSize;
                    if (mark > 0)
                    {
                        entities.Add(new Line(new Vector2(c.X - mark, c.Y), new Vector2(c.X + mark, c.Y)));
                        entities.Add(new Line(new Vector2(c.X, c.Y - mark), new Vector2(c.X, c.Y + mark)));
                    }
                    entities.Add(new Line(c, p));
                    Vector2 u = Vector2.Subtract(p, c).Normalized();
                    Arrow(entities, p, u * -1, arrow);
                    Vector2 middle = (c + p) * 0.5 + u.Perpendicular() * (textHeight * 0.75);
                    entities.Add(Label("R" + value, middle, textHeight, Readable(Math.Atan2(u.Y, u.X) * 180 / Math.PI)));
                    break;
                }
                case OrdinateDimension ordinate:
                {
                    Vector3 end = ordinate.LeaderEndPoint;
                    Vector2 leaderEnd = new Vector2(end.X, end.Y);
                    entities.Add(new Line(ordinate.FeaturePoint, leaderEnd));
                    Vector2 u = Vector2.Subtract(leaderEnd, ordinate.FeaturePoint).Normalized();
                    double rotation = ordinate.Axis == OrdinateDimensionAxis.X ? 90 : 0;
                    entities.Add(Label(value, leaderEnd + u * (textHeight * value.Length * 0.5), textHeight, rotation));
                    break;
                }
            }

            foreach (EntityObject entity in entities)
            {
                entity.Color = AciColor.ByBlock;
                block.Entities.Add(entity);
            }
            return block;
        }

        /// <summary>Extension lines, dimension line a-b, arrows and the value above the line.</summary>
        private static void LinearPicture(List<EntityObject> entities, Vector2 p1, Vector2 p2, Vector2 a, Vector2 b, Vector2 n, double offset,
            double textHeight, double arrow, string value)
        {
            double side = offset < 0 ? -1 : 1;
            double overshoot = arrow * 0.5;
            entities.Add(new Line(p1, a + n * (side * overshoot)));
            entities.Add(new Line(p2, b + n * (side * overshoot)));
            entities.Add(new Line(a, b));
            Vector2 u = Vector2.Subtract(b, a).Normalized();
            Arrow(entities, a, u, arrow);
            Arrow(entities, b, u * -1, arrow);
            Vector2 middle = (a + b) * 0.5 + n * (side * textHeight * 0.75);
            entities.Add(Label(value, middle, textHeight, Readable(Math.Atan2(u.Y, u.X) * 180 / Math.PI)));
        }

        /// <summary>An open arrowhead at the tip, its two strokes going back along inward.</summary>
        private static void Arrow(List<EntityObject> entities, Vector2 tip, Vector2 inward, double size)
        {
            if (inward.Length == 0 || size <= 0)
            {
                return;
            }
            Vector2 back = inward.Normalized() * size;
            Vector2 across = back.Perpendicular() * (1.0 / 6.0);
            entities.Add(new Line(tip, tip + back + across));
            entities.Add(new Line(tip, tip + back + across * -1));
        }

        private static Text Label(string value, Vector2 position, double height, double rotation)
        {
            return new Text(value, position, height)
            {
                Alignment = TextAlignment.Middle,
                Rotation = rotation
            };
        }

        private static Vector2 Direction(double angle)
        {
            return new Vector2(Math.Cos(angle), Math.Sin(angle));
        }

        /// <summary>A text angle (degrees) turned so the text never reads upside down.</summary>
        private static double Readable(double degrees)
        {
            while (degrees > 90)
            {
                degrees -= 180;
            }
            while (degrees <= -90)
            {
                degrees += 180;
            }
            return degrees;
        }
    }
}
