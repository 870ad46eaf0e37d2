/*
 * Builds a size-code curve: a row of notch shapes laid along a parent curve, one for each
 * character of a code string taken from the grading table for a size. EvaluateNode fetches the
 * parent's cached curve for the size, and CreateGeometry lays the characters out by arc length
 * around a stored distance, asks NotchNode for each notch and joins the notches with the curve
 * pieces between them. The result then replaces the existing document object or is added as a new
 * one. When BoundaryId is set, GetSupportAndCheckFlags swaps the support to that boundary's curve
 * and, for data read from older archives, adjusts Flip and Mirror once. The distance fraction is
 * set only by an evaluation with an empty size, so that evaluation has to run before graded ones.
 */
using IxdeTo.Grade;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace IxdeTo
{
	/// <summary>
	/// SizeCode Node: Represents a size code applied to a boundary curve
	/// </summary>
	public class SizeCodeNode : DependantNode
	{
		/// <summary>
		/// Per-character notch dimensions as returned by NodeSettings; Equals compares all four
		/// fields with exact ==, so values that differ only by rounding count as different.
		/// </summary>
		public struct SizeCodeCharData : IEquatable<SizeCodeCharData>
		{
			public double Width;
			public double Height;
			public double Gap;
			public double SmoothRadius;

			public bool Equals(SizeCodeCharData other)
			{
				return this.Width == other.Width
					&& this.Height == other.Height
					&& this.Gap == other.Gap
					&& this.SmoothRadius == other.SmoothRadius;
			}
		}

		/// <summary>
		/// Tolerance passed to Curve.Contains when testing the probe point placed beside the
		/// boundary.
		/// </summary>
		private const double PointContainmentTol = 0.1;
		/// <summary>
		/// Used both as the join tolerance and as the fraction of the domain length by which the
		/// flip helpers move t away from ends and kinks.
		/// </summary>
		private const double CurveDomainTol = 0.01;
		/// <summary>
		/// Arc-length advance of a ' ' character before ScaleFactor is applied; also the default
		/// Distance.
		/// </summary>
		private const double SpaceChar = 2.0;
		/// <summary>
		/// Set by Read for archives older than Version2025R2. It is consumed and cleared by the
		/// first successful boundary projection in GetSupportAndCheckFlags.
		/// </summary>
		private bool m_checkReverseCurve = false;
		/// <summary>
		/// Set by Read for archives older than Version2026R1a; it makes the next boundary
		/// resolution convert Flip once and is then cleared.
		/// </summary>
		private bool m_updateFlipMeaning = false;

		/// <summary>
		/// Letters accepted by CleanSizeCode, which also keeps ' ' and '-'.
		/// </summary>
		static List<char> m_sizeCodeChar = new List<char> {
			'a', 'A', 'i', 'I', 'r', 'R', 's', 'S', 'u', 'U', 'v', 'V' };

		/// <summary>
		/// Returns the same list instance, so a caller that edits it changes the filter for every
		/// node.
		/// </summary>
		public static List<char> GetSizeCodeChar()
		{
			return m_sizeCodeChar;
		}

		/// <summary>
		/// Id of the chain curve node used as the support curve instead of the parent; Guid.Empty
		/// keeps the parent curve.
		/// </summary>
		public Guid BoundaryId { get; set; }

		/// <summary>
		/// Starting side for the notches; each '-' in the code toggles it for the characters that
		/// follow.
		/// </summary>
		public bool Flip { get; set; }
		/// <summary>
		/// When set, the code string is laid out in reverse order.
		/// </summary>
		public bool Mirror { get; set; }

		// Parameters - mirroring NotchNode structure
		public double ThisNewWidth { get; set; } = 4;
		public double ThisNewHeight { get; set; } = 4;
		/// <summary>
		/// Arc length from the start of the ungraded parent curve to the centre of the code.
		/// </summary>
		public double Distance { get; set; } = SpaceChar;
		/// <summary>
		/// Multiplies every character's width, height, gap and smoothing radius, and the space
		/// advance.
		/// </summary>
		public double ScaleFactor { get; set; } = 1.0;

		/// <summary>
		/// Distance divided by the ungraded parent length; it is -1 until the first ungraded
		/// evaluation and again after an undo.
		/// </summary>
		private double m_normalDistanceCache = -1;

		// Parameterless constructor required by NodeHistory.Read for Activator.CreateInstance
		public SizeCodeNode() : base(null) { }

		internal SizeCodeNode(RhinoDoc doc) : base(doc) { }

		/// <summary>
		/// Factory method: Create SizeCodeNode and attach to parent
		/// </summary>
		public static SizeCodeNode Create(PatternNode parent, Guid boundId)
		{
			// BoundaryId is assigned before AddChild, so the node is complete by the time the
			// parent holds it.
			SizeCodeNode newNode = new SizeCodeNode(parent.GetDoc());
			newNode.BoundaryId = boundId;

			// Add as child of parent
			parent.AddChild(newNode);

			return newNode;
		}

		/// <summary>
		/// The base call runs first, and this node is then queued so that its own evaluation
		/// happens after the current execution.
		/// </summary>
		protected internal override void ObjectReplaced(RhinoDoc doc, Rhino.DocObjects.RhinoObject oldObject, Rhino.DocObjects.RhinoObject newObject)
		{
			// Cascade evaluation up through the ancestry chain
			base.ObjectReplaced(doc, oldObject, newObject);

			// Enqueue for late evaluation (will cascade to dependents after current execution)
			EnqueueForLateEvaluation();
		}

		/// <summary>
		/// EvaluateNode: Create size code geometry from parent curve
		/// Replaces the size code curve in document
		/// </summary>
		public override bool EvaluateNode(string size = "")
		{
			// Returns false when the parent object or node is missing or when no geometry can be
			// built; children are evaluated only on success.
			RhinoDoc doc = GetDoc();

			// Get parent curve
			RhinoObject parentObj = Utility.FindObject(doc, ParentObjectId);
			if (parentObj == null)
				return false;

			PatternNode parentNode = NodeRegistry.AcquireNode(doc, parentObj);
			if (parentNode == null)
			{
				Logger.Error("Cannot retrieve parent node for size code");
				return false;
			}

			// Parent curve already graded for the requested size.
			Curve parentCurve = parentNode.GetPureCachedCurve(size, false);

			// Create the geometry
			Curve sizeCodeCurve = CreateGeometry(parentCurve, size);
			if (sizeCodeCurve != null)
			{
				// Check if object already exists in document
				RhinoObject existingObj = Utility.FindObject(doc, this.RhinoId);

				// Both checks are needed: a non-empty id whose object has gone from the document
				// takes the add path.
				if (this.RhinoId != Guid.Empty && existingObj != null)
				{
					// Object exists with correct ID (loaded from file) - just replace geometry
					ReplaceCurve(doc, this.RhinoId, sizeCodeCurve, size);
				}
				else
				{
					// Object doesn't exist (new node being created) - need full setup
					Guid oldId = this.RhinoId;

					// Object colour comes from the node itself rather than from its layer.
					ObjectAttributes attr = doc.CreateDefaultAttributes();
					attr.ColorSource = ObjectColorSource.ColorFromObject;
					attr.ObjectColor = this.GetDefaultNodeColor();

					string name = GenerateName();
					attr.Name = name;

					// The previous id is kept before AddCurve assigns a new one, so the parent can
					// swap its stored reference from old to new.
					this.RhinoId = AddCurve(doc, sizeCodeCurve, attr, size);

					// Update parent to point to the NEW id.
					parentNode.ReplaceChild(this, oldId);
				}
			}
			else
			{
				return false;
			}

			EvaluateChildren(doc, size);
			return true;
		}

		/// <summary>
		/// Keeps only admitted characters, so "V-x v" becomes "V- v". sizeCode must not be null,
		/// because its Length is read directly.
		/// </summary>
		private string CleanSizeCode(string sizeCode)
		{
			string cleaned = string.Empty;

			for (int i = 0; i < sizeCode.Length; ++i)
			{
				char value = sizeCode[i];
				if (m_sizeCodeChar.Contains(value) || value == ' ' || value == '-')
					cleaned += value.ToString();
			}

			return cleaned;
		}

		/// <summary>
		/// Create size code geometry from target curve.
		/// Grading: the distance to the size code is re-expressed as a NORMALIZED fraction (0..1) so
		/// the size code stays at the same relative position on the graded boundary.
		/// </summary>
		public Curve CreateGeometry(Curve target, string size = "", bool? flipParam = null)
		{
			// May replace target with the boundary curve and may toggle Flip and Mirror for legacy
			// data, so it runs before the flip value is read.
			Curve theCurve = GetSupportAndCheckFlags(target, size, out var gradedDistance, out var targetLength);
			bool flip = flipParam ?? this.Flip;

			// Build code string
			string originalCode = GetCode(size);
			string code = string.Empty;
			// Mirror reverses the characters, so "VvU" becomes "UvV".
			if (this.Mirror)
			{
				for (int i = originalCode.Length - 1; i >= 0; --i)
					code += originalCode[i];
			}
			else
			{
				code = originalCode;
			}

			// Calculate total code width
			double codeWidth = 0.0;
			Dictionary<char, SizeCodeCharData> dataDict = new Dictionary<char, SizeCodeCharData>();
			for (int i = 0; i < code.Length; ++i)
			{
				if (code[i] == ' ')
				{
					codeWidth += SpaceChar * this.ScaleFactor;
					continue;
				}
				SizeCodeCharData data = NodeSettings.GetSizeCodeData(code[i].ToString());
				if (code[i] == 'i' || code[i] == 'I')
					data.Width *= 0.5;

				double partWidth = (data.Width + 2.0 * data.Gap) * this.ScaleFactor;
				if (!dataDict.ContainsKey(code[i]))
					dataDict.Add(code[i], data);

				codeWidth += partWidth;
			}

			// Check if width is bigger than parent curve
			if (codeWidth > targetLength)
			{
				Logger.Error("Size code width is bigger than parent curve length");
				return null;
			}

			// Normalize distance to stay within parent curve (resolve overhangs)
			double startDistance = gradedDistance - codeWidth * 0.5;
			if (startDistance <= 0.0)
				startDistance = 0.0;
			if (startDistance + codeWidth > targetLength)
				startDistance = targetLength - codeWidth;

			Curve finalCurve = null;
			double nextDistance = startDistance;
			// Holds a curve parameter (the end of the last placed piece), not an arc length.
			double distance = 0;

			// Effective flip state (starts as flip, toggle on '-' to mirror the following notches)
			bool effectiveFlip = flip;

			// Cached once per code: whether notch FlipState = true yields centroid inside parent.
			bool? notchInsideState = null;

			// GEOMETRY processing
			for (int i = 0; i < code.Length; ++i)
			{
				char ch = code[i];

				// Characters not in dataDict, which means only ' ', keep all-zero data.
				SizeCodeCharData data = default;
				if (dataDict.ContainsKey(ch))
					data = dataDict[ch];

				Curve notch = null;
				double localParameter = 0.0;

				// Compute position BEFORE creating notch so sizeCodeFlip can be determined
				switch (ch)
				{
					case ' ':
						// nothing
						break;
					case '-':
						// nothing
						break;
					default:
						// Centre of the character cell in arc length, converted to a curve
						// parameter for the notch.
						double xLoc = (data.Gap + data.Width * 0.5) * this.ScaleFactor;
						theCurve.LengthParameter(nextDistance + xLoc, out localParameter);
						break;
				}

				NotchNode.ShapeType notchType = NotchNode.ShapeType.V;
				switch (ch)
				{
					case '-':
						// A '-' places nothing and does not advance nextDistance; it only changes
						// the side for the characters after it.
						effectiveFlip = !effectiveFlip;
						notch = null;
						break;
					case 'I':
					case 'V':
					case 'i':
					case 'v':
						notchType = NotchNode.ShapeType.V;
						break;
					case 'U':
					case 'u':
						notchType = NotchNode.ShapeType.U;
						break;
					case 'S':
					case 's':
						notchType = NotchNode.ShapeType.Square;
						break;
					case 'A':
					case 'R':
					case 'a':
					case 'r':
						notchType = NotchNode.ShapeType.Arc1;
						break;
					case ' ':
						// A space is a plain piece of the support curve, 1·ScaleFactor long, so it
						// joins like a notch while the cursor advances by SpaceChar·ScaleFactor.
						theCurve.LengthParameter(nextDistance, out double spaceStart);
						theCurve.LengthParameter(nextDistance + 1.0 * this.ScaleFactor, out double spaceEnd);
						notch = theCurve.Trim(spaceStart, spaceEnd);
						break;
					default:
						notch = null;
						break;
				}

				switch (ch)
				{
					case ' ':
						//no notch
						break;
					case '-':
						//reverse
						break;
					default:
						double notchWidth = data.Width * this.ScaleFactor;
						double notchHeight = data.Height * this.ScaleFactor;
						double notchGap = data.Gap * this.ScaleFactor;
						double notchSmooth = data.SmoothRadius * this.ScaleFactor;
						// The smoothing radius is capped by the gap, so smooth 0.8 with gap 0.5
						// becomes 0.5.
						if (notchSmooth != 0)
							notchSmooth = Math.Min(notchSmooth, notchGap);

						// Lazy-compute inside/outside flip once per code (same polyline, same answer).
						if (notchInsideState == null)
							notchInsideState = FromSizeCodeToNotchFlip(theCurve, localParameter, true);

						NotchNode.GeometryData notchData = new NotchNode.GeometryData()
						{
							Shape = notchType,
							SmoothRadius = notchSmooth,
							Width = notchWidth,
							Height = notchHeight,
							IsNormal = true,
							Flip = effectiveFlip ? notchInsideState.Value : !notchInsideState.Value
						};
						notch = NotchNode.CreateGeometry(theCurve, localParameter, notchData);
						break;
				}

				if (notch != null)
				{
					double prevParam = 0.0;
					double parameter = 0.0;
					// For the first piece, both parameters stay 0, and the piece becomes
					// finalCurve directly without a filler.
					if (i != 0)
					{
						prevParam = distance;
						// Filler is the stretch of support curve between the end of the previous
						// piece and the start of this one.
						theCurve.ClosestPoint(notch.PointAtStart, out parameter);
					}

					theCurve.ClosestPoint(notch.PointAtEnd, out distance);

					Curve filler = theCurve.Trim(prevParam, parameter);

					if (code[i] == ' ')
					{
						// Space char
						nextDistance += SpaceChar * ScaleFactor;
					}
					else
					{
						// Not space char
						nextDistance += (data.Width + 2 * data.Gap) * ScaleFactor;
					}

					if (finalCurve == null)
					{
						finalCurve = notch;
					}
					else
					{
						Curve[] joinedCurves;
						if (filler != null)
						{
							joinedCurves = GeometryUtility.JoinCurves(new List<Curve> { finalCurve, filler, notch }
								, CurveDomainTol, false);
						}
						else
						{
							joinedCurves = GeometryUtility.JoinCurves(new List<Curve> { finalCurve, notch }
								, CurveDomainTol, false);
						}
						// The pieces must join into exactly one curve; any other result aborts the
						// whole size code.
						if (joinedCurves == null || joinedCurves.Length != 1)
						{
							Logger.Error("Failed to join patterns of size code");
							return null;
						}

						finalCurve = joinedCurves[0];
					}
				}
			}

			return finalCurve;
		}

		/// <summary>
		/// Serialize other FlipState semantcs into NotchNode FlipState semantic
		/// </summary>
		private bool FromSizeCodeToNotchFlip(Curve boundaryCurve, double t, bool inside)
		{
			// An open curve has no inside, so the requested value is returned unchanged.
			if (!boundaryCurve.IsClosed)
				return inside;

			// Moves t by 1% of the domain off the seam or off a kink so the tangent is well
			// defined. For example, on domain [0,10] a t of 0.05 becomes 0.15.
			double shift = boundaryCurve.Domain.Length * CurveDomainTol;
			if (Math.Abs(t - boundaryCurve.Domain.Min) < shift)
				t += shift;
			else if (Math.Abs(t - boundaryCurve.Domain.Max) < shift)
				t -= shift;
			else if (!boundaryCurve.IsContinuous(Continuity.C1_continuous, t))
				t += shift;

			Point3d curvePt = boundaryCurve.PointAt(t);
			Vector3d tangent = boundaryCurve.TangentAt(t);
			// Rotating the unit tangent by 1.5π about Z points it to the right of the travel
			// direction, one unit from the curve.
			tangent.Rotate(Math.PI * 1.5, Vector3d.ZAxis);
			Point3d checkPoint = curvePt + tangent;

			if (boundaryCurve.Contains(checkPoint, Plane.WorldXY, PointContainmentTol) == PointContainment.Inside)
				return inside;
			else
				return !inside;
		}

		/// <summary>
		/// Normalize sizecode flip to the serialization of the notch FlipState
		/// </summary>
		private bool FromNotchToSizeCodeFlip(Curve boundaryCurve, double t, bool isFlippedNotch)
		{
			// Inverse of FromSizeCodeToNotchFlip: it returns true when the side the old notch flag
			// pointed to lies inside the closed curve.
			if (!boundaryCurve.IsClosed)
				return isFlippedNotch;

			double shift = boundaryCurve.Domain.Length * CurveDomainTol;
			if (Math.Abs(t - boundaryCurve.Domain.Min) < shift)
				t += shift;
			else if (Math.Abs(t - boundaryCurve.Domain.Max) < shift)
				t -= shift;
			else if (!boundaryCurve.IsContinuous(Continuity.C1_continuous, t))
				t += shift;

			Point3d curvePt = boundaryCurve.PointAt(t);
			Vector3d tangent = boundaryCurve.TangentAt(t);
			// A flipped notch probes the right-hand side (1.5π) and an unflipped one probes the
			// left-hand side (0.5π).
			tangent.Rotate(isFlippedNotch ? (Math.PI * 1.5) : (Math.PI * 0.5), Vector3d.ZAxis);
			Point3d checkPoint = curvePt + tangent;

			return boundaryCurve.Contains(checkPoint, Plane.WorldXY, PointContainmentTol) == PointContainment.Inside;
		}

		/// <summary>
		/// Locate the graded boundary support curve and the size-code distance (normalized to
		/// the support's parent-boundary) so grading does not slide the size code onto a
		/// different part of the newly scaled boundary. Distance is computed once and cached,
		/// mirroring the NotchNode.m_normalDistanceCache pattern.
		/// </summary>
		private Curve GetSupportAndCheckFlags(Curve target, string size,
			out double gradedDistance, out double targetLength)
		{
			Curve theCurve = target;
			targetLength = target.GetLength();
			// Only an ungraded call refreshes the fraction. For example, Distance 12 on length 48
			// gives 0.25, and a graded length of 52 then yields 13.
			if (string.IsNullOrEmpty(size))
				m_normalDistanceCache = this.Distance / targetLength;

			gradedDistance = targetLength * m_normalDistanceCache;

			Point3d deltaPoint = target.PointAtLength(gradedDistance);
			target.LengthParameter(gradedDistance, out double parameter);
			var tangent = target.TangentAt(parameter);

			// The point at that length is projected onto the boundary curve. If the projection
			// fails, the target curve and its distances are kept.
			if (BoundaryId != Guid.Empty)
			{
				var boundNode = NodeRegistry.Get<ChainCurveNode>(this.DocId, BoundaryId);
				if (boundNode != null && boundNode.IsValid)
				{
					Curve boundCurve = boundNode.CreateGeometry(null, size, true, ChainCurveNode.Include.Nothing);
					if (!boundCurve.ClosestPoint(deltaPoint, out var boundParameter))
					{
						return theCurve;
					}
					theCurve = boundCurve;

					var boundTangent = boundCurve.TangentAt(boundParameter);
					// Legacy data only: when the boundary runs against the parent, Flip and Mirror
					// are toggled so the code keeps its reading direction. These are persisted
					// values, so the change lasts.
					if (m_checkReverseCurve && tangent * boundTangent < 0)
					{
						Flip = !Flip;
						Mirror = !Mirror;
					}
					m_checkReverseCurve = false;
					if (m_updateFlipMeaning)
					{
						Flip = FromNotchToSizeCodeFlip(boundCurve, boundParameter, Flip);
						m_updateFlipMeaning = false;
					}

					// On the boundary, the distance is re-measured from its start to the projected
					// point, and the length check uses the boundary's full length.
					gradedDistance = theCurve.GetLength(new Interval(theCurve.Domain.Min, boundParameter));
					targetLength = theCurve.GetLength();
				}
			}
			return theCurve;
		}

		/// <summary>
		/// Get code from the gradation table for a specific size
		/// </summary>
		public string GetCode(string size = "")
		{
			// Default pattern if no grading available
			string code = "VvV";

			if (GradeProcessor.ExistsForDocId(DocId))
			{
				GradeProcessor proc = GradeProcessor.FromDocId(DocId);
				if (proc.Table != null)
				{
					// An empty size means the table's sample size.
					string sizeName = string.IsNullOrEmpty(size) ? proc.Table.SampleSizeName : size;
					SizeItem sizeItem = proc.Table.GetSizeItem(sizeName);

					if (sizeItem != null)
					{
						// Remove non admitted chars
						code = CleanSizeCode(sizeItem.Code);
					}

					// Sanity check: if code is empty or invalid, use default
					if (string.IsNullOrEmpty(code))
						code = "VvV";
				}
			}

			return code;
		}

		/// <summary>
		/// Slot order must match Read exactly. The constants 0.0 and 1.0 fill slots that Read
		/// consumes and discards.
		/// </summary>
		protected internal override void Write(IOutputArchive archive, uint version)
		{
			base.Write(archive, version);

			archive.WriteDouble(this.Distance);
			archive.WriteDouble(0.0);
			archive.WriteGuid(this.BoundaryId);

			if (version >= Persistency.VersionBeta)
			{
				archive.WriteBool(this.Flip);
			}

			if (version >= Persistency.Version2018R2)
			{
				archive.WriteDouble(ThisNewWidth);
				archive.WriteDouble(ThisNewHeight);
				archive.WriteBool(this.Mirror);
			}

			if (version >= Persistency.Version2019R0)
			{
				archive.WriteDouble(0.0);
			}

			if (version >= Persistency.Version2019R1)
			{
				archive.WriteDouble(1.0);
			}

			if (version >= Persistency.Version2020R0)
			{
				archive.WriteDouble(this.ScaleFactor);
			}
		}

		/// <summary>
		/// Each version-gated block mirrors Write. The two flags at the end make the next boundary
		/// resolution convert data saved under older conventions.
		/// </summary>
		protected internal override void Read(IInputArchive archive, uint version)
		{
			base.Read(archive, version);

			this.Distance = archive.ReadDouble();
			archive.ReadDouble();
			this.BoundaryId = archive.ReadGuid();

			if (version >= Persistency.VersionBeta)
			{
				this.Flip = archive.ReadBool();
			}

			if (version >= Persistency.Version2018R2)
			{
				this.ThisNewWidth = archive.ReadDouble();
				this.ThisNewHeight = archive.ReadDouble();
				this.Mirror = archive.ReadBool();
			}

			if (version >= Persistency.Version2019R0)
			{
				archive.ReadDouble();
			}

			if (version >= Persistency.Version2019R1)
			{
				archive.ReadDouble();
			}

			if (version >= Persistency.Version2020R0)
			{
				this.ScaleFactor = archive.ReadDouble();
			}

			if (version < Persistency.Version2025R2)
			{
				m_checkReverseCurve = true;
			}

			if (version < Persistency.Version2026R1a)
			{
				m_updateFlipMeaning = true;
			}
		}

		protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
		{
			//Nothing
		}

		/// <summary>
		/// The node is moved only when the old ancestor lists it as a dependent and, if a boundary
		/// is set, the new ancestor holds that boundary.
		/// </summary>
		public bool ReplaceHintAncestor(PatternNode oldAncestor, PatternNode newAncestor)
		{
			if (!oldAncestor.Dependant.Contains(this.RhinoId))
				return false;

			if (this.BoundaryId != Guid.Empty && !newAncestor.Dependant.Contains(this.BoundaryId))
				return false;

			oldAncestor.RemoveDependent(this);
			newAncestor.AddChild(this);
			return true;
		}

		/// <summary>
		/// An id that is already a new id (a value in idMap) counts as resolved. An id that is
		/// neither key nor value makes the result false, but the other id is still remapped.
		/// </summary>
		protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
		{
			//true  : the all old ids are replaced by new ids
			//false : at least an old id cannot be replaced
			bool result = true;

			if (idMap.ContainsKey(this.ParentObjectId))
			{
				this.ParentObjectId = idMap[this.ParentObjectId];
			}
			else if (!idMap.ContainsValue(this.ParentObjectId))
			{
				result = false;
			}

			if (idMap.ContainsKey(this.BoundaryId))
			{
				this.BoundaryId = idMap[this.BoundaryId];
			}
			else if (!idMap.ContainsValue(this.BoundaryId))
			{
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Rejects ancestors that are not this node's parent, an unchanged id, and boundary nodes
		/// as the new parent.
		/// </summary>
		protected override bool ExecuteReplacement(
			PatternNode oldAncestor,
			PatternNode newAncestor,
			ReplacementType type)
		{
			if (oldAncestor.RhinoId != this.ParentObjectId)
				return false;

			if (oldAncestor.RhinoId == newAncestor.RhinoId)
				return false;

			if (newAncestor as BoundaryNode != null)
				return false;

			Curve oldCurve = oldAncestor.GetCachedCurve("");
			Curve newCurve = newAncestor.GetCachedCurve("");

			// A Join rescales the distance to the new curve. When the new curve runs the other
			// way, Flip is toggled to keep the notches on the same side.
			bool resize = type == ReplacementType.Join;
			this.Distance = MathHelper.ReparametrizeDistance(
				this.Distance, oldCurve, newCurve, resize);

			if (!Curve.DoDirectionsMatch(oldCurve, newCurve))
				this.Flip = !this.Flip;

			oldAncestor.RemoveDependent(this);
			newAncestor.AddChild(this);

			// When the new parent lacks this node's boundary, the first BoundaryNode among its
			// dependents gets a hint. The link to the old boundary is dropped from both sides.
			if (!newAncestor.Dependant.Contains(this.BoundaryId))
			{
				BoundaryNode bound = null;
				foreach (var del in newAncestor.Dependant)
				{
					bound = NodeRegistry.Get(DocId, del) as BoundaryNode;
					if (bound != null) break;
				}
				if (bound != null)
				{
					var oldBound = NodeRegistry.Get(DocId, this.BoundaryId) as BoundaryNode;
					if (oldBound != null)
					{
						this.RemoveDependent(oldBound);
						var oldIndex = oldBound.UpNodes.FindIndex(x => x.Get() == this.RhinoId);
						if (oldIndex > -1)
						{
							oldBound.UpNodes.RemoveAt(oldIndex);
						}
					}
					bound.PushHint(this.RhinoId, 0.0);
				}
			}

			return true;
		}

		protected override DependantNode CloneNode()
		{
			// Create already attaches the clone to the same parent. The clone has no boundary, so
			// it follows the parent curve.
			SizeCodeNode sizeCode = SizeCodeNode.Create(
				NodeRegistry.Get(this.DocId, this.ParentObjectId),
				Guid.Empty);
			sizeCode.Distance = Distance;
			sizeCode.ThisNewHeight = ThisNewHeight;
			sizeCode.ThisNewWidth = ThisNewWidth;
			sizeCode.ScaleFactor = this.ScaleFactor;
			sizeCode.Flip = Flip;
			sizeCode.Mirror = Mirror;
			return sizeCode;
		}

		protected override System.Drawing.Color ExtractNodeColor()
		{
			return NodeSettings.BoundaryColor;
		}

		protected internal override string GenerateName()
		{
			// The progressive id is assigned on first use, giving names such as "size code (3)" in
			// the current language.
			if (ProgressiveId == -1)
				SetProgressiveId();
			return I18n.Tr("size code") + " (" + ProgressiveId.ToString() + ")";
		}

		public override Curve GetFullCurve()
		{
			return null;
		}

		protected internal override bool FillWithPreview(
			ref Dictionary<Guid, Curve> previewDict)
		{
			// Builds ungraded geometry from the parent's preview curve; the stored entry is null
			// if geometry creation fails.
			if (previewDict.ContainsKey(this.ParentObjectId))
			{
				previewDict[this.RhinoId] = CreateGeometry(
					previewDict[this.ParentObjectId], "");
				return true;
			}
			else
				return false;
		}

		public override NodeSemantic GetNodeSemantic()
		{
			return NodeSemantic.SizeCode;
		}

		protected override void OnUndo()
		{
			// Forces the next ungraded evaluation to recompute the distance fraction from the
			// restored Distance.
			m_normalDistanceCache = -1;
		}

		public override NodePropertyCollection GetNodeProperties()
		{
			return new SizeCodeNodeProperties();
		}

		// Inner class: Property Collection
		private class SizeCodeNodeProperties : NodePropertyCollection
		{
			internal SizeCodeNodeProperties()
			{
				this.CanFlip = true;
				var category = I18n.Tr("Size Code");
				TranslateProperty(
					nameof(ScaleFactor),
					I18n.Tr(nameof(ScaleFactor)),
					category);
			}

			private SizeCodeNode GetSizeCodeNode() => Nodes[0] as SizeCodeNode;

			[Category("SizeCode")]
			[DisplayName("ScaleFactor")]
			public double ScaleFactor
			{
				// The getter shows the first selected node, while the setter takes a snapshot and
				// then writes to every selected node.
				get => GetSizeCodeNode().ScaleFactor;
				set
				{
					StoreSnapshots();
					foreach (var n in Nodes)
					{
						(n as SizeCodeNode).ScaleFactor = value;
					}
				}
			}

			/// <summary>
			/// Toggles each node separately, so a mixed selection stays mixed, with every node
			/// inverted.
			/// </summary>
			public override void Flip()
			{
				StoreSnapshots();
				foreach (var n in Nodes)
				{
					var nn = n as SizeCodeNode;
					nn.Flip = !nn.Flip;
				}
			}
		}
	}
}
