/*
 * Tests quaternion rotation through Choreo.Rot: axis normalisation, composition order, and the
 * slerp midpoint, including the negated quaternion that takes the short path and the near-equal
 * linear branch. It also checks that Curve passes through its points, wraps in both directions and
 * bends like Catmull-Rom between them.
 */
using System;
using Xunit;

namespace SpangledSaver.Tests
{
    public class MathsTests
    {
        static readonly V3 X = new V3(1, 0, 0), Y = new V3(0, 1, 0), Z = new V3(0, 0, 1);

        static void Near(V3 want, V3 got)
        {
            Assert.True((want - got).Len < 1e-4f, $"({got.X}, {got.Y}, {got.Z})");
        }

        [Fact]
        public void QuaternionsRotateComposeAndBlend()
        {
            float h = (float)Math.PI / 2;
            Near(Y, Choreo.Rot(Q.Axis(new V3(0, 0, 2), h), X));
            // a * b turns by b first
            Near(Z, Choreo.Rot(Q.Axis(Z, h) * Q.Axis(X, h), Y));
            V3 diag = new V3(1, 1, 0).Norm;
            Near(diag, Choreo.Rot(Q.Slerp(Q.Id, Q.Axis(Z, h), 0.5f), X));
            Q q = Q.Axis(Z, h), flip = new Q { X = -q.X, Y = -q.Y, Z = -q.Z, W = -q.W };
            Near(diag, Choreo.Rot(Q.Slerp(Q.Id, flip, 0.5f), X));   // the same turn, the short way
            // A 0.01 rad turn gives a dot product of cos 0.005, which is above 0.9995, so this
            // takes the linear branch; the midpoint must still be 0.005 rad.
            Near(new V3((float)Math.Cos(0.005), (float)Math.Sin(0.005), 0),
                Choreo.Rot(Q.Slerp(Q.Id, Q.Axis(Z, 0.01f), 0.5f), X));
        }

        [Fact]
        public void CurvePassesThroughItsPointsAndWraps()
        {
            var c = new Curve(new float[] { 1, 0, 0, 1, -1, 0, 0, -1 }, 2, 0.5f);
            Near(new V3(2, 0.5f, 0), c.At(0));
            Near(new V3(0, 2.5f, 0), c.At(0.25f));
            Near(new V3(-2, 0.5f, 0), c.At(0.5f));
            Near(c.At(0.3f), c.At(1.3f));
            Near(c.At(0.3f), c.At(-0.7f));
            // At u = 0.125, t is 0.5 and the weights are -1/16, 9/16, 9/16 and -1/16 on (0, -1),
            // (1, 0), (0, 1) and (-1, 0). That gives (0.625, 0.625), which scales and shifts to
            // (1.25, 1.75); the chord midpoint would give (1, 1.5).
            Near(new V3(1.25f, 1.75f, 0), c.At(0.125f));   // Catmull-Rom, not the chord
        }
    }
}
