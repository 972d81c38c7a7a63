// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using Microsoft.Xna.Framework;

namespace Phantom.Misc
{
    /// <summary>
    /// Small helpers on random numbers, colours, angles, vectors and line segments.
    /// </summary>
    public static class PhantomUtils
    {
        /// <summary>
        /// A uniform random float in [0, 1).
        /// </summary>
        public static float NextFloat(this Random random)
        {
            return (float)random.NextDouble();
        }

        /// <summary>
        /// A random unit vector (uniform direction).
        /// </summary>
        public static Vector2 NextVector2(this Random random)
        {
            return FromAngle(random.NextFloat() * MathHelper.TwoPi);
        }

        /// <summary>
        /// 0xRRGGBB, fully opaque.
        /// </summary>
        public static Color ToColor(int rgb)
        {
            return new Color((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF, 0xFF);
        }

        /// <summary>
        /// 0xAARRGGBB.
        /// </summary>
        public static Color ToColor(uint argb)
        {
            return new Color((int)((argb >> 16) & 0xFF), (int)((argb >> 8) & 0xFF), (int)(argb & 0xFF), (int)((argb >> 24) & 0xFF));
        }

        /// <summary>
        /// The unit vector pointing at the given angle (radians).
        /// </summary>
        public static Vector2 FromAngle(float angle)
        {
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        /// <summary>
        /// The angle of a vector in radians (the inverse of FromAngle).
        /// </summary>
        public static float Angle(this Vector2 v)
        {
            return (float)Math.Atan2(v.Y, v.X);
        }

        /// <summary>
        /// The signed turn from angle a to angle b, wrapped into (-pi, pi].
        /// </summary>
        public static float AngleDifference(this float a, float b)
        {
            float d = (b - a) % MathHelper.TwoPi;
            if (d > MathHelper.Pi)
                d -= MathHelper.TwoPi;
            else if (d <= -MathHelper.Pi)
                d += MathHelper.TwoPi;
            return d;
        }

        /// <summary>
        /// The vector normalized; a zero vector stays zero.
        /// </summary>
        public static Vector2 SafeNormalize(this Vector2 v)
        {
            float length = v.Length();
            if (length > 0)
                return v / length;
            return Vector2.Zero;
        }

        /// <summary>
        /// A normalized copy of the vector.
        /// </summary>
        public static Vector2 Normalized(this Vector2 v)
        {
            return Vector2.Normalize(v);
        }

        /// <summary>
        /// The vector rotated by the given angle (radians).
        /// </summary>
        public static Vector2 RotateBy(this Vector2 v, float angle)
        {
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        }

        /// <summary>
        /// The vector turned a quarter to the left: (-y, x).
        /// </summary>
        public static Vector2 LeftPerproduct(this Vector2 v)
        {
            return new Vector2(-v.Y, v.X);
        }

        /// <summary>
        /// A random unit vector in 3D (uniform on the sphere).
        /// </summary>
        public static Vector3 GetRandom()
        {
            float z = Phantom.Core.PhantomGame.Randy.NextFloat() * 2 - 1;
            float r = (float)Math.Sqrt(1 - z * z);
            Vector2 xy = Phantom.Core.PhantomGame.Randy.NextVector2() * r;
            return new Vector3(xy.X, xy.Y, z);
        }

        /// <summary>
        /// Drops the Z component.
        /// </summary>
        public static Vector2 Flatten(Vector3 v)
        {
            return new Vector2(v.X, v.Y);
        }

        /// <summary>
        /// A random element of the array.
        /// </summary>
        public static T Choice<T>(T[] options)
        {
            return options[Phantom.Core.PhantomGame.Randy.Next(options.Length)];
        }

        /// <summary>
        /// Intersection of the segments a1-a2 and b1-b2; true (and the point) if they cross.
        /// </summary>
        public static bool GetIntersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, ref Vector2 intersection)
        {
            Vector2 r = a2 - a1;
            Vector2 s = b2 - b1;
            float denominator = r.X * s.Y - r.Y * s.X;
            if (denominator == 0)
                return false;
            Vector2 d = b1 - a1;
            float t = (d.X * s.Y - d.Y * s.X) / denominator;
            float u = (d.X * r.Y - d.Y * r.X) / denominator;
            if (t < 0 || t > 1 || u < 0 || u > 1)
                return false;
            intersection = a1 + r * t;
            return true;
        }

        /// <summary>
        /// True if the segments a1-a2 and b1-b2 cross.
        /// </summary>
        public static bool HasIntersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
        {
            Vector2 intersection = Vector2.Zero;
            return GetIntersection(a1, a2, b1, b2, ref intersection);
        }

        /// <summary>
        /// The point of the segment a-b closest to p.
        /// </summary>
        public static Vector2 ClosestPointOnLine(Vector2 a, Vector2 b, Vector2 p)
        {
            Vector2 ab = b - a;
            float lengthSquared = ab.LengthSquared();
            if (lengthSquared == 0)
                return a;
            float t = MathHelper.Clamp(Vector2.Dot(p - a, ab) / lengthSquared, 0, 1);
            return a + ab * t;
        }
    }
}
