/*
 * Abstract base for a named part owned by a PartManager, holding the name, a weak link back to
 * that manager and a cached thumbnail. Renaming asks the live manager through TryRename before the
 * name changes, then lets the subclass update its nodes with the old name through RefreshNodes.
 */
using netDxf;
using netDxf.Entities;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace IxdeTo.Parts
{
    public abstract class PartLike
    {
        /// <summary>
        /// Only a double quote makes a name invalid; a null name throws on Contains.
        /// </summary>
        public static bool IsNameValid(string name)
        {
            if (name.Contains("\""))
                return false;
            return true;
        }

        public abstract List<PatternNode> Nodes { get; }
        public abstract bool RequiresRedraw { get; set; }

        public abstract bool IsVisible { get; set; }
        public abstract bool IsActive { get; set; }
        public abstract string Category { get; set; }

        public abstract void Clear();
        protected abstract void RefreshNodes(string oldname);
        protected internal abstract bool CanNodeBeHidden(PatternNode node, PartManager manager);

        internal string ActualName { get; set; }
        public string Name { get { return ActualName; } }

        /// <summary>
        /// Falls back to 2147483647, the id PartManager treats as invalid, when the part has no
        /// manager or the manager has been collected.
        /// </summary>
        protected uint DocId
        {
            get
            {
                if (m_container == null || !m_container.IsAlive)
                    return 2147483647u;
                PartManager man = (m_container.Target as PartManager);
                if (man == null)
                    return 2147483647u;
                return man.DocId;
            }
        }

        public bool SetName(string value)
        {
            // Renaming to the current name succeeds at once. Without a live manager nothing is
            // checked and the rename succeeds; otherwise the manager may refuse a taken or quoted
            // name, and the part keeps its old one.
            if (this.ActualName == value)
                return true;
            bool success = true;
            string oldname = ActualName;
            if (m_container != null && m_container.IsAlive)
                success = (m_container.Target as PartManager).TryRename(this, oldname, value);
            if (success)
            {
                this.ActualName = value;
                RefreshNodes(oldname);
            }
            return success;
        }

        internal void SetContainer(PartManager container)
        {
            if (container == null)
            {
                m_container = null;
                return;
            }
            m_container = new WeakReference(container);
        }
        /// <summary>
        /// A WeakReference, so a part does not keep its manager alive; SetContainer(null) detaches
        /// the part.
        /// </summary>
        private WeakReference m_container;
        /// <summary>
        /// One cache shared by both thumbnail methods, rebuilt when RequiresRedraw is set or the
        /// width differs from options.Side, so the smooth and fast methods can return each other's
        /// bitmap.
        /// </summary>
        private Bitmap m_cachedBitmap = null;

        public Bitmap GetThumbnailSmooth(PartThumbnailOptions options)
        {
            if (this.RequiresRedraw || m_cachedBitmap == null || m_cachedBitmap.Width != options.Side)
            {
                m_cachedBitmap = PartThumbnailRender.GenerateSmooth(this, options);
                this.RequiresRedraw = false;
            }
            return m_cachedBitmap;
        }

        public Bitmap GetThumbnailFast(PartThumbnailOptions options)
        {
            if (this.RequiresRedraw ||
                m_cachedBitmap == null ||
                m_cachedBitmap.Width != options.Side)
            {
                m_cachedBitmap = PartThumbnailRender.GenerateFast(this, options);
                this.RequiresRedraw = false;
            }
            return m_cachedBitmap;
        }
    }
}
