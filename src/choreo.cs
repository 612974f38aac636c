/*
 * Computes, for each frame, the position, rotation, size, glow and per-kind animation values of a
 * field of star shapes cycling through three scenes. Evaluate asks Timeline for the current scene,
 * its local time and how far the transition to the next scene has gone. Scene fills pose buffer A,
 * and during a transition also B, with Sky, Finale or Glory poses. Evaluate then cross-fades B
 * into A per star, and Finish adds per-star spin and kind-specific motion in place. Ensure grows
 * A, B and Kind together, so they share indexing, and A is handed back to the caller and refilled
 * every frame.
 */
using System;

namespace SpangledSaver
{
    internal class Choreo
    {
        // ---- kinds ----
        public const int KINDS = 10;          // 9 stars + ribbon
        /// <summary>
        /// Size factor per kind index; KindSize reads it unchecked, so k must be in 0..KINDS-1.
        /// </summary>
        static readonly float[] KSIZE =
            { 1.20f, 1.20f, 1.25f, 1.35f, 0.95f, 1.25f, 0.80f, 1.05f, 1.05f, 0.95f };
        /// <summary>
        /// Selection weights per kind, summing to 1.00; PickKind walks their running total.
        /// </summary>
        static readonly float[] KWEIGHT =
            { 0.11f, 0.12f, 0.12f, 0.12f, 0.09f, 0.10f, 0.10f, 0.08f, 0.08f, 0.08f };
        public float KindSize(int k) { return KSIZE[k]; }

        public float Aspect;
        /// <summary>
        /// Larger dens widens grid spacing in every scene and shrinks sizes through the 0.105f /
        /// dens terms; sceneLen is seconds per scene, whose last TRANS seconds form the blend
        /// window.
        /// </summary>
        readonly float dens, sceneLen;

        // pooled pose buffers scene renderers write into
        Pose[] A = new Pose[0], B = new Pose[0];
        /// <summary>
        /// Parallel to A and B: Kind[i] is the kind of star i in every scene, so a star keeps its
        /// kind across scene changes.
        /// </summary>
        public int[] Kind = new int[0];

        /// <summary>
        /// BuildCurves fills a static curve once, so later instances reuse the one built first.
        /// </summary>
        public Choreo(float aspect, Settings st)
        {
            Aspect = aspect;
            dens = st.DensityScale;
            sceneLen = st.SceneSeconds;
            BuildCurves();
        }

        /// <summary>
        /// Same (i, salt) always gives the same value; different salts give unrelated streams, so
        /// each feature below uses its own salt.
        /// </summary>
        public static float Hash(int i, int salt)
        {
            // 1-D hash in [0,1)
            double s = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
            // Taking away the floor keeps the fractional part in [0,1) even when the sine product
            // is negative.
            return (float)(s - Math.Floor(s));
        }

        /// <summary>
        /// Clamps to [0,1] then applies 3x² - 2x³; for example 0.25 gives 0.15625 and 0.5 gives
        /// 0.5.
        /// </summary>
        static float Smooth(float x)
        {
            x = Math.Max(0f, Math.Min(1f, x));
            return x * x * (3 - 2 * x);
        }

        static float Sin(double x)
        {
            return (float)Math.Sin(x);
        }

        static float Cos(double x)
        {
            return (float)Math.Cos(x);
        }

        static float Mod(float x, float m)
        {
            // C# % keeps the dividend's sign, so a negative remainder is shifted up: Mod(-1, 2.2)
            // = 1.2.
            float r = x % m;
            return r < 0 ? r + m : r;
        }

        // Music-box pluck: fast rise then slow exponential decay.
        static float Env(float x)
        {
            // Rises to full over 0.05 s, then decays with a 0.3 s time constant; at x = 0.05 it is
            // about 0.85.
            if (x < 0) return 0f;
            return Smooth(x / 0.05f) * (float)Math.Exp(-x / 0.3f);
        }

        /// <summary>
        /// Beat period in seconds; SceneSky also uses it as the spatial frequency of its row
        /// ripple.
        /// </summary>
        public const float BOOM = 2.2f;
        
        // A music box attacks more than it resonates: a hard keystrike, a soft
        // upper partial, then nothing until the next key.
        public static float Beat(float t)
        {
            // loc lies in [0, BOOM), and the weaker second pluck lands exactly halfway, at 1.1 s.
            float loc = Mod(t, BOOM);
            return Env(loc) + 0.55f * Env(loc - 1.1f);
        }

        /// <summary>
        /// With h = 0.25 the running total goes 0.11, 0.23, 0.35, so kind 2 is returned.
        /// </summary>
        static int PickKind(float h)
        {
            float c = 0;
            for (int k = 0; k < KINDS; k++)
            {
                c += KWEIGHT[k];
                if (h < c) return k;
            }

            // Reached only if float rounding leaves the running total at or below h.
            return KINDS - 1;
        }

        /// <summary>
        /// Grows by at least doubling, so repeated small increases do not resize every frame. Kind
        /// entries already set are kept, and a new entry i gets PickKind(Hash(i, 1)), the same kind
        /// whatever order the growth happened in.
        /// </summary>
        void Ensure(int n)
        {
            if (A.Length >= n) return;
            int m = Math.Max(n, A.Length * 2);
            Array.Resize(ref A, m);
            Array.Resize(ref B, m);
            int old = Kind.Length;
            Array.Resize(ref Kind, m);
            for (int i = old; i < m; i++) Kind[i] = PickKind(Hash(i, 1));
            Kind[0] = 0; // the first star is always a plain star
        }

        // ======== scene schedule ========
        const float TRANS = 4.5f;

        /// <summary>t → (scene index, local time, blend 0..1 toward next).</summary>
        public void Timeline(double t, out int scene, out float local, out float blend)
        {
            // With sceneLen 30 and t = 88: q ≈ 2.93, scene 2, local 28; that is past 25.5, so
            // blend = Smooth(2.5 / 4.5) ≈ 0.58.
            float sl = sceneLen;
            double q = t / sl;
            scene = (int)Math.Floor(q) % 3;
            local = (float)(t - Math.Floor(q) * sl);
            blend = local > sl - TRANS ? Smooth((local - (sl - TRANS)) / TRANS) : 0;
        }

        // ======== palette: Old Glory / Star Spangled / Finale ========
        const float CYC = 19f;

        /// <summary>
        /// Mixes three fixed 9-value rows by the same blend Evaluate uses, so colours follow the
        /// scene change; new arrays are allocated on each call.
        /// </summary>
        public float[] Palette(double t)
        {
            int s;
            float l, b;
            Timeline(t, out s, out l, out b);
            float[][] pal = new float[][]
            {
                new float[] { 1.0f, 0.1f, 0.12f, 0.20f, 0.40f, 1.0f, 0.02f, 0.03f, 0.16f },
                new float[] { 0.25f, 0.45f, 1.0f, 1.0f, 0.12f, 0.14f, 0.03f, 0.02f, 0.14f },
                new float[] { 1.0f, 0.78f, 0.40f, 0.85f, 0.10f, 0.14f, 0.02f, 0.04f, 0.18f }
            };
            // The row after s wraps with % 3, matching the next scene Evaluate picks.
            float[] a = pal[s], c = pal[(s + 1) % 3];
            float[] o = new float[9];
            for (int i = 0; i < 9; i++) o[i] = a[i] + (c[i] - a[i]) * b;
            return o;
        }

        // ======== shared curves ========
        static Curve star;

        /// <summary>
        /// Lays out 10 points 36° apart, starting straight up, with radius alternating 1 and 0.42:
        /// the outline of a five-point star. For k = 0 the point is (0, 1).
        /// </summary>
        static void BuildCurves()
        {
            if (star != null) return;
            float[] v = new float[2 * KINDS];
            for (int k = 0; k < KINDS; k++)
            {
                double ang = Math.PI / 2 + k * Math.PI / 5;
                double r = (k % 2 == 0 ? 1.0 : 0.42);
                v[2 * k] = (float)(r * Math.Cos(ang));
                v[2 * k + 1] = (float)(r * Math.Sin(ang));
            }

            star = new Curve(v, 0.98f, -0.08f);
        }

        // ======== scene 0: Yankee Sky ========
        int SceneSky(bool toB, float t)
        {
            // Rows run along L, tilted slightly off vertical, and are stacked along W; each row
            // scrolls along L at its own speed and wraps every period.
            float a = Aspect;
            float hw = 1.0f;
            V3 L = new V3(0.16f, 1.00f, 0.0f).Norm;
            V3 W = new V3(L.Y, -L.X, 0);
            float spL = 0.31f * dens, spW = 0.29f * dens;
            // u and v are the half-extents of the screen rectangle projected onto L and W, plus
            // margin, so the tilted grid covers the view. For a = 1.78: u ≈ 0.28 + 0.99 + 0.55 ≈
            // 1.82, giving nl = 12 at dens 1.
            float u = a * Math.Abs(L.X) + hw * Math.Abs(L.Y) + 0.55f; // aspect-aware AABB
            float v = a * Math.Abs(W.X) + hw * Math.Abs(W.Y) + 0.35f;
            int nw = (int)Math.Ceiling(2 * v / spW);
            int nl = (int)Math.Ceiling(2 * u / spL);
            int n = nl * nw;
            Ensure(n);
            Pose[] P = toB ? B : A;
            float period = nl * spL;
            V3 cen = new V3(0.6f * a * Sin(0.11 * t), -0.6f + 0.3f * Sin(0.07 * t + 2), 0);
            for (int i = 0; i < n; i++)
            {
                int row = i / nl, col = i % nl;
                float sp = 0.12f + 0.10f * Hash(row, 3);
                // Wraps s into [-period/2, period/2); Hash(row, 5) offsets each row's start so
                // rows do not line up.
                float s = Mod(col * spL + t * sp + Hash(row, 5) * period, period) - period / 2;
                float w = (row - (nw - 1) * 0.5f) * spW;
                // each row carries its own shallow phase offset in s
                float k = BOOM;
                float ph = t * 0.35f + row * 0.9f;
                // R is the sideways ripple and Rd its slope along s; the Atan2 below uses Rd so
                // the heading follows the wavy path.
                float R = 0.070f * Sin(s * k - ph);
                float Rd = 0.070f * k * Cos(s * k - ph);
                V3 P0 = L * s + W * (w + R);
                // The pulse is delayed by half a second per unit of distance from the drifting
                // centre cen, so it spreads outward as a ring.
                float Bt = Beat(t - (P0 - cen).Len * 0.5f);
                P0 = P0 + new V3(0, 0, 0.16f * Bt - 0.05f + 0.05f * Sin(t * 0.5 + i));
                int kind = Kind[i];
                float th = (float)Math.Atan2(L.X + W.X * Rd, L.Y + W.Y * Rd);
                Q q;
                // Kind 2 turns fully with the path heading, kind 5 only partly plus a fixed
                // offset, and the rest lean partly and wobble.
                if (kind == 2) q = Q.Axis(new V3(0, 0, 1), -th);
                else if (kind == 5) q = Q.Axis(new V3(0, 0, 1), 0.45f - 0.3f * th);
                else q = Q.Axis(new V3(0, 0, 1), -0.35f * th) *
                         Q.Axis(new V3(0, 1, 0), 0.30f * Sin(t * 0.33 + i * 0.9)) *
                         Q.Axis(new V3(1, 0, 0), 0.12f * Cos(t * 0.41 + i) - 0.15f * Bt);
                P[i].P = P0;
                P[i].R = q;
                // Base size, swelling 15% on the beat, times a fixed per-star factor in
                // 0.92..1.08.
                P[i].S = 0.105f / dens * (1 + 0.15f * Bt) * (0.92f + 0.16f * Hash(i, 9));
                P[i].Glow = 0.9f * Bt;
                P[i].Calm = 0.4f;
            }

            return n;
        }

        // ======== scene 1: Finale ========
        int SceneFinale(bool toB, float t)
        {
            // Index 0 is a large central star; indices 1 + q*m + j hold seven rings of m stars
            // each, expanding outward in a 13.2 s cycle staggered by cycle/7.
            float a = Aspect;
            V3 lift = new V3(0.22f * a * Sin(0.08 * t), 0.14f * Sin(0.12 * t + 1), 0);
            // rMax goes past the corner distance sqrt(a² + 1), so rings leave the view before they
            // fade.
            float r1 = 0.40f, rMax = (float)Math.Sqrt(a * a + 1) + 0.25f * a + 0.35f;
            float rk = r1 + 0.55f * (rMax - r1);

            // m makes the spacing at radius rk about 0.27*dens, with at least 8. For a = 1: rMax ≈
            // 2.01, rk ≈ 1.29, m = 30, n = 211.
            int m = Math.Max(8, (int)Math.Round(2 * Math.PI * rk / (0.27f * dens)));
            int n = 1 + 7 * m;
            Ensure(n);
            Pose[] P = toB ? B : A;
            float bt = Beat(t);
            // static core
            P[0].P = lift + new V3(0, -0.02f, 0.20f);
            P[0].R = Q.Axis(new V3(0, 1, 0), 0.3f * Sin(t * 0.4)) * Q.Axis(new V3(1, 0, 0), 0.08f * Sin(t * 0.3));
            P[0].S = 0.36f * (1 + 0.05f * bt);
            P[0].Glow = bt;
            P[0].Calm = 1;
            // 7 staggered shells, 13.2 s cycle, alternating direction
            float cycle = 13.2f;
            for (int q = 0; q < 7; q++)
            {
                float pw = Mod(t + q * cycle / 7, cycle);
                float f = pw / cycle;
                // cyc counts this shell's relaunches, giving each launch a new seed and flipping
                // its direction every cycle.
                int cyc = (int)Math.Floor((t + q * cycle / 7) / cycle);
                // Ease-out: f = 0.5 gives 1 - 0.5^1.8 ≈ 0.71, so rings move fast early and slow
                // late.
                float ease = 1 - (float)Math.Pow(1 - f, 1.8);
                float rad = r1 + (rMax - r1) * ease;
                float dir = (cyc + q) % 2 == 0 ? 1 : -1;
                float seed = Hash(cyc * 7 + q, 7);
                // angle advances: fast early, slower late; wave bends it mid-flight
                float ang = seed * 6.283f + dir * (0.10f * t + 0.9f * ease);
                float env = Beat(t - 0.25f * rad);
                // Size fades in over the first 12% of the cycle and reaches 0 at f = 1, hiding the
                // jump from rMax back to r1.
                float fade = Smooth(f / 0.12f) * (1 - Smooth((f - 0.82f) / 0.18f));
                for (int j = 0; j < m; j++)
                {
                    int id = 1 + q * m + j;
                    float u = (float)j / m;
                    float ph = u * 6.2831855f + ang + 0.35f * dir * ease * Sin(u * 6.2831855f * 5);
                    float wv = Sin(t * 1.1 + j * 0.9 + q);
                    V3 rv = new V3(Cos(ph), Sin(ph), 0);
                    // z rises and falls with sin(π·ease), peaking mid-flight, while y sinks with
                    // f², so rings droop as they age.
                    P[id].P = lift + rv * (rad * (1 + 0.02f * env)) + new V3(0, 0.02f * wv - 0.10f * f * f, 0.30f * Sin(Math.PI * ease) + 0.12f * env);
                    P[id].R = Q.Axis(new V3(0, 0, 1), 0.25f * dir * Sin(ph + t * 0.3)) *
                              Q.Axis(new V3(-rv.Y, rv.X, 0), -0.45f * (1 - ease) - 0.12f * env) *
                              Q.Axis(new V3(0, 1, 0), dir * 0.30f + 0.2f * Sin(t * 0.5 + j * 1.3 + q));
                    P[id].S = 0.105f / dens * fade * (0.75f + 0.35f * ease) * (1 + 0.12f * env) * (0.92f + 0.16f * Hash(id, 9));
                    // Extra glow at launch, gone by f = 0.2.
                    P[id].Glow = env + 0.6f * (1 - Smooth(f / 0.2f));
                    P[id].Calm = 0.55f;
                }
            }

            return n;
        }

        // ======== scene 2: Old Glory ========

        public static V3 Rot(Q q, V3 v)
        {
            // Rotates v by a unit quaternion using v + 2w(u×v) + u×(2u×v); for this to be a pure
            // rotation, q must be normalized.
            V3 u = new V3(q.X, q.Y, q.Z);
            
            V3 t1 = V3.Cross(u, v) * 2;
            return v + t1 * q.W + V3.Cross(u, t1);
        }

        // figure-eight → 5-point orbit loop by `morph`
        static V3 Loop(float th, float morph, float t)
        {
            // morph 0 gives a figure-eight and 1 gives the star outline from BuildCurves, which
            // must already have run.
            float s = Sin(th), c = Cos(th);
            V3 fig = new V3(1.55f * c,
                0.60f * s * (1 + 0.22f * Sin(2 * th + t * 0.7)) + 0.12f * Sin(3 * th - t * 0.9),
                0.42f * Sin(2 * th) + 0.15f * Cos(3 * th + t * 0.5));
            V3 pr = star.At(th / (float)(2 * Math.PI) + 0.25f);
            V3 pentLoop = new V3(pr.X, pr.Y, 0.15f * Sin(2 * th));
            // The drift's tilts about the first two axes shrink as morph rises, while the z roll
            // grows with it, so the star shape faces the view.
            V3 p = V3.Lerp(fig, pentLoop, morph);
            // slow drift under it
            Q drift = Q.Axis(new V3(0.3f, 1, 0.1f), 0.3f * Sin(t * 0.17) * (1 - 0.7f * morph)) *
                      Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.13 + 1) * (1 - 0.7f * morph)) *
                      Q.Axis(new V3(0, 0, 1), 0.12f * Sin(t * 0.21) * morph);
            return Rot(drift, p);
        }

        static float Morph(float c)
        {
            // c is the position in the 19 s cycle: 0 until 8 s, smooth over 8..10.5 s, then 1.
            if (c < 8) return 0;
            if (c < 10.5f) return Smooth((c - 8) / 2.5f);
            return 1;
        }

        public const float CAM_D = 3.0f;
        
        public float SwoopAmount(float lt)
        {
            // In each 19 s cycle: 0 for 0–2.5 s, ramps up to 1 by 5.5 s, holds until 13.5 s, ramps
            // down by 16.5 s, then 0.
            float v = Mod(lt, CYC);
            
            if (v < 2.5) return 0;
            if (v < 5.5) return Smooth((v - 2.5f) / 3); // glide in to an unrushed stop
            if (v < 13.5) return 1;
            if (v < 16.5) return 1 - Smooth((v - 13.5f) / 3);
            return 0;
        }

       int SceneGlory(bool toB, float t, float lt)
        {
            // Each star gets a flag pose F and a galaxy pose G, mixed by W along the 19 s cycle.
            float a = Aspect;
            float hw = 1;
            float sp = 0.255f * dens;
            // The grid covers [-a, a] × [-1, 1]; for a = 1.78 and dens 1 that is 14 × 8 = 112
            // stars.
            int ncols = (int)Math.Ceiling(2 * a / sp), nrows = (int)Math.Ceiling(2 * hw / sp);
            int n = ncols * nrows;
            Ensure(n);
            Pose[] P = toB ? B : A;
            // ring = ceil(n / 3): stars are taken in threes, each three sharing one spot on the
            // loop, one per band.
            int ring = (n + 3 - 1) / 3;
            
            float ph = Mod(lt, CYC), m = Morph(ph);
            float maxR = (float)Math.Sqrt(a * a + hw * hw);
            for (int id = 0; id < n; id++)
            {
                int col = id % ncols, row = id / ncols;
                V3 c = new V3((col - (ncols - 1) * 0.5f) * sp, (row - (nrows - 1) * 0.5f) * sp, 0);
                float nd = c.Len / maxR;
                // The canton is the left 40% of the width (x < -0.2a) and roughly the upper half.
                bool canton = c.X < -a + 0.80f * a && c.Y > -0.08f;
                // Rows are counted from the top, so the top row outside the canton is a stripe.
                bool stripe = !canton && ((nrows - 1 - row) % 2 == 0);
                float bt = Beat(t - c.Len * 0.6f);
                float x = (c.X + a) / (2 * a);
                float wv = Sin(x * 7.0 - t * 1.6 + c.Y * 1.5), wd = Cos(x * 7.0 - t * 1.6 + c.Y * 1.5);
                // Raising to the sixth power turns the sine into short, sharp twinkles.
                float sh = canton
                    ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 2.2 + Hash(id, 12) * 40), 6) : 0;
                // THE FLAG
                Pose F = default(Pose);
                F.P = c + new V3(0, 0.02f * x * wv,
                    (stripe ? 0.10f : canton ? 0.06f : 0) + 0.12f * x * wv + 0.05f * bt);
                F.R = Q.Axis(new V3(0, 1, 0), -0.35f * x * wd) *
                      Q.Axis(new V3(1, 0, 0), 0.1f * Sin(t * 0.5 + id));
                F.S = 0.105f / dens * (stripe ? 1.08f + 0.08f * bt : canton ? 0.95f + 0.15f * sh : 0.95f);
                F.Glow = stripe ? 0.45f + 0.5f * bt : canton ? 0.2f + 0.9f * sh : 0.15f * bt;
                F.A = 0;
                // Gives 6.85, 2.85 or 4.85; TintScale keeps the integer part 2·floor(w/2) and
                // scales only the 0.85 fraction.
                F.Tint = (canton ? 6 : stripe ? 2 : 4) + 0.85f;
                // THE GALAXY — flowing individual red/white/silver rings
                int bandOf = id % 3;
                float rowU = (float)(id / 3) / ring;
                float phRing = (float)(rowU * 2 * Math.PI + t * 0.16f);
                V3 loop = Loop(phRing, m, t);
                // A phase step of 0.01 gives a finite-difference tangent to build the frame tG,
                // nG, bG.
                V3 helm = Loop(phRing + 0.01f, m, t) - loop;
                V3 tG = helm.Norm, nG = V3.Cross(tG, new V3(0, 0, 1)).Norm, bG = V3.Cross(tG, nG);
                if (bandOf < 2)
                {
                    // two interleaved helical strings
                    float w2 = phRing * 6 + t * 0.8f + bandOf * 3.14159f;
                    // Bands 0 and 1 wind half a turn apart around the line, with a radius
                    // shrinking from 0.18 to 0.03 as morph goes 0 to 1; band 2 stays on the line.
                    loop = loop + (nG * Cos(w2) + bG * Sin(w2)) * (0.18f - 0.15f * m);
                }

                Pose G = default(Pose);
                G.P = new V3(loop.X * 1.05f, loop.Y, loop.Z - 0.15f); // wide, as in the logo
                G.R = Q.Axis(new V3(0, 0, 1), -0.5f * (float)Math.Atan2(tG.Y, tG.X) * (1 - m) * 0.4f) *
                      Q.Axis(new V3(0, 1, 0), 0.4f * Sin(phRing * 2 + t * 0.4)) *
                      Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5 + id));
                G.S = (bandOf < 2 ? 0.12f : 0.105f) * (1 - 0.25f * m) / dens;
                G.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(phRing * 5 - t * 1.8 + bandOf), 4);
                G.A = 0;
                G.Tint = 0;
                // On the way out each star is delayed by 1.4·nd, so stars near the centre go
                // first; e.g. ph 5, nd 0.5 gives Smooth(1.125) = 1. On the way back a random delay
                // of up to 1.3 s is used, and W returns to 0 by 16.5 s.
                float W = ph < 2.5f
                    ? 0 : ph < 13.5f ? Smooth((ph - 2.5f - 1.4f * nd) / 1.6f)
                        : 1 - Smooth((ph - 13.5f - 1.3f * Hash(id, 13)) / 1.7f);
                // A lift of 0.6·sin(πW) in z, highest halfway, arcs each star between the two
                // poses.
                P[id].P = V3.Lerp(F.P, G.P, W) + new V3(0, 0, 0.6f * Sin(Math.PI * W));
                P[id].R = Q.Slerp(F.R, G.R, W);
                P[id].S = F.S + (G.S - F.S) * W;
                P[id].Glow = F.Glow + (G.Glow - F.Glow) * W;
                P[id].Calm = 0.45f;
                // The flag tint's fraction fades to 0 as the star joins the galaxy.
                P[id].Tint = TintScale(F.Tint, 1 - W);
            }
            return n;
        }

        public static float TintScale(float w, float k)
        {
            // encoding: 2*floor + frac; scale the fraction
            float fl = (float)Math.Floor(w / 2);
            // For w below 2 the floor is 0 and the result is 0; otherwise TintScale(6.85, 0.5) = 6
            // + 0.425 = 6.425.
            return fl <= 0 ? 0 : fl * 2 + (w - fl * 2) * Math.Max(0f, Math.Min(1f, k));
        }

        // ---- scene dispatcher ----
        int Scene(int id, bool toB, float t, float lt)
        {
            // Only SceneGlory writes Tint, so without this reset a buffer used by Glory would
            // carry old tints into Sky or Finale.
            Pose[] buf = toB ? B : A;
            for (int i = 0; i < buf.Length; i++) buf[i].Tint = 0;
            // Any id besides 0 and 1 goes to SceneGlory.
            if (id == 0) return SceneSky(toB, t);
            if (id == 1) return SceneFinale(toB, t);
            return SceneGlory(toB, t, lt);
        }

        // ======== main ========
        /// <summary>Fill A with the composed frame. Returns count; sets swoop (0..1).</summary>
        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            int aid, next;
            float loc, bl;
            Timeline(time, out aid, out loc, out bl);
            float t = (float)time;
            next = (aid + 1) % 3;
            // Glory runs as the next scene for the TRANS seconds before it becomes active (lB
            // 0..TRANS), so its active clock starts at TRANS, keeping its 19 s cycle continuous.
            float lA = aid == 2 ? loc + TRANS : 0;       // glory local clock from a cycle
            float lB = next == 2 ? Math.Max(0f, loc - (sceneLen - TRANS)) : 0;
            int nA = Scene(aid, false, t, lA);
            // Swoop only exists in Glory and fades out as the transition to the next scene
            // progresses.
            swoop = aid == 2 ? SwoopAmount(lA) * (1 - bl) : 0;
            if (bl <= 0)
            {
                // With no transition under way, A already holds the whole frame.
                Finish(nA, t); outp = A; return nA;
            }

            int nB = Scene(next, true, t, lB);
            int n = Math.Max(nA, nB);
            Ensure(n);
            for (int i = 0; i < n; i++)
            {
                // A star present in only one scene borrows the other scene's pose, and its size on
                // the missing side is 0, so it grows or shrinks in place.
                Pose pa = i < nA ? A[i] : B[i], pb = i < nB ? B[i] : A[i];
                float wa = i < nA ? pa.S : 0, wb = i < nB ? pb.S : 0;
                // A per-star delay staggers the handoff: with Hash 1, j starts at bl 0.35 and ends
                // at 1; with Hash 0 it runs from 0 to 0.65, so every star finishes by bl = 1.
                float j = Smooth((bl - 0.35f * Hash(i, 17)) / 0.65f);
                // A hop in y and z peaks halfway through each star's move.
                A[i].P = V3.Lerp(pa.P, pb.P, j) + new V3(0, 0.15f * Sin(Math.PI * j), 0.5f * Sin(Math.PI * j));
                A[i].R = Q.Slerp(pa.R, pb.R, j);
                A[i].S = wa + (wb - wa) * j;
                A[i].Glow = pa.Glow + (pb.Glow - pa.Glow) * j;
                A[i].Calm = pa.Calm + (pb.Calm - pa.Calm) * j;
                float wA = i < nA ? pa.Tint : 0, wB = i < nB ? pb.Tint : 0;
                // The outgoing tint fraction fades to 0 by j = 0.5, then the incoming one fades
                // in, so the switch of integer part happens at zero fraction.
                A[i].Tint = j < 0.5f ? TintScale(wA, 1 - 2 * j) : TintScale(wB, 2 * j - 1);
            }

            Finish(n, t);
            outp = A;
            return n;
        }

        static Q Spin(int i, float t)
        {
            // Small wobbles about three axes, each with its own per-star frequency and phase.
            Q baseSpin =
                Q.Axis(new V3(0, 1, 0), 0.38f * Sin(t * (0.45 + 0.35 * Hash(i, 21)) + i)) *
                Q.Axis(new V3(1, 0, 0), 0.12f * Sin(t * (0.40 + 0.30 * Hash(i, 22)) + 2 * i)) *
                Q.Axis(new V3(0, 0, 1), 0.08f * Sin(t * (0.35 + 0.30 * Hash(i, 31)) + 3 * i));
            // Time is cut into slots of 9–17 s per star, with a random offset; in 35% of slots the
            // star does one full turn about y lasting 2.6–4.0 s (wid is in slot units).
            float sep = 9 + 8 * Hash(i, 26);
            float tt = t / sep + Hash(i, 27) * 7;
            int slot = (int)Math.Floor(tt);
            float lt = tt - slot;
            // Mixing slot and index gives every star its own run of hash values.
            int hslot = slot * 7919 + i * 31;
            float wid = (2.6f + 1.4f * Hash(hslot, 28)) / sep;
            if (Hash(hslot, 29) < 0.35f && lt < wid)
            {
                // Cosine ease from 0 to 1, so the turn ends at exactly 2π and the star returns to
                // its start orientation without a jump.
                float s = 0.5f - 0.5f * Cos(Math.PI * lt / wid);
                baseSpin = baseSpin *
                           Q.Axis(new V3(0, 1, 0), s * 2 * (float)Math.PI * (Hash(hslot, 34) < 0.5f ? -1 : 1));
            }

            return baseSpin;
        }

        static float Wave(int i, float t)
        {
            // Per star, one 2.6 s burst every 4.5–7.5 s, with 0.4 s fades and a 6 rad/s
            // oscillation; outside the burst it returns 0.
            float period = 4.5f + 3 * Hash(i, 46);
            float ph0 = Mod(t + Hash(i, 47) * period, period);
            if (ph0 > 2.6f) return 0;
            float gain = Smooth(ph0 / 0.40f) * Smooth((2.6f - ph0) / 0.40f);
            return gain * Sin(ph0 * 6.0);
        }

        void Finish(int n, float t)
        {
            // Runs on A after blending, so it is applied once per output frame. Spin is pulled
            // toward identity by weight, which is at least 0.3, raised to 0.6 for kinds 0, 1, 8
            // and to 0.5 for kinds 2, 5, 7; weight 1 removes spin entirely.
            for (int i = 0; i < n; i++)
            {
                int kind = Kind[i];
                Q spin = Spin(i, t);
                float weight = Math.Max(A[i].Calm, 0.3f);
                if (kind == 0 || kind == 1 || kind == 8) weight = Math.Max(weight, 0.6f);
                else if (kind == 2 || kind == 5 || kind == 7) weight = Math.Max(weight, 0.5f);
                spin = Q.Slerp(spin, Q.Id, weight); // brake

                A[i].R = A[i].R * spin;

                // Kind 2 spins steadily about y at 1.2–2.0 rad/s from a random start angle.
                if (kind == 2) A[i].R = A[i].R *
                                        Q.Axis(new V3(0, 1, 0), t * (1.2f + 0.8f * Hash(i, 52)) + Hash(i, 53) * 6.28f);
                else if (kind == 6) A[i].R = A[i].R * Q.Axis(new V3(0, 1, 0), 0.9f * Sin(t * 0.7 + Hash(i, 54) * 6.28));
                else if (kind == 9) A[i].R = A[i].R *
                                             Q.Axis(new V3(0.3f, 0.2f, 1), 0.5f * Sin(t * 0.6 + Hash(i, 55) * 6.28));

                // Kind 3 gets a 0–1 sawtooth over three beats, delayed by distance from the origin
                // and offset by 0, 1 or 2 beats per star; kinds without a case get 0.
                if (kind == 0) A[i].A = Wave(i, t);
                else if (kind == 5) A[i].A = 0.35f + 0.65f * Sin(t * 2.6 + Hash(i, 48) * 6.28);
                else if (kind == 4) A[i].A = Sin(t * 1.5 + Hash(i, 50) * 6.28);
                else if (kind == 3) A[i].A = Mod((t - 0.3f * A[i].P.Len + BOOM * (int)(Hash(i, 49) * 3)) / (3 * BOOM), 1f);
                else A[i].A = 0;
            }
        }
    }

    /// <summary>
    /// Holds three uint handles, a vertex count and a float; nothing in this file reads or writes
    /// them.
    /// </summary>
    class Mesh
    {
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;
    }
}
