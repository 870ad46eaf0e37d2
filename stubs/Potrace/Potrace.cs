// Replacement of the Potrace bitmap tracer (C# port): BitMapToBinary and potrace_trace as the code calls
// them. This one follows the boundary of the black pixels and returns it as straight segments (no curve fitting).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public static class Potrace
{
    public enum CurveKind
    {
        Line,
        POTRACE_CURVETO
    }

    /// <summary>
    /// A point in bitmap coordinates: x to the right, y downward, in pixels.
    /// </summary>
    public struct dPoint
    {
        public double x;
        public double y;

        public dPoint(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// One segment from A to B. For a line the control points lie on it at one and two thirds.
    /// </summary>
    public class Curve
    {
        public CurveKind Kind;
        public dPoint A;
        public dPoint ControlPointA;
        public dPoint ControlPointB;
        public dPoint B;

        public Curve(CurveKind kind, dPoint a, dPoint controlPointA, dPoint controlPointB, dPoint b)
        {
            Kind = kind;
            A = a;
            ControlPointA = controlPointA;
            ControlPointB = controlPointB;
            B = b;
        }
    }

    /// <summary>
    /// True for each pixel darker than the threshold (0..255, on the mean of R, G and B); the
    /// array is indexed [x, y].
    /// </summary>
    public static bool[,] BitMapToBinary(Bitmap bitmap, int treshold)
    {
        int width = bitmap.Width;
        int height = bitmap.Height;
        var result = new bool[width, height];
        // The pixels are read as 32-bit BGRA rows, whatever the bitmap's own format.
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[width * 4];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                for (int x = 0; x < width; x++)
                {
                    int i = 4 * x;
                    // A transparent pixel counts as white.
                    int gray = row[i + 3] == 0 ? 255 : (row[i] + row[i + 1] + row[i + 2]) / 3;
                    result[x, y] = gray < treshold;
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return result;
    }

    // Directions on the pixel-corner grid, clockwise on screen (y downward).
    private const int Right = 0, Down = 1, Left = 2, Up = 3;
    private static readonly int[] s_dx = { 1, 0, -1, 0 };
    private static readonly int[] s_dy = { 0, 1, 0, -1 };

    /// <summary>
    /// Traces every boundary between black (true) and white pixels (outside the bitmap is white).
    /// Each closed outline is added to listOfCurveArrays as an ArrayList holding one Curve[] of
    /// line segments between pixel corners; outer outlines run clockwise on screen, holes the
    /// other way.
    /// </summary>
    public static void potrace_trace(bool[,] bm, ArrayList listOfCurveArrays)
    {
        int w = bm.GetLength(0);
        int h = bm.GetLength(1);
        int stride = w + 1;
        // Bit d of edges[v] set: an unused boundary edge leaves corner v in direction d.
        var edges = new byte[(w + 1) * (h + 1)];

        Func<int, int, bool> black = (x, y) => x >= 0 && y >= 0 && x < w && y < h && bm[x, y];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                if (!bm[x, y])
                {
                    continue;
                }
                if (!black(x, y - 1))
                {
                    edges[y * stride + x] |= 1 << Right;
                }
                if (!black(x + 1, y))
                {
                    edges[y * stride + x + 1] |= 1 << Down;
                }
                if (!black(x, y + 1))
                {
                    edges[(y + 1) * stride + x + 1] |= 1 << Left;
                }
                if (!black(x - 1, y))
                {
                    edges[(y + 1) * stride + x] |= 1 << Up;
                }
            }
        }

        var all = (byte[])edges.Clone();
        for (int start = 0; start < edges.Length; start++)
        {
            while (edges[start] != 0)
            {
                List<dPoint> corners = TraceLoop(edges, all, stride, start);
                if (corners.Count < 3)
                {
                    continue;
                }
                var curves = new Curve[corners.Count];
                for (int i = 0; i < corners.Count; i++)
                {
                    dPoint a = corners[i];
                    dPoint b = corners[(i + 1) % corners.Count];
                    curves[i] = new Curve(CurveKind.Line, a,
                        new dPoint(a.x + (b.x - a.x) / 3.0, a.y + (b.y - a.y) / 3.0),
                        new dPoint(a.x + 2.0 * (b.x - a.x) / 3.0, a.y + 2.0 * (b.y - a.y) / 3.0),
                        b);
                }
                var path = new ArrayList();
                path.Add(curves);
                listOfCurveArrays.Add(path);
            }
        }
    }

    // Follows the edges from corner start until the loop closes, using them up. At a corner
    // where two black pixels touch diagonally it turns right, so those pixels stay apart; that
    // rule sends each arriving edge to exactly one leaving edge, so every loop closes on its
    // first edge. Returns the corners where the direction changes.
    private static List<dPoint> TraceLoop(byte[] edges, byte[] all, int stride, int start)
    {
        var corners = new List<dPoint>();
        int v = start;
        int dir = FirstDirection(edges[v]);
        int firstDir = dir;
        int prevDir = -1;
        while (true)
        {
            edges[v] &= (byte)~(1 << dir);
            if (dir != prevDir)
            {
                corners.Add(new dPoint(v % stride, v / stride));
            }
            prevDir = dir;
            v += s_dx[dir] + s_dy[dir] * stride;

            int options = all[v];
            int right = (dir + 1) % 4;
            int left = (dir + 3) % 4;
            if ((options & (1 << right)) != 0)
            {
                dir = right;
            }
            else if ((options & (1 << dir)) != 0)
            {
            }
            else
            {
                dir = left;
            }
            if ((edges[v] & (1 << dir)) == 0)
            {
                // Back on an edge already taken: the loop is closed.
                break;
            }
        }

        // The first corner is not a real corner when the loop enters it going the same way.
        if (corners.Count > 1 && prevDir == firstDir)
        {
            corners.RemoveAt(0);
        }
        return corners;
    }

    private static int FirstDirection(int bits)
    {
        for (int d = 0; d < 4; d++)
        {
            if ((bits & (1 << d)) != 0)
            {
                return d;
            }
        }
        return -1;
    }
}
