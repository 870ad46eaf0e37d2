using System.Collections.Generic;
using IxdeTo;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace FenreRio
{
	/// <summary>
	/// One grip on the margin for each offset point. Moving a grip sets that point's offset to the
	/// distance from the grip to the parent curve; the node then keeps the curve the grips made
	/// (GripsOn) on the evaluation that follows the replace.
	/// </summary>
	public class MarginNodeGrips : CustomObjectGrips
	{
		readonly MarginNode m_node;
		readonly List<CustomGripObject> m_grips = new List<CustomGripObject>();

		public MarginNodeGrips(MarginNode node)
		{
			m_node = node;
			var parent = node.GetParentGeometry(string.Empty, true);
			var margin = node.GetCachedCurve();
			if (parent == null || margin == null)
				return;

			foreach (var op in node.OffsetPoints)
			{
				var location = op.GetPoint3d(parent);
				if (margin.ClosestPoint(location, out double t))
					location = margin.PointAt(t);
				var grip = new CustomGripObject() { OriginalLocation = location };
				AddGrip(grip);
				m_grips.Add(grip);
			}
		}

		protected override GeometryBase NewGeometry()
		{
			var parent = m_node.GetParentGeometry(string.Empty, true);
			if (parent == null)
				return null;

			for (int i = 0; i < m_grips.Count && i < m_node.OffsetPoints.Count; i++)
			{
				var grip = m_grips[i];
				if (grip.CurrentLocation.EpsilonEquals(grip.OriginalLocation, 0.001))
					continue;
				if (parent.ClosestPoint(grip.CurrentLocation, out double t))
					m_node.OffsetPoints[i].Offset = parent.PointAt(t).DistanceTo(grip.CurrentLocation);
			}

			m_node.GripsOn = true;
			return m_node.CreateGeometry(parent);
		}
	}
}
