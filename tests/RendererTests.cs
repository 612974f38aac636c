/*
 * Renders through the real Renderer in a hidden 1280x720 window and reads back the default
 * framebuffer after each Draw. For three scene times it requires more than 1000 distinct colours
 * and more than 5% bright pixels. It then requires HDR10 output at t = 10 to differ from SDR in
 * over half the bytes. The test needs a machine where GLFW can open an OpenGL 3.3 core context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Silk.NET.OpenGL;
using Xunit;

namespace SpangledSaver.Tests
{
    public class RendererTests
    {
        const int W = 1280, H = 720;

        [Fact]
        public void DrawsTheSaverInAWindowInSdrAndHdr10()
        {
            Program.Open(false);
            GL gl = Program.Gl();
            byte[] Frame(Renderer r, double t)
            {
                r.Draw(t, W, H);
                var px = new byte[W * H * 4];
                // The pixels are read before any swap, so they come from the back buffer that the
                // post pass just wrote.
                gl.ReadPixels<byte>(0, 0, W, H, PixelFormat.Rgba, PixelType.UnsignedByte, px);
                return px;
            }

            var sdr = new Renderer(gl, new Settings());
            foreach (double t in new[] { 10.0, 40, 75 })   // Yankee Sky, Finale, Old Glory
            {
                byte[] px = Frame(sdr, t);
                var colours = new HashSet<int>();
                int bright = 0;
                for (int i = 0; i < px.Length; i += 4)
                {
                    colours.Add(px[i] << 16 | px[i + 1] << 8 | px[i + 2]);
                    if (Math.Max(px[i], Math.Max(px[i + 1], px[i + 2])) > 200) bright++;
                }

                Assert.True(colours.Count > 1000, $"a flat frame at {t}");
                // the sky alone lights well under 1% of the window; the stars bring it past 5%
                Assert.True(bright > W * H / 20, $"no stars at {t}");
            }

            byte[] a = Frame(sdr, 10), b = Frame(new Renderer(gl, new Settings { Hdr = true }), 10);
            // The comparison runs byte by byte, alpha included, and needs a difference in more
            // than half of the bytes.
            Assert.True(a.Zip(b).Count(p => p.First != p.Second) > a.Length / 2, "HDR10 looks like SDR");
        }
    }
}
