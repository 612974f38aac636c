using System;

namespace SpangledSaver
{
    internal struct V3
    {
        public float X, Y, Z;

        public V3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public V3 Norm { get { return this * (1 / Len); } }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }

        public static V3 Cross(V3 a, V3 b)
        {
            return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
    }

    /// <summary>Unit quaternion; Choreo.Rot relies on it staying normalised.</summary>
    internal struct Q
    {
        public float X, Y, Z, W;

        public static readonly Q Id = new Q { W = 1 };

        // The axis need not be unit length: callers pass axes such as (0.3, 1, 0.1).
        public static Q Axis(V3 axis, float angle)
        {
            V3 a = axis.Norm * (float)Math.Sin(angle / 2);
            return new Q { X = a.X, Y = a.Y, Z = a.Z, W = (float)Math.Cos(angle / 2) };
        }

        // Hamilton product: rotates by b, then by a
        public static Q operator *(Q a, Q b)
        {
            return new Q
            {
                X = a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                Y = a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                Z = a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                W = a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z
            };
        }

        /// <summary>Spherical blend a → b along the shorter arc.</summary>
        public static Q Slerp(Q a, Q b, float t)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            float sb = 1;
            if (d < 0)
            {
                d = -d;
                sb = -1;
            }

            // nearly equal rotations keep the linear blend, which is renormalised below
            float wa = 1 - t, wb = t;
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                wa = (float)(Math.Sin((1 - t) * th) / s);
                wb = (float)(Math.Sin(t * th) / s);
            }

            wb *= sb;
            Q o = new Q
            {
                X = wa * a.X + wb * b.X, Y = wa * a.Y + wb * b.Y,
                Z = wa * a.Z + wb * b.Z, W = wa * a.W + wb * b.W
            };
            float l = 1 / (float)Math.Sqrt(o.X * o.X + o.Y * o.Y + o.Z * o.Z + o.W * o.W);
            return new Q { X = o.X * l, Y = o.Y * l, Z = o.Z * l, W = o.W * l };
        }
    }

    internal struct Pose
    {
        public V3 P;
        public Q R;
        public float S, Glow, Calm, A, Tint;
    }

    /// <summary>
    /// Closed uniform Catmull-Rom spline through (x, y) pairs; u is in turns and point k sits at
    /// u = k/count. Points come back scaled, then shifted by dy, on the plane z = 0.
    /// </summary>
    internal class Curve
    {
        readonly float[] xy;
        readonly float scale, dy;

        public Curve(float[] xy, float scale, float dy)
        {
            this.xy = xy;
            this.scale = scale;
            this.dy = dy;
        }

        public V3 At(float u)
        {
            int n = xy.Length / 2;
            float f = (u - (float)Math.Floor(u)) * n;
            int k = (int)Math.Floor(f);
            float t = f - k, t2 = t * t, t3 = t2 * t;
            float x = 0, y = 0;
            // Catmull-Rom weights of points k-1, k, k+1, k+2
            float[] w =
            {
                (-t3 + 2 * t2 - t) / 2, (3 * t3 - 5 * t2 + 2) / 2,
                (-3 * t3 + 4 * t2 + t) / 2, (t3 - t2) / 2
            };
            for (int j = 0; j < 4; j++)
            {
                int p = ((k - 1 + j) % n + n) % n;
                x += w[j] * xy[2 * p];
                y += w[j] * xy[2 * p + 1];
            }

            return new V3(x * scale, y * scale + dy, 0);
        }
    }
}
