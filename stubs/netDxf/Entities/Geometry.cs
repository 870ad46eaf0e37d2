// Replacement of the netDxf library: the geometric entities (netDxf.Entities Line, Circle, Point, Polyline2D, Polyline2DVertex, Polyline3D), the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace netDxf.Entities
{
    /// <summary>A straight segment between two points.</summary>
    public class Line : EntityObject
    {
        public Line(Vector2 startPoint, Vector2 endPoint)
            : this(new Vector3(startPoint.X, startPoint.Y, 0), new Vector3(endPoint.X, endPoint.Y, 0))
        {
        }

        internal Line(Vector3 startPoint, Vector3 endPoint)
            : base(EntityType.Line)
        {
            this.StartPoint = startPoint;
            this.EndPoint = endPoint;
        }

        internal Vector3 StartPoint { get; set; }

        internal Vector3 EndPoint { get; set; }
    }

    /// <summary>A circle given by its centre (world coordinates) and radius.</summary>
    public class Circle : EntityObject
    {
        private double radius;

        public Circle(Vector2 center, double radius)
            : this(new Vector3(center.X, center.Y, 0), radius)
        {
        }

        internal Circle(Vector3 center, double radius)
            : base(EntityType.Circle)
        {
            this.Center = center;
            this.Radius = radius;
        }

        public Vector3 Center { get; set; }

        public double Radius
        {
            get { return this.radius; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The circle radius must be greater than zero.");
                }
                this.radius = value;
            }
        }
    }

    /// <summary>A single point.</summary>
    public class Point : EntityObject
    {
        public Point(double x, double y, double z)
            : this(new Vector3(x, y, z))
        {
        }

        internal Point(Vector3 position)
            : base(EntityType.Point)
        {
            this.Position = position;
        }

        internal Vector3 Position { get; set; }
    }

    /// <summary>A vertex of a 2D polyline: its position and the bulge of the segment that starts there.</summary>
    public class Polyline2DVertex
    {
        internal Polyline2DVertex(Vector2 position, double bulge = 0)
        {
            this.Position = position;
            this.Bulge = bulge;
        }

        public Vector2 Position { get; set; }

        /// <summary>The tangent of a quarter of the arc angle of the next segment; 0 for a straight segment.</summary>
        internal double Bulge { get; set; }
    }

    /// <summary>
    /// A planar polyline (an LWPOLYLINE): vertices in its object coordinate system at an
    /// elevation, open or closed.
    /// </summary>
    public class Polyline2D : EntityObject
    {
        public Polyline2D(IEnumerable<Vector2> vertexes)
            : base(EntityType.Polyline2D)
        {
            if (vertexes == null)
            {
                throw new ArgumentNullException(nameof(vertexes));
            }
            this.Vertexes = vertexes.Select(v => new Polyline2DVertex(v)).ToList();
        }

        internal Polyline2D(List<Polyline2DVertex> vertexes)
            : base(EntityType.Polyline2D)
        {
            this.Vertexes = vertexes;
        }

        public List<Polyline2DVertex> Vertexes { get; }

        public bool IsClosed { get; set; }

        public double Elevation { get; set; }
    }

    /// <summary>
    /// A polyline through points in space (a POLYLINE flagged 3D), open or closed.
    /// </summary>
    public class Polyline3D : EntityObject
    {
        public Polyline3D(IEnumerable<Vector3> vertexes)
            : base(EntityType.Polyline3D)
        {
            if (vertexes == null)
            {
                throw new ArgumentNullException(nameof(vertexes));
            }
            this.Vertexes = new List<Vector3>(vertexes);
        }

        public List<Vector3> Vertexes { get; }

        public bool IsClosed { get; set; }
    }
}
