/*
 * Carries the settings for drawing a part thumbnail: the square side in pixels, rotation, which
 * marks to draw, color modes, an optional override box and the background color. When no
 * background color is given, both constructors use the viewport background color from the
 * application appearance settings.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System.Drawing;
using System.Drawing.Imaging;

namespace IxdeTo.Parts
{
    public class PartThumbnailOptions
    {
		public enum Mark
		{
			None,
			Printboxes,
			Processings
		}

		public int Side;        // side of the default (square) thumbnail image
		public double Rotation;
		public Mark Marks;
        public bool Monochrome;
        public Rhino.Geometry.BoundingBox OverrideBox = BoundingBox.Empty;
        public bool AdaptColor; // Use color that's visible on a specified background color
		public bool DrawProcessings;
		public Color BackgroundColor;  // Color to use for drawing outside rect.

		public PartThumbnailOptions()
		{
			Side = 100;
			Rotation = -1;
			Marks = Mark.None;
            Monochrome = false;
            AdaptColor = false;
			DrawProcessings = false;
            BackgroundColor = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor;
		}

		public PartThumbnailOptions(
			int side,
			double rotation = -1.0,
			Mark marks = Mark.None,
            bool monochrome = false,
            bool drawProc = false,
            Color? bgColor = null,
            bool adaptColors = false)
		{
			Side = side;
			Rotation = rotation;
			Marks = marks;
            Monochrome = monochrome;
            AdaptColor = adaptColors;
			DrawProcessings = drawProc;
            // A null bgColor means none was given, so the current viewport background is read at
            // construction time; later changes to that setting do not update this field.
            BackgroundColor = bgColor.HasValue? bgColor.Value : Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor;
		}

    }
}
