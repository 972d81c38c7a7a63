// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework;

namespace Phantom.Misc
{
    /// <summary>
    /// The projective transformation (homography) that maps the four corners of one quad onto those of another.
    /// </summary>
    public class QuadToQuadMatrix
    {
        private double[] m;

        public QuadToQuadMatrix(Vector2[] source, Vector2[] destination)
        {
            m = Multiply(SquareToQuad(destination), Invert(SquareToQuad(source)));
        }

        /// <summary>
        /// Maps a point of the source quad's plane into the destination quad's plane.
        /// </summary>
        public Vector2 TransfromVector(Vector2 v)
        {
            double x = m[0] * v.X + m[1] * v.Y + m[2];
            double y = m[3] * v.X + m[4] * v.Y + m[5];
            double w = m[6] * v.X + m[7] * v.Y + m[8];
            return new Vector2((float)(x / w), (float)(y / w));
        }

        // Maps the unit square (0,0) (1,0) (1,1) (0,1) onto the quad q[0..3] (Heckbert's closed form); row-major 3x3.
        private static double[] SquareToQuad(Vector2[] q)
        {
            double x0 = q[0].X, y0 = q[0].Y, x1 = q[1].X, y1 = q[1].Y;
            double x2 = q[2].X, y2 = q[2].Y, x3 = q[3].X, y3 = q[3].Y;
            double sx = x0 - x1 + x2 - x3;
            double sy = y0 - y1 + y2 - y3;
            double g = 0, h = 0;
            if (sx != 0 || sy != 0)
            {
                double dx1 = x1 - x2, dx2 = x3 - x2, dy1 = y1 - y2, dy2 = y3 - y2;
                double d = dx1 * dy2 - dx2 * dy1;
                g = (sx * dy2 - dx2 * sy) / d;
                h = (dx1 * sy - sx * dy1) / d;
            }
            return new double[]
            {
                x1 - x0 + g * x1, x3 - x0 + h * x3, x0,
                y1 - y0 + g * y1, y3 - y0 + h * y3, y0,
                g, h, 1
            };
        }

        private static double[] Multiply(double[] a, double[] b)
        {
            double[] r = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
            return r;
        }

        private static double[] Invert(double[] a)
        {
            double c0 = a[4] * a[8] - a[5] * a[7];
            double c1 = a[5] * a[6] - a[3] * a[8];
            double c2 = a[3] * a[7] - a[4] * a[6];
            double det = a[0] * c0 + a[1] * c1 + a[2] * c2;
            return new double[]
            {
                c0 / det, (a[2] * a[7] - a[1] * a[8]) / det, (a[1] * a[5] - a[2] * a[4]) / det,
                c1 / det, (a[0] * a[8] - a[2] * a[6]) / det, (a[2] * a[3] - a[0] * a[5]) / det,
                c2 / det, (a[1] * a[6] - a[0] * a[7]) / det, (a[0] * a[4] - a[1] * a[3]) / det
            };
        }
    }
}
