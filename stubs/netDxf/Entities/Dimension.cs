// Replacement of the netDxf library: the dimension entities (netDxf.Entities Dimension, DimensionType, AlignedDimension, LinearDimension, Angular3PointDimension, RadialDimension, OrdinateDimension, OrdinateDimensionAxis), the members the project calls.
using System;
using netDxf.Tables;

namespace netDxf.Entities
{
    /// <summary>
    /// The kind of a dimension; each value is its DXF type code (group 70).
    /// </summary>
    public enum DimensionType
    {
        Linear = 0,
        Aligned = 1,
        Angular = 2,
        Diameter = 3,
        Radius = 4,
        Angular3Point = 5,
        Ordinate = 6
    }

    /// <summary>
    /// The axis an ordinate dimension measures along.
    /// </summary>
    public enum OrdinateDimensionAxis
    {
        X,
        Y
    }

    /// <summary>
    /// A dimension: its style and the defining points written in the DIMENSION entity (all in
    /// world coordinates of the XY plane).
    /// </summary>
    public abstract class Dimension : EntityObject
    {
        private DimensionStyle style;

        protected Dimension(DimensionType dimensionType)
            : base(EntityType.Dimension)
        {
            this.DimensionType = dimensionType;
            this.style = DimensionStyle.Default;
        }

        public DimensionStyle Style
        {
            get { return this.style; }
            set { this.style = value ?? throw new ArgumentNullException(nameof(value)); }
        }

        internal DimensionType DimensionType { get; }

        /// <summary>Group 10: the definition point (meaning depends on the kind).</summary>
        internal abstract Vector3 DefinitionPoint { get; }

        /// <summary>Group 11: the middle of the dimension text.</summary>
        internal abstract Vector3 TextMiddlePoint { get; }

        /// <summary>Group 42: the measured value.</summary>
        internal abstract double Measurement { get; }

        /// <summary>Group 70 without the flags for blocks.</summary>
        internal abstract short TypeCode { get; }

        protected static Vector3 ToVector3(Vector2 v)
        {
            return new Vector3(v.X, v.Y, 0);
        }
    }

    /// <summary>A distance measured along the line through its two points, drawn at an offset.</summary>
    public class AlignedDimension : Dimension
    {
        public AlignedDimension(Vector2 firstReferencePoint, Vector2 secondReferencePoint, double offset)
            : base(DimensionType.Aligned)
        {
            this.FirstReferencePoint = firstReferencePoint;
            this.SecondReferencePoint = secondReferencePoint;
            this.Offset = offset;
        }

        internal Vector2 FirstReferencePoint { get; set; }

        internal Vector2 SecondReferencePoint { get; set; }

        internal double Offset { get; set; }

        private Vector2 OffsetDirection
        {
            get { return Vector2.Subtract(this.SecondReferencePoint, this.FirstReferencePoint).Normalized().Perpendicular(); }
        }

        internal override Vector3 DefinitionPoint
        {
            get { return ToVector3(this.SecondReferencePoint + this.OffsetDirection * this.Offset); }
        }

        internal override Vector3 TextMiddlePoint
        {
            get { return ToVector3((this.FirstReferencePoint + this.SecondReferencePoint) * 0.5 + this.OffsetDirection * this.Offset); }
        }

        internal override double Measurement
        {
            get { return Vector2.Subtract(this.SecondReferencePoint, this.FirstReferencePoint).Length; }
        }

        internal override short TypeCode
        {
            get { return 1; }
        }
    }

    /// <summary>A distance measured along a direction (rotation in degrees), drawn at an offset.</summary>
    public class LinearDimension : Dimension
    {
        public LinearDimension(Vector2 firstPoint, Vector2 secondPoint, double offset, double rotation)
            : base(DimensionType.Linear)
        {
            this.FirstReferencePoint = firstPoint;
            this.SecondReferencePoint = secondPoint;
            this.Offset = offset;
            this.Rotation = rotation;
        }

        internal Vector2 FirstReferencePoint { get; set; }

        internal Vector2 SecondReferencePoint { get; set; }

        internal double Offset { get; set; }

        internal double Rotation { get; set; }

        private Vector2 Direction
        {
            get
            {
                double a = this.Rotation * Math.PI / 180.0;
                return new Vector2(Math.Cos(a), Math.Sin(a));
            }
        }

        /// <summary>The point of the dimension line: the middle of the two points moved by the offset across the direction.</summary>
        private Vector2 LinePoint
        {
            get { return (this.FirstReferencePoint + this.SecondReferencePoint) * 0.5 + this.Direction.Perpendicular() * this.Offset; }
        }

        internal override Vector3 DefinitionPoint
        {
            get
            {
                // The second point projected onto the dimension line.
                Vector2 dir = this.Direction;
                double along = Vector2.Dot(Vector2.Subtract(this.SecondReferencePoint, this.LinePoint), dir);
                return ToVector3(this.LinePoint + dir * along);
            }
        }

        internal override Vector3 TextMiddlePoint
        {
            get { return ToVector3(this.LinePoint); }
        }

        internal override double Measurement
        {
            get { return Math.Abs(Vector2.Dot(Vector2.Subtract(this.SecondReferencePoint, this.FirstReferencePoint), this.Direction)); }
        }

        internal override short TypeCode
        {
            get { return 0; }
        }
    }

    /// <summary>The angle at a centre between two points, drawn as an arc at a distance from the centre.</summary>
    public class Angular3PointDimension : Dimension
    {
        public Angular3PointDimension(Vector2 centerPoint, Vector2 startPoint, Vector2 endPoint, double offset)
            : base(DimensionType.Angular3Point)
        {
            this.CenterPoint = centerPoint;
            this.StartPoint = startPoint;
            this.EndPoint = endPoint;
            this.Offset = offset;
        }

        internal Vector2 CenterPoint { get; set; }

        internal Vector2 StartPoint { get; set; }

        internal Vector2 EndPoint { get; set; }

        internal double Offset { get; set; }

        private double StartAngle
        {
            get { return Math.Atan2(this.StartPoint.Y - this.CenterPoint.Y, this.StartPoint.X - this.CenterPoint.X); }
        }

        /// <summary>The counterclockwise angle from start to end, in radians (0..2pi).</summary>
        private double Sweep
        {
            get
            {
                double end = Math.Atan2(this.EndPoint.Y - this.CenterPoint.Y, this.EndPoint.X - this.CenterPoint.X);
                double sweep = end - this.StartAngle;
                while (sweep < 0)
                {
                    sweep += 2 * Math.PI;
                }
                return sweep;
            }
        }

        private Vector3 ArcPoint(double angle)
        {
            return new Vector3(this.CenterPoint.X + this.Offset * Math.Cos(angle), this.CenterPoint.Y + this.Offset * Math.Sin(angle), 0);
        }

        internal override Vector3 DefinitionPoint
        {
            get { return this.ArcPoint(this.StartAngle + this.Sweep * 0.5); }
        }

        internal override Vector3 TextMiddlePoint
        {
            get { return this.ArcPoint(this.StartAngle + this.Sweep * 0.5); }
        }

        internal override double Measurement
        {
            get { return this.Sweep * 180.0 / Math.PI; }
        }

        internal override short TypeCode
        {
            get { return 5; }
        }
    }

    /// <summary>The radius of a circle, from its centre to a point on it.</summary>
    public class RadialDimension : Dimension
    {
        public RadialDimension(Vector2 centerPoint, Vector2 referencePoint)
            : base(DimensionType.Radius)
        {
            this.CenterPoint = centerPoint;
            this.ReferencePoint = referencePoint;
        }

        internal Vector2 CenterPoint { get; set; }

        internal Vector2 ReferencePoint { get; set; }

        internal override Vector3 DefinitionPoint
        {
            get { return ToVector3(this.CenterPoint); }
        }

        internal override Vector3 TextMiddlePoint
        {
            get { return ToVector3(this.ReferencePoint); }
        }

        internal override double Measurement
        {
            get { return Vector2.Subtract(this.ReferencePoint, this.CenterPoint).Length; }
        }

        internal override short TypeCode
        {
            get { return 4; }
        }
    }

    /// <summary>The X or Y coordinate of a feature point relative to an origin, with a leader of a given length.</summary>
    public class OrdinateDimension : Dimension
    {
        public OrdinateDimension(Vector2 origin, Vector2 featurePoint, double length, OrdinateDimensionAxis axis)
            : base(DimensionType.Ordinate)
        {
            this.Origin = origin;
            this.FeaturePoint = featurePoint;
            this.Length = length;
            this.Axis = axis;
        }

        internal Vector2 Origin { get; set; }

        internal Vector2 FeaturePoint { get; set; }

        internal double Length { get; set; }

        internal OrdinateDimensionAxis Axis { get; set; }

        /// <summary>The end of the leader: across from the measured axis, Length away from the feature point.</summary>
        internal Vector3 LeaderEndPoint
        {
            get
            {
                Vector2 step = this.Axis == OrdinateDimensionAxis.X ? new Vector2(0, this.Length) : new Vector2(this.Length, 0);
                return ToVector3(this.FeaturePoint + step);
            }
        }

        internal override Vector3 DefinitionPoint
        {
            get { return ToVector3(this.Origin); }
        }

        internal override Vector3 TextMiddlePoint
        {
            get { return this.LeaderEndPoint; }
        }

        internal override double Measurement
        {
            get
            {
                return this.Axis == OrdinateDimensionAxis.X
                    ? this.FeaturePoint.X - this.Origin.X
                    : this.FeaturePoint.Y - this.Origin.Y;
            }
        }

        internal override short TypeCode
        {
            get { return (short)(this.Axis == OrdinateDimensionAxis.X ? 6 | 64 : 6); }
        }
    }
}
