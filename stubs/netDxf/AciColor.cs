// Replacement of the netDxf library: the AutoCAD Color Index colour (netDxf.AciColor), the members the project calls.
using System;
using System.Drawing;

namespace netDxf
{
    /// <summary>
    /// A colour given by its AutoCAD Color Index (1 to 255; 0 is ByBlock, 256 is ByLayer), or by
    /// an RGB true colour that keeps the nearest index as well.
    /// </summary>
    public class AciColor
    {
        private static readonly byte[,] s_palette = BuildPalette();

        private short index;
        private byte r;
        private byte g;
        private byte b;
        private bool useTrueColor;

        /// <summary>
        /// A true colour. Index becomes the palette entry nearest to it.
        /// </summary>
        public AciColor(Color color)
        {
            this.r = color.R;
            this.g = color.G;
            this.b = color.B;
            this.index = NearestIndex(this.r, this.g, this.b);
            this.useTrueColor = true;
        }

        private AciColor(short index)
        {
            this.Index = index;
        }

        public static AciColor ByLayer
        {
            get { return new AciColor(256); }
        }

        internal static AciColor ByBlock
        {
            get { return new AciColor(0); }
        }

        public static AciColor Red
        {
            get { return new AciColor(1); }
        }

        public static AciColor Yellow
        {
            get { return new AciColor(2); }
        }

        public static AciColor Green
        {
            get { return new AciColor(3); }
        }

        public static AciColor Cyan
        {
            get { return new AciColor(4); }
        }

        public static AciColor Blue
        {
            get { return new AciColor(5); }
        }

        public static AciColor Magenta
        {
            get { return new AciColor(6); }
        }

        /// <summary>Index 7: white on a dark background, black on a light one.</summary>
        public static AciColor Default
        {
            get { return new AciColor(7); }
        }

        public static AciColor DarkGray
        {
            get { return new AciColor(8); }
        }

        public static AciColor LightGray
        {
            get { return new AciColor(9); }
        }

        public byte R
        {
            get { return this.r; }
        }

        public byte G
        {
            get { return this.g; }
        }

        public byte B
        {
            get { return this.b; }
        }

        /// <summary>
        /// The colour index, 0 (ByBlock) to 256 (ByLayer). Setting it takes the palette colour and
        /// drops any true colour.
        /// </summary>
        public short Index
        {
            get { return this.index; }
            set
            {
                if (value < 0 || value > 256)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The ACI index must be between 0 and 256.");
                }
                this.index = value;
                this.useTrueColor = false;
                if (value >= 1 && value <= 255)
                {
                    this.r = s_palette[value, 0];
                    this.g = s_palette[value, 1];
                    this.b = s_palette[value, 2];
                }
                else
                {
                    this.r = this.g = this.b = 0;
                }
            }
        }

        internal bool IsByLayer
        {
            get { return !this.useTrueColor && this.index == 256; }
        }

        internal bool UseTrueColor
        {
            get { return this.useTrueColor; }
        }

        /// <summary>The RGB value as written in group 420 (0x00RRGGBB).</summary>
        internal int TrueColorValue
        {
            get { return (this.r << 16) | (this.g << 8) | this.b; }
        }

        public static AciColor FromCadIndex(short index)
        {
            return new AciColor(index);
        }

        internal static AciColor FromTrueColorValue(int rgb)
        {
            return new AciColor(Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF));
        }

        /// <summary>
        /// The colour as a System.Drawing colour. ByLayer and ByBlock have no colour of their own
        /// and give white.
        /// </summary>
        public Color ToColor()
        {
            if (!this.useTrueColor && (this.index < 1 || this.index > 255))
            {
                return Color.White;
            }
            return Color.FromArgb(this.r, this.g, this.b);
        }

        public override string ToString()
        {
            if (this.useTrueColor)
            {
                return string.Format("{0},{1},{2}", this.r, this.g, this.b);
            }
            if (this.index == 0)
            {
                return "ByBlock";
            }
            return this.index == 256 ? "ByLayer" : this.index.ToString();
        }

        private static short NearestIndex(byte r, byte g, byte b)
        {
            short best = 7;
            int bestDistance = int.MaxValue;
            for (short i = 1; i <= 255; i++)
            {
                int dr = s_palette[i, 0] - r;
                int dg = s_palette[i, 1] - g;
                int db = s_palette[i, 2] - b;
                int distance = dr * dr + dg * dg + db * db;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// The standard ACI palette: 1-9 the named colours, 10-249 twenty-four hues in steps of 15
        /// degrees, each in five shades (even index full colour, odd index half-saturated),
        /// 250-255 a grey ramp.
        /// </summary>
        private static byte[,] BuildPalette()
        {
            var palette = new byte[256, 3];
            int[,] named =
            {
                { 0, 0, 0 }, { 255, 0, 0 }, { 255, 255, 0 }, { 0, 255, 0 }, { 0, 255, 255 },
                { 0, 0, 255 }, { 255, 0, 255 }, { 255, 255, 255 }, { 128, 128, 128 }, { 192, 192, 192 }
            };
            for (int i = 0; i < 10; i++)
            {
                for (int c = 0; c < 3; c++)
                {
                    palette[i, c] = (byte)named[i, c];
                }
            }

            int[] shades = { 255, 204, 153, 127, 76 };
            for (int i = 10; i < 250; i++)
            {
                int hue = i / 10 - 1;              // 0..23, 15 degrees each
                int shade = (i % 10) / 2;          // 0..4
                bool pastel = (i % 2) == 1;
                int max = shades[shade];
                int min = pastel ? max / 2 : 0;
                double[] rgb = HueRamp(hue);
                for (int c = 0; c < 3; c++)
                {
                    palette[i, c] = (byte)Math.Floor(min + (max - min) * rgb[c]);
                }
            }

            int[] greys = { 51, 91, 132, 173, 214, 255 };
            for (int i = 250; i < 256; i++)
            {
                palette[i, 0] = palette[i, 1] = palette[i, 2] = (byte)greys[i - 250];
            }
            return palette;
        }

        /// <summary>The fraction (0..1) of each RGB component for hue step h of 24.</summary>
        private static double[] HueRamp(int h)
        {
            double f = (h % 4) / 4.0;
            switch (h / 4)
            {
                case 0: return new[] { 1.0, f, 0.0 };        // red to yellow
                case 1: return new[] { 1.0 - f, 1.0, 0.0 };  // yellow to green
                case 2: return new[] { 0.0, 1.0, f };        // green to cyan
                case 3: return new[] { 0.0, 1.0 - f, 1.0 };  // cyan to blue
                case 4: return new[] { f, 0.0, 1.0 };        // blue to magenta
                default: return new[] { 1.0, 0.0, 1.0 - f }; // magenta to red
            }
        }
    }
}
