// Replacement of the netDxf library: the leader entity (netDxf.Entities Leader, LeaderPathType), the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using netDxf.Tables;

namespace netDxf.Entities
{
    /// <summary>
    /// How a leader's path runs through its vertices (group 72). The project spells the straight
    /// kind StraightLineSegements, as the library once did.
    /// </summary>
    public enum LeaderPathType
    {
        StraightLineSegements = 0,
        Spline = 1
    }

    /// <summary>
    /// A leader: an arrowed path through its vertices that ends at a text annotation.
    /// </summary>
    public class Leader : EntityObject
    {
        private DimensionStyle style;

        /// <summary>
        /// A leader through the vertices (at least two) whose annotation is a multiline text at
        /// the last vertex.
        /// </summary>
        public Leader(string text, IEnumerable<Vector2> vertexes)
            : base(EntityType.Leader)
        {
            if (vertexes == null)
            {
                throw new ArgumentNullException(nameof(vertexes));
            }
            this.Vertexes = vertexes.Select(v => new Vector3(v.X, v.Y, 0)).ToList();
            if (this.Vertexes.Count < 2)
            {
                throw new ArgumentException("A leader needs at least two vertexes.", nameof(vertexes));
            }
            this.style = DimensionStyle.Default;
            this.PathType = LeaderPathType.StraightLineSegements;
            if (!string.IsNullOrEmpty(text))
            {
                Vector3 last = this.Vertexes[this.Vertexes.Count - 1];
                this.Annotation = new MText(text, last, this.style.TextHeight, 0)
                {
                    AttachmentPoint = MTextAttachmentPoint.MiddleLeft
                };
            }
        }

        public LeaderPathType PathType { get; set; }

        public DimensionStyle Style
        {
            get { return this.style; }
            set { this.style = value ?? throw new ArgumentNullException(nameof(value)); }
        }

        /// <summary>The text at the end of the leader (written with it), or null.</summary>
        public EntityObject Annotation { get; set; }

        internal List<Vector3> Vertexes { get; }
    }
}
