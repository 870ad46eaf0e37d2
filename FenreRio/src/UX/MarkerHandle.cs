/*
 * Identifies one handle of a marker by its group index, the marker's id and the handle kind.
 */
using Rhino.Geometry;
using System;
using static FenreRio.UX.MarkerHandle;

namespace FenreRio.UX {
    public class MarkerHandle {
        public int GroupIndex;
        public Guid MarkerId;
        public MarkerHandleType HandleType;

        public enum MarkerHandleType {
            None,
            StartPoint,
            MidPoint,
            EndPoint
        }

        /// <summary>
        /// An omitted id becomes Guid.Empty and an omitted type becomes None, so a handle can refer
        /// to just a group.
        /// </summary>
        public MarkerHandle(int groupIdx, Guid? markerId = null, MarkerHandleType type = MarkerHandleType.None) {
            this.GroupIndex = groupIdx;
            this.MarkerId = markerId ?? Guid.Empty;
            this.HandleType = type;
        }

    }
}
