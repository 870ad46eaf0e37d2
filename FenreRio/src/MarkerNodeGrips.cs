using IxdeTo;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace FenreRio
{
	/// <summary>
	/// Two grips on the parent curve, at the start and at the end of the marker. Moving one slides
	/// that end of the marker to the closest point of the parent; the node then keeps the curve the
	/// grips made (GripsOn) on the evaluation that follows the replace.
	/// </summary>
	public class MarkerNodeGrips : CustomObjectGrips
	{
		readonly MarkerNode m_node;
		readonly CustomGripObject m_startGrip;
		readonly CustomGripObject m_endGrip;

		public MarkerNodeGrips(MarkerNode node)
		{
			m_node = node;
			var parent = node.GetParentGeometry(string.Empty, true);
			if (parent == null)
				return;

			m_startGrip = new CustomGripObject() { OriginalLocation = parent.PointAt(node.StartParam) };
			m_endGrip = new CustomGripObject() { OriginalLocation = parent.PointAt(node.EndParam) };
			AddGrip(m_startGrip);
			AddGrip(m_endGrip);
		}

		protected override GeometryBase NewGeometry()
		{
			var parent = m_node.GetParentGeometry(string.Empty, true);
			if (parent == null || m_startGrip == null)
				return null;

			double length = parent.GetLength();
			if (Moved(m_startGrip) && parent.ClosestPoint(m_startGrip.CurrentLocation, out double ts))
				m_node.DistanceFromStart = parent.GetLength(new Interval(parent.Domain.T0, ts));
			if (Moved(m_endGrip) && parent.ClosestPoint(m_endGrip.CurrentLocation, out double te))
				m_node.DistanceFromEnd = length - parent.GetLength(new Interval(parent.Domain.T0, te));

			// A start dragged past the end swaps the two ends.
			m_node.OrderParameters(m_node.GetDoc());
			m_node.GripsOn = true;
			return m_node.CreateGeometry(parent);
		}

		static bool Moved(CustomGripObject grip)
		{
			return !grip.CurrentLocation.EpsilonEquals(grip.OriginalLocation, 0.001);
		}
	}
}
