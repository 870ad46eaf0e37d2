using System;
using IxdeTo;
using Rhino;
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
	/// One grip on an edited curve. Deleted grips stay in their lists but are skipped by
	/// ActiveGrips and drawing.
	/// </summary>
	public class BaseCurveGrip : CustomGripObject
	{
		internal bool Deleted { get; set; }
		/// <summary>
		/// The curve parameter at the grip when it was created.
		/// </summary>
		internal double T { get; set; }

		internal void Draw(DisplayPipeline display, System.Drawing.Color previewColor)
		{
			// Selected grips are drawn fully in the preview colour. Unselected grips are drawn
			// white with a black outline.
			var fillColor = IsSelected(false) > 0 ? previewColor : System.Drawing.Color.White;
			var outlineColor = IsSelected(false) > 0 ? previewColor : System.Drawing.Color.Black;

			if (Style == GripStyle.Interpolate)
				display.DrawPoint(CurrentLocation, PointStyle.RoundControlPoint, outlineColor, fillColor, 3f, 2f, 3f, 0f,
					true, true);
			else
				display.DrawPoint(CurrentLocation, PointStyle.ControlPoint, outlineColor, fillColor, 3f, 2f, 3f, 0f,
					true, true);
		}

		// Is the grip for Curve control vertex or a base curve point?
		internal GripStyle Style { get; set; } = GripStyle.Interpolate;

		// Which of the curves if the curve is split into multiple curves?
		internal int CurveIndex { get; set; } = -1;

		// Index of the control vertex on the nurbs 
		internal int ControlPointIdx { get; set; } = -1;
	}
}
