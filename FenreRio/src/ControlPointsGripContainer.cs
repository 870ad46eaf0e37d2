using System;
using System.Collections.Generic;
using Rhino;
using IxdeTo;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace FenreRio
{
	/// <summary>
	/// Grips for editing a curve by its control points. Each segment keeps its own NURBS copy, and
	/// grips point into it by CurveIndex and ControlPointIdx.
	/// </summary>
	public class ControlPointsGripContainer : BaseCurveGripContainer
	{
		List<NurbsCurve> m_originalSegments = new List<NurbsCurve>();
		/// <summary>
		/// Maps a segment index to its grips in control point order, so a grip's position in its
		/// list matches its ControlPointIdx.
		/// </summary>
		Dictionary<int, List<BaseCurveGrip>> m_segmentGripMap = new Dictionary<int, List<BaseCurveGrip>>();

		internal ControlPointsGripContainer(BaseCurveNode node) : base(node) { }

		protected override void AddGrip(BaseCurveGrip grip)
		{
			base.AddGrip(grip);
			// A segment's list is created the first time one of its grips is added.
			if (!m_segmentGripMap.ContainsKey(grip.CurveIndex) || m_segmentGripMap[grip.CurveIndex] == null)
				m_segmentGripMap[grip.CurveIndex] = new List<BaseCurveGrip>();
			m_segmentGripMap[grip.CurveIndex].Add(grip);
		}

		protected override void AddSegmentGrips(NurbsCurve crv, int segIdx)
		{
			m_originalSegments.Add(crv);
			// The start grip the base constructor adds for this segment also ends the previous
			// segment. It is appended to the previous list with index equal to that list's count,
			// which makes it the last control point there.
			if (segIdx > 0)
			{
				var gripPrev = m_grips[m_grips.Count - 1];
				var list = m_segmentGripMap[segIdx - 1];
				gripPrev.CurveIndex = segIdx - 1;
				gripPrev.ControlPointIdx = list.Count;
				list.Add(gripPrev);
			}
			// For a periodic curve the first grip is removed, because the wrapped control points
			// repeat the start.
			if (m_isPeriodic)
			{
				m_grips.RemoveAt(0);
			}

			// The end point is always a split
			bool skipFirst = !m_isPeriodic;
			// A periodic curve repeats its first degree points at the end. The bound of Count - 3
			// drops those repeats for the usual cubic. The last point of an open segment is left
			// for the next segment's start grip or the final end grip.
			int lastIdx = m_isPeriodic ? crv.Points.Count - 3 : crv.Points.Count - 1;
			for (int i = skipFirst ? 1 : 0; i < lastIdx; i++)
			{
				var cp = crv.Points[i];
				// T keeps the curve parameter nearest the control point. Control points off the
				// curve give the projected parameter.
				crv.ClosestPoint(cp.Location, out double t);
				var grip = new BaseCurveGrip() { Style = GripStyle.Interpolate, OriginalLocation = cp.Location,
					CurveIndex = segIdx, ControlPointIdx = i, T = t };
				AddGrip(grip);
			}
		}

		/// <summary>
		/// Writes each moved grip into its segment's control points and returns the edited
		/// segments, merged at smooth joints. Edits are made in place on m_originalSegments, so
		/// they carry over to later rebuilds.
		/// </summary>
		protected override List<Curve> RebuildFromEdit()
		{
			var mergedIdxs = new List<int>();
			for (int i = 0; i < m_grips.Count; i++)
			{
				var grip = m_grips[i];
				int cpIdx = grip.ControlPointIdx;
				int crvIdx = grip.CurveIndex;

				var crv = m_originalSegments[crvIdx];
				var cp = crv.Points[cpIdx];

				// If an interpolating grip comes right before a segment's second control point,
				// the joint between the two segments is smooth. In that case the two segments are
				// merged once every grip is written.
				if (cpIdx == 1 && crvIdx != 0 && i > 0 && (m_grips[i - 1].Style == GripStyle.Interpolate))
					mergedIdxs.Add(crvIdx);

				if (grip.CurrentLocation != cp.Location)
				{
					cp.Location = grip.CurrentLocation;
					crv.Points[cpIdx] = cp;

					// Move the other end control point if curve is closed
					if (m_isClosed)
					{
						if (m_isPeriodic)
						{
							// The wrapped duplicate sits one grip count further along. For
							// example, with 5 grips, control point 1 also appears at index 6.
							int otherEndPointIdx = cpIdx + m_grips.Count;
							if (otherEndPointIdx < crv.Points.Count)
							{
								var cp1 = crv.Points[otherEndPointIdx];
								cp1.Location = grip.CurrentLocation;
								crv.Points[otherEndPointIdx] = cp1;
							}
						}
						else if (crvIdx == 0 && cpIdx == 0)
						{
							var crv1 = m_originalSegments[m_originalSegments.Count - 1];
							int otherEndPointIdx = crv1.Points.Count - 1;
							cp = crv1.Points[otherEndPointIdx];
							cp.Location = grip.CurrentLocation;
							crv1.Points[otherEndPointIdx] = cp;
						}
						else if (crvIdx == m_originalSegments.Count - 1 && cpIdx == crv.Points.Count - 1)
						{
							var crv1 = m_originalSegments[0];
							cp = crv1.Points[0];
							cp.Location = grip.CurrentLocation;
							crv1.Points[0] = cp;
						}
					}
				}
			}
			// Merges are made on a copy, the last joint first, so the segments the grips index stay
			// as they are.
			var segments = new List<NurbsCurve>(m_originalSegments);
			for (int i = mergedIdxs.Count - 1; i >= 0; i--)
				MergeSegments(segments, mergedIdxs[i]);
			return new List<Curve>(segments);
		}

		/// <summary>
		/// Replaces segments mergedIdx-1 and mergedIdx of the list with one curve that interpolates
		/// their Greville points. If interpolation fails, the list stays unchanged.
		/// </summary>
		private void MergeSegments(List<NurbsCurve> segments, int mergedIdx)
		{
			var crv1 = segments[mergedIdx - 1];
			var crv2 = segments[mergedIdx];
			var inputPts = crv1.GrevillePoints();

			// Replace last point of crv1 with all of crv2
			inputPts.RemoveAt(inputPts.Count - 1);
			inputPts.AddRange(crv2.GrevillePoints());

			var newCrv = Curve.CreateInterpolatedCurve(inputPts, crv1.Degree)?.ToNurbsCurve();
			if (newCrv == null) return;

			segments.RemoveAt(mergedIdx);
			segments.RemoveAt(mergedIdx - 1);
			segments.Insert(mergedIdx - 1, newCrv);
		}

		/// <summary>
		/// Rebuilds the curve without the selected grips, which are removed as control points, and
		/// replaces the document object. If fewer than two grips remain, the object is deleted
		/// instead.
		/// </summary>
		protected override void OnDelete(RhinoDoc doc, Guid ownerId)
		{
			int nActiveGrips = 0;
			var listCurve = new List<Curve>();
			bool split = false;
			List<ControlPoint> listPtsDel = new List<ControlPoint>();
			List<double> listKnots = new List<double>();
			
			foreach (var segGrips in m_segmentGripMap)
			{
				var segment = m_originalSegments[segGrips.Key];
				int ptsDelActive = 0;
				int pointOffset = 0;

				// Deleting a split grip joins this segment onto the previous point list, so the
				// points and knots carry over instead of starting fresh.
				if (!split)
				{
					listPtsDel = new List<ControlPoint>(segment.Points);
					listKnots = new List<double>(segment.Knots);
				}
				else
				{
					// Segment point k lands at pointOffset + k in the combined list.
					pointOffset = listPtsDel.Count - 1;
					// Index 0 duplicates the previous segment's end point, so it is skipped.
					for (int k = 1; k < segment.Points.Count; k++)
						listPtsDel.Add(segment.Points[k]);

					var tempKnots = new List<double>(segment.Knots);
					// The start knot of the appended segment is kept only once, which removes its
					// clamped multiplicity at the join.
					tempKnots.RemoveAll(x => x == segment.Knots[0]);
					listKnots.Add(segment.Knots[0]);
					listKnots.AddRange(tempKnots);
				}
				split = false; //Start of new curve

				foreach (var grip in segGrips.Value)
				{
					// If the grip is selected, then delete it
					if (grip.IsSelected(false) > 0)
					{
						if (grip.Deleted) continue;
						grip.Deleted = true;
						split = grip.Style == GripStyle.Split;

						// Deleting either end of the whole curve never joins segments.
						if (grip.CurveIndex == m_originalSegments.Count - 1 &&
							grip.ControlPointIdx == segGrips.Value.Count - 1)
							split = false;
						if (grip.CurveIndex == 0 && grip.ControlPointIdx == 0)
							split = false;

						// Indices shift left by the number of points already deleted from this
						// segment.
						listPtsDel.RemoveAt(grip.ControlPointIdx + pointOffset - ptsDelActive);

						if (split)
						{
							// Reduces the end knot to a single copy so the next segment's knots
							// can follow.
							double lastValue = listKnots[listKnots.Count - 1];
							listKnots.RemoveAll(x => x == lastValue);
							listKnots.Add(lastValue);
						}
						else
						{
							// The knot tied to the deleted point goes with it, at the same shifted
							// index plus degree - 1, so the knots copied by index below stay aligned.
							listKnots.RemoveAt(grip.ControlPointIdx + pointOffset + segment.Degree - 1 - ptsDelActive);
							ptsDelActive += 1;	
						}						
					}
					if (!grip.Deleted)
						nActiveGrips += 1;
				}

				// Set the knots and create a new curve
				if (!split)
				{
					if (nActiveGrips < 2)
					{
						doc.Objects.Delete(ownerId, true);
					}
					else
					{
						// The degree is lowered when too few points remain. For example, 3 points
						// with order 4 give degree 2.
						int degree = Math.Min(segment.Order - 1, listPtsDel.Count - 1);
						var newCurve = new NurbsCurve(degree, listPtsDel.Count);

						for (int i = 0; i < listPtsDel.Count; i++)
							newCurve.Points.SetPoint(i, listPtsDel[i].Location, listPtsDel[i].Weight);
						
						// The knot vector is clamped. The first and last degree knots take the end
						// values of the original knots, and the inner knots are copied by index.
						for (int i = 0; i < newCurve.Knots.Count; i++)
						{
							if (i < degree)
								newCurve.Knots[i] = listKnots[0];
							else if (i > newCurve.Knots.Count - degree - 1)
								newCurve.Knots[i] = listKnots[listKnots.Count - 1];
							else
								newCurve.Knots[i] = listKnots[i];
						}

						listCurve.Add(newCurve);
					}
				}
			}

			// Not saved as a temp doc, instead we commit the changes into the doc
			PolyCurve returnCurve = new PolyCurve();
			foreach (Curve curve in listCurve)
			{
				returnCurve.AppendSegment(curve);
			}
			// The edit is committed straight into the document as one joined polycurve.
			doc.Objects.Replace(ownerId, returnCurve);
		}
	}
}
