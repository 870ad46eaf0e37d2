// Replacement of the netDxf library: the text entities (netDxf.Entities Text, TextAlignment, MText, MTextAttachmentPoint), the members the project calls.
using System;

namespace netDxf.Entities
{
    /// <summary>
    /// Where a single line text sits relative to its position.
    /// </summary>
    public enum TextAlignment
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
        BaselineLeft,
        BaselineCenter,
        BaselineRight,
        Aligned,
        Middle,
        Fit
    }

    /// <summary>
    /// Where a multiline text sits relative to its position; each value is its DXF code (group 71).
    /// </summary>
    public enum MTextAttachmentPoint
    {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        MiddleLeft = 4,
        MiddleCenter = 5,
        MiddleRight = 6,
        BottomLeft = 7,
        BottomCenter = 8,
        BottomRight = 9
    }

    /// <summary>
    /// A single line of text (a TEXT entity) at a position (world coordinates) with a height.
    /// </summary>
    public class Text : EntityObject
    {
        public Text(string text, Vector2 position, double height)
            : this(text, new Vector3(position.X, position.Y, 0), height)
        {
        }

        public Text(string text, Vector3 position, double height)
            : base(EntityType.Text)
        {
            if (height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(height), height, "The text height must be greater than zero.");
            }
            this.Value = text ?? string.Empty;
            this.Position = position;
            this.Height = height;
            this.Alignment = TextAlignment.BaselineLeft;
            this.WidthFactor = 1.0;
        }

        public TextAlignment Alignment { get; set; }

        internal string Value { get; set; }

        /// <summary>The alignment point (the first point for Aligned and Fit).</summary>
        internal Vector3 Position { get; set; }

        /// <summary>For Aligned and Fit, the end of the baseline; when not set it follows from the text length.</summary>
        internal Vector3? SecondPoint { get; set; }

        internal double Height { get; set; }

        /// <summary>Degrees, counterclockwise in the object coordinate system.</summary>
        internal double Rotation { get; set; }

        internal double WidthFactor { get; set; }
    }

    /// <summary>
    /// A multiline text (an MTEXT entity): "\P" separates paragraphs.
    /// </summary>
    public class MText : EntityObject
    {
        private double height;

        public MText(string text, Vector3 position, double height, double rectangleWidth)
            : base(EntityType.MText)
        {
            this.Value = text ?? string.Empty;
            this.Position = position;
            this.Height = height;
            this.RectangleWidth = rectangleWidth;
            this.AttachmentPoint = MTextAttachmentPoint.TopLeft;
        }

        public double Height
        {
            get { return this.height; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The text height must be greater than zero.");
                }
                this.height = value;
            }
        }

        /// <summary>Degrees, counterclockwise in the object coordinate system.</summary>
        public double Rotation { get; set; }

        public MTextAttachmentPoint AttachmentPoint { get; set; }

        internal string Value { get; set; }

        /// <summary>The attachment point, in world coordinates.</summary>
        internal Vector3 Position { get; set; }

        internal double RectangleWidth { get; set; }

        /// <summary>
        /// Applies the linear transformation and then the translation: the position moves, the
        /// text direction and normal turn with the matrix, and the height and rectangle width
        /// scale by how much the matrix stretches the text's own axes.
        /// </summary>
        public void TransformBy(Matrix3 transformation, Vector3 translation)
        {
            Vector3 oldNormal = this.Normal;
            Ocs.Axes(oldNormal, out Vector3 ax, out Vector3 ay);
            double angle = this.Rotation * Math.PI / 180.0;
            Vector3 xdir = Vector3.Add(Vector3.Scale(ax, Math.Cos(angle)), Vector3.Scale(ay, Math.Sin(angle)));
            Vector3 ydir = Vector3.Cross(oldNormal, xdir);

            Vector3 newX = transformation.Multiply(xdir);
            Vector3 newY = transformation.Multiply(ydir);
            Vector3 newNormal = transformation.Multiply(oldNormal).Normalized();
            if (newNormal.Length == 0)
            {
                newNormal = oldNormal;
            }

            this.Position = Vector3.Add(transformation.Multiply(this.Position), translation);
            this.Normal = newNormal;

            Ocs.Axes(newNormal, out Vector3 nax, out Vector3 nay);
            if (newX.Length > 0)
            {
                this.Rotation = Math.Atan2(Vector3.Dot(newX, nay), Vector3.Dot(newX, nax)) * 180.0 / Math.PI;
                this.RectangleWidth *= newX.Length;
            }
            if (newY.Length > 0)
            {
                this.Height *= newY.Length;
            }
        }
    }
}
