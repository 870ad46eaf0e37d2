// Replacement of the netDxf library: the model space entities of a document (netDxf.Collections.DrawingEntities), the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using netDxf.Entities;

namespace netDxf.Collections
{
    /// <summary>
    /// The entities of the document's model space, with views by kind.
    /// </summary>
    public sealed class DrawingEntities
    {
        private readonly DxfDocument document;
        private readonly List<EntityObject> all = new List<EntityObject>();

        internal DrawingEntities(DxfDocument document)
        {
            this.document = document;
        }

        /// <summary>Every model space entity, in the order added.</summary>
        internal IList<EntityObject> All
        {
            get { return this.all; }
        }

        public IEnumerable<Circle> Circles
        {
            get { return this.all.OfType<Circle>(); }
        }

        public IEnumerable<Polyline2D> Polylines2D
        {
            get { return this.all.OfType<Polyline2D>(); }
        }

        public IEnumerable<Polyline3D> Polylines3D
        {
            get { return this.all.OfType<Polyline3D>(); }
        }

        public IEnumerable<Spline> Splines
        {
            get { return this.all.OfType<Spline>(); }
        }

        /// <summary>
        /// Adds the entity to model space; its layer joins the document's layers (a layer of the
        /// same name already there is used instead).
        /// </summary>
        public void Add(EntityObject entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            this.document.RegisterTables(entity);
            this.all.Add(entity);
        }
    }
}
