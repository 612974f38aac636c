/*
 * Tests Choreo against one 90-second cycle of three 30-second scenes with default Settings. The
 * scenes are blended over the last 4.5 s before 30, 60 and 90. It checks what each scene shows,
 * how many stars appear during blends, that poses are finite with unit rotations, that swoop
 * appears only in the third scene, and that poses are continuous across blend edges. Separate
 * facts pin down Beat's envelope, TintScale, SwoopAmount's marks and palette blending. Frame
 * clones the poses so that frames already taken stay as they were while later ones are evaluated.
 */
using System;
using System.Linq;
using Xunit;

namespace SpangledSaver.Tests
{
    public class ChoreoTests
    {
        static Pose[] Frame(Choreo c, double t, out int n, out float swoop)
        {
            Pose[] p;
            n = c.Evaluate(t, out p, out swoop);
            return (Pose[])p.Clone();
        }

        // Both frames show the same stars at the same sizes and places: a slot missing from one
        // frame counts as size 0.
        static void Same(Pose[] a, int na, Pose[] b, int nb)
        {
            for (int i = 0; i < Math.Max(na, nb); i++)
            {
                float sa = i < na ? a[i].S : 0, sb = i < nb ? b[i].S : 0;
                Assert.True(Math.Abs(sa - sb) < 0.01f, $"size of {i}: {sa} vs {sb}");
                // Places and tints are compared only where both sizes exceed 0.01, since a hidden
                // star's place and tint do not show.
                if (sa > 0.01f && sb > 0.01f)
                {
                    Assert.True((a[i].P - b[i].P).Len < 0.03f, $"place of {i}");
                    Assert.True(Math.Abs(a[i].Tint - b[i].Tint) < 0.02f, $"tint of {i}");
                }
            }
        }

        [Fact]
        public void OneCycleRunsYankeeSkyFinaleOldGloryAndBlendsBetweenThem()
        {
            var c = new Choreo(16f / 9, new Settings());
            int[] count = new int[3];
            float sw;
            Pose[] sky = Frame(c, 10, out count[0], out sw);
            Assert.Equal(0, sw);
            Assert.All(sky[..count[0]], p => Assert.True(p.S < 0.2f && p.Tint == 0));
            Pose[] finale = Frame(c, 40, out count[1], out sw);
            Assert.True(finale[0].S > 0.35f, "the Finale's core star");
            Assert.Equal(0, sw);
            Pose[] flag = Frame(c, 75, out count[2], out sw);
            var tints = new System.Collections.Generic.HashSet<float>();
            for (int i = 0; i < count[2]; i++) tints.Add(flag[i].Tint);
            Assert.Equal(new[] { 2.85f, 4.85f, 6.85f }, tints.OrderBy(x => x));
            // t = 100 is 10 s into the second cycle, so it must show as many stars as the first
            // scene did at t = 10.
            Pose[] again = Frame(c, 100, out int n3, out sw);
            Assert.Equal(count[0], n3);

            bool swooped = false;
            for (double t = 0; t < 90; t += 0.25)
            {
                c.Timeline(t, out int s, out float local, out float blend);
                int next = (s + 1) % 3;
                Pose[] p = Frame(c, t, out int n, out sw);
                // A blending frame carries both scenes' slots, so it must show the larger of the
                // two counts. For example, at t = 27 it shows max(count[0], count[1]). This
                // assumes each scene's count is the same throughout the scene.
                Assert.Equal(blend > 0 ? Math.Max(count[s], count[next]) : count[s], n);
                Assert.True(sw == 0 || s == 2, $"swoop at {t}");
                swooped |= sw > 0;
                for (int i = 0; i < n; i++)
                {
                    Pose q = p[i];
                    Assert.True(float.IsFinite(q.P.X + q.P.Y + q.P.Z + q.S + q.Glow + q.A + q.Tint), $"star {i} at {t}");
                    float r = q.R.X * q.R.X + q.R.Y * q.R.Y + q.R.Z * q.R.Z + q.R.W * q.R.W;
                    Assert.True(Math.Abs(r - 1) < 1e-3f, $"rotation of {i} at {t}");
                    Assert.True(q.Tint == 0 || s == 2 || next == 2, $"tint of {i} at {t}");
                }
            }

            Assert.True(swooped);
            // Each blend starts where the outgoing scene is and ends where the incoming one is.
            foreach (double edge in new[] { 25.5, 30, 55.5, 60, 85.5, 90 })
                Same(Frame(c, edge - 1e-3, out int na, out sw), na, Frame(c, edge, out int nb, out sw), nb);
        }
        [Fact]
        public void BeatIsAPluckWithAHalfPeriodEcho()
        {
            // Together these require a pluck that decays as e^(-t/0.3), an echo at 0.55 strength
            // 1.1 s after it, and a repeat every 2.2 s.
            float peak = Choreo.Beat(0.05f);
            Assert.Equal(Math.Exp(-0.05 / 0.3), peak, 4);
            Assert.Equal(Math.Exp(-1), Choreo.Beat(0.35f) / peak, 3);
            Assert.Equal(0.55 * peak + Math.Exp(-1.15 / 0.3), Choreo.Beat(1.15f), 4);
            Assert.Equal(peak, Choreo.Beat(2.25f), 4);
        }

        [Fact]
        public void TintScaleScalesOnlyTheFraction()
        {
            // Only the fraction is scaled: 6 + 0.85 × 0.5 = 6.425. A factor of 3 is capped at 1, a
            // factor of -1 is raised to 0, and 1.9 is expected to give 0 even at factor 1.
            Assert.Equal(6.425f, Choreo.TintScale(6.85f, 0.5f), 5);
            Assert.Equal(6.85f, Choreo.TintScale(6.85f, 3), 5);
            Assert.Equal(6f, Choreo.TintScale(6.85f, -1), 5);
            Assert.Equal(0, Choreo.TintScale(1.9f, 1));
        }

        [Fact]
        public void SwoopFollowsItsNineteenSecondMarks()
        {
            var c = new Choreo(1, new Settings());
            // Within a 19-second cycle the swoop is 0 at 2.4 s and rises to 1 at 5.5 s, holds to
            // 13.4 s, and is back at 0 by 16.6 s. 19 + 4 repeats the value at 4.
            float[] at = { 2.4f, 4, 5.5f, 13.4f, 15, 16.6f, 19 + 4 };
            float[] want = { 0, 0.5f, 1, 1, 0.5f, 0, 0.5f };
            for (int i = 0; i < at.Length; i++) Assert.Equal(want[i], c.SwoopAmount(at[i]), 4);
        }

        [Fact]
        public void PaletteHoldsThenBlendsTowardTheNextScene()
        {
            var c = new Choreo(1, new Settings());
            float[] sky = c.Palette(5), finale = c.Palette(35);
            Assert.Equal(sky, c.Palette(20));
            // The blend before 30 s lasts 4.5 s, so at 27.75 s each palette value must be the mean
            // of the two scenes' values. Just before 90 the palette must be back at Yankee Sky's.
            float[] mid = c.Palette(30 - 4.5 / 2);    // halfway through the blend
            for (int i = 0; i < 9; i++)
            {
                Assert.Equal((sky[i] + finale[i]) / 2, mid[i], 4);
                Assert.Equal(sky[i], c.Palette(90 - 1e-4)[i], 3);
            }
        }
    }
}
