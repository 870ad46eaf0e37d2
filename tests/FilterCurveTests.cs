/*
 * Checks that J_FilterCurve rebuilds a drawn base curve in place, under the same id, with fewer
 * control points while staying within the requested tolerance of the original shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>J_FilterCurve rebuilds a base curve with fewer control points within the tolerance.</summary>
	public class FilterCurveTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly HashSet<Guid> m_before;

		public FilterCurveTests()
		{
			// Ids present before the test, so Dispose deletes only the objects this test added.
			m_before = new HashSet<Guid>(m_doc.Objects.Select(o => o.Id));
			m_doc.Objects.UnselectAll();
		}

		public void Dispose()
		{
			foreach (var o in m_doc.Objects.ToList())
				if (!m_before.Contains(o.Id)) m_doc.Objects.Delete(o.Id, true);
		}

		[Fact]
		public void FilterCurveReplacesACurveWithACornerByOneWithFewerPointsWithinTheTolerance()
		{
			PlugInHost.Run("J_BaseCurveCreate 0,0,0 10,3,0 20,4,0 30,3,0 40,0,0 Corner 30,-5,0 20,-7,0 10,-8,0 0,-8,0 \"\"");
			var obj = m_doc.Objects.Single(o => !m_before.Contains(o.Id));
			var original = ((Curve)obj.Geometry).DuplicateCurve();
			// Nothing saved: the first pass, before the prompt, runs with the default tolerance.
			string output = null;
			// The command runs on a worker task so that a stuck prompt fails the test after 60
			// seconds instead of blocking the run; the output is kept for the failure messages.
			var run = Task.Run(() => output = PlugInHost.Run("J_FilterCurve " + obj.Id + " Tolerance=0.5 \"\""));
			Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "J_FilterCurve did not finish");
			var rebuilt = (Curve)m_doc.Objects.FindId(obj.Id).Geometry;
			Assert.True(rebuilt.ToNurbsCurve().Points.Count < original.ToNurbsCurve().Points.Count, output);
			var dev = GeometryUtility.ComputeDeviation(original, rebuilt);
			Assert.True(dev.MaxDistance <= 0.5, output + " " + dev.MaxDistance);
		}
	}
}
