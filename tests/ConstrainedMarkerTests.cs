/*
 * Lays three lines in the document, runs the constrained-marker command from a scripted command
 * line, and checks that the one new chain carries two live markers; ids recorded at construction
 * let Dispose delete only what the test added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>A constrained chain handed on to the marker command.</summary>
	public class ConstrainedMarkerTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly HashSet<Guid> m_before;

		public ConstrainedMarkerTests()
		{
			m_before = new HashSet<Guid>(m_doc.Objects.Select(o => o.Id));
			m_doc.Objects.UnselectAll();
		}

		public void Dispose()
		{
			foreach (var o in m_doc.Objects.ToList())
				if (!m_before.Contains(o.Id)) m_doc.Objects.Delete(o.Id, true);
		}

		Guid Line(double x0, double y0, double x1, double y1)
		{
			var id = m_doc.Objects.AddCurve(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));
			// Registers the line as a node so the command can pick it.
			NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id), true);
			return id;
		}

		[Fact]
		public void MarkerConstrainedCreatePutsTheMarkersOnTheNewChain()
		{
			var l1 = Line(0, -5, 0, 15); var h = Line(-5, 10, 25, 10); var l2 = Line(20, 15, 20, -5);
			// Count=2 here is the number the final assertion expects.
			var output = PlugInHost.Run("J_MarkerConstrainedCreate " + l1 + "@0,5,0 " + h + "@10,10,0 " + l2 + "@20,5,0 \"\" First=No Last=No \"\" "
				+ "5,10,0 8,10,0 \"\" Count=2 LengthPercentage=50 DistancePercentage=50 Connect=Yes \"\"");
			// Single fails unless exactly one new chain still has an object in the document.
			var chain = NodeRegistry.GetAllActive<ConstrainedChainNode>(m_doc).Cast<ConstrainedChainNode>().Single(n => !m_before.Contains(n.RhinoId) && m_doc.Objects.FindId(n.RhinoId) != null);
			var markers = chain.GetDependants<MarkerNode>().Where(m => m_doc.Objects.FindId(m.RhinoId) != null).ToList();
			// The command output is the failure message, so its prompts show when the count is
			// wrong.
			Assert.True(markers.Count == 2, output);
		}
	}
}
