/*
 * Renders each frame in three passes: a full-screen bg pass paints the sky into an offscreen
 * RGBA16F target, the star mesh is then drawn instanced once per kind with depth testing, and a
 * post pass reads that target's mip chain to add bloom and grade to the window. Choreo supplies
 * the poses, swoop amount and three-colour palette for time t, and Settings picks SDR or HDR10 and
 * the peak brightness. The offscreen target is rebuilt lazily whenever Draw sees a new size, and
 * the instance array is kept between frames and only grows. Every GL object here is created
 * through the context current at construction.
 */
using System;
using Silk.NET.OpenGL;

namespace SpangledSaver
{
    /// <summary>
    /// Joins Choreo to OpenGL: sky into a float target, the stars over it, then bloom and the
    /// SDR or HDR10 grade to the window.
    /// </summary>
    internal class Renderer
    {
        const float BLOOM = 0.35f;

        readonly GL gl;
        readonly Settings st;
        readonly Choreo choreo;
        readonly Mesh mesh;
        /// <summary>
        /// inst holds the per-instance data for the star draws; tri is an empty VAO used by both
        /// full-screen passes.
        /// </summary>
        readonly uint obj, bg, post, inst, tri;
        /// <summary>
        /// These stay zero until the first Target call, which is how Target knows there is nothing
        /// old to delete.
        /// </summary>
        uint fbo, tex, depth;
        /// <summary>
        /// Both start at 0, so the first Draw with a nonzero size always builds the target.
        /// </summary>
        int tw, th;
        /// <summary>
        /// Reused every frame and enlarged only when a frame has more stars than it can hold, at 20
        /// floats per star.
        /// </summary>
        float[] idata = new float[0];

        public unsafe Renderer(GL gl, Settings st)
        {
            this.gl = gl;
            this.st = st;
            obj = Link(Shaders.ObjVS, Shaders.ObjFS);
            bg = Link(Shaders.BgVS, Shaders.BgFS);
            post = Link(Shaders.BgVS, Shaders.PostFS);
            // The aspect given here is a placeholder; Draw overwrites Aspect from the window size
            // before every Evaluate.
            choreo = new Choreo(1, st);
            mesh = StarMesh.Build(gl);
            // per-instance data on the mesh's VAO: four model matrix columns, then (hue, glow, A, tint)
            inst = gl.GenBuffer();
            // This must stay bound while the attribute pointers below are set, because each
            // pointer captures the buffer bound at that moment.
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, inst);
            // Five attributes, 4 to 8, each of four floats: offsets 0, 16, 32, 48 and 64 bytes in
            // an 80-byte record, which is the 20-float layout Draw writes. Divisor 1 advances them
            // once per instance, and they land on the mesh's VAO only because StarMesh.Build
            // leaves that VAO bound.
            for (uint a = 4; a <= 8; a++)
            {
                gl.EnableVertexAttribArray(a);
                gl.VertexAttribPointer(a, 4, VertexAttribPointerType.Float, false, 80, (void*)((a - 4) * 16));
                gl.VertexAttribDivisor(a, 1);
            }

            // A core profile still requires some VAO to be bound for a draw call, even with no
            // attributes.
            tri = gl.GenVertexArray();     // the full-screen passes need no vertex data
        }

        /// <summary>
        /// Compiles both stages and throws with the driver's log on the first failure. Deleting
        /// each shader right after attaching only flags it, so GL frees it together with the
        /// program.
        /// </summary>
        uint Link(string vs, string fs)
        {
            uint p = gl.CreateProgram();
            foreach (var (type, src) in new[] { (ShaderType.VertexShader, vs), (ShaderType.FragmentShader, fs) })
            {
                uint s = gl.CreateShader(type);
                gl.ShaderSource(s, src);
                gl.CompileShader(s);
                gl.GetShader(s, ShaderParameterName.CompileStatus, out int ok);
                if (ok == 0) throw new InvalidOperationException(type + " failed: " + gl.GetShaderInfoLog(s));
                gl.AttachShader(p, s);
                gl.DeleteShader(s);
            }

            gl.LinkProgram(p);
            gl.GetProgram(p, ProgramPropertyARB.LinkStatus, out int linked);
            if (linked == 0) throw new InvalidOperationException("link failed: " + gl.GetProgramInfoLog(p));
            return p;
        }

        // RGBA16F with a full mip chain for the bloom, and a depth buffer, at the window's size
        unsafe void Target(int w, int h)
        {
            if (fbo != 0)
            {
                gl.DeleteFramebuffer(fbo);
                gl.DeleteTexture(tex);
                gl.DeleteRenderbuffer(depth);
            }

            tw = w;
            th = h;
            tex = gl.GenTexture();
            gl.BindTexture(TextureTarget.Texture2D, tex);
            gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba16f, (uint)w, (uint)h, 0,
                PixelFormat.Rgba, PixelType.HalfFloat, null);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.LinearMipmapLinear);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
            depth = gl.GenRenderbuffer();
            gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depth);
            gl.RenderbufferStorage(RenderbufferTarget.Renderbuffer, InternalFormat.DepthComponent24, (uint)w, (uint)h);
            fbo = gl.GenFramebuffer();
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                TextureTarget.Texture2D, tex, 0);
            gl.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
                RenderbufferTarget.Renderbuffer, depth);
        }

        /// <summary>
        /// These set uniforms on whichever program is in use, so p must be the program last passed
        /// to UseProgram; the location is looked up by name on every call.
        /// </summary>
        void U(uint p, string name, float x) { gl.Uniform1(gl.GetUniformLocation(p, name), x); }
        void U(uint p, string name, int x) { gl.Uniform1(gl.GetUniformLocation(p, name), x); }
        void U(uint p, string name, float x, float y) { gl.Uniform2(gl.GetUniformLocation(p, name), x, y); }

        /// <summary>
        /// pal holds three RGB colours in nine floats: for example pal[3] to pal[5] become c1. The
        /// time T is uploaded along with them.
        /// </summary>
        void Palette(uint p, float[] pal, float t)
        {
            U(p, "T", t);
            for (int i = 0; i < 3; i++)
                gl.Uniform3(gl.GetUniformLocation(p, "c" + i), pal[3 * i], pal[3 * i + 1], pal[3 * i + 2]);
        }

        /// <summary>Draws the frame for time t (seconds) into the current w x h window.</summary>
        public unsafe void Draw(double t, int w, int h)
        {
            if (w != tw || h != th) Target(w, h);
            choreo.Aspect = (float)w / h;
            // Evaluate fills poses and returns how many leading entries are in use; only those n
            // are read below.
            int n = choreo.Evaluate(t, out Pose[] poses, out float swoop);
            float[] pal = choreo.Palette(t);
            float T = (float)t;

            // sky, fireworks and skyline
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            gl.Viewport(0, 0, (uint)w, (uint)h);
            // Colour is not cleared because the bg pass that follows repaints it; depth must be
            // cleared before the stars are tested against it.
            gl.Clear(ClearBufferMask.DepthBufferBit);
            gl.Disable(EnableCap.DepthTest);
            gl.UseProgram(bg);
            Palette(bg, pal, T);
            U(bg, "res", w, h);
            U(bg, "off", 0, 0);
            gl.BindVertexArray(tri);
            gl.DrawArrays(PrimitiveType.Triangles, 0, 3);

            // the stars, one instanced draw per kind
            gl.Enable(EnableCap.DepthTest);
            gl.UseProgram(obj);
            Palette(obj, pal, T);
            U(obj, "kick", Choreo.Beat(T));
            U(obj, "camD", Choreo.CAM_D);
            U(obj, "norm", mesh.Norm);
            // The camera stands at CAM_D on +z, so the plane z = 0 fills y in [-1, 1]; the swoop
            // tilts it about x.
            float D = Choreo.CAM_D, c = (float)Math.Cos(0.4 * swoop), s = (float)Math.Sin(0.4 * swoop);
            float a = choreo.Aspect, near = 0.1f, far = 50;
            float[] view = { 1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, -D, 1 };
            float[] proj = { D / a, 0, 0, 0, 0, D, 0, 0, 0, 0, (far + near) / (near - far), -1, 0, 0, 2 * far * near / (near - far), 0 };
            gl.UniformMatrix4(gl.GetUniformLocation(obj, "view"), 1, false, view);
            gl.UniformMatrix4(gl.GetUniformLocation(obj, "proj"), 1, false, proj);
            gl.BindVertexArray(mesh.Vao);
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, inst);
            // Sized for the case where every one of the n stars belongs to a single kind.
            if (idata.Length < n * 20) idata = new float[n * 20];
            // All n poses are scanned once per kind, and idata is refilled from index 0 each time.
            // Stars of size 0 or less are skipped, so a kind with nothing visible issues no draw.
            for (int k = 0; k < Choreo.KINDS; k++)
            {
                int m = 0;
                for (int i = 0; i < n; i++)
                {
                    Pose p = poses[i];
                    if (choreo.Kind[i] != k || p.S <= 0) continue;
                    // The model matrix columns are the rotated axes scaled by sc, and the fourth
                    // column is the position. For example, S = 0.5 with a kind size of 2 gives sc
                    // = 1, so the columns are the rotated unit axes.
                    float sc = p.S * choreo.KindSize(k);
                    V3 x = Choreo.Rot(p.R, new V3(sc, 0, 0)), y = Choreo.Rot(p.R, new V3(0, sc, 0)),
                        z = Choreo.Rot(p.R, new V3(0, 0, sc));
                    float[] d = idata;
                    int o = 20 * m++;
                    d[o] = x.X; d[o + 1] = x.Y; d[o + 2] = x.Z; d[o + 3] = 0;
                    d[o + 4] = y.X; d[o + 5] = y.Y; d[o + 6] = y.Z; d[o + 7] = 0;
                    d[o + 8] = z.X; d[o + 9] = z.Y; d[o + 10] = z.Z; d[o + 11] = 0;
                    d[o + 12] = p.P.X; d[o + 13] = p.P.Y; d[o + 14] = p.P.Z; d[o + 15] = 1;
                    // The hue depends only on the slot index i and the constant 60, not on the
                    // pose.
                    d[o + 16] = Choreo.Hash(i, 60); d[o + 17] = p.Glow; d[o + 18] = p.A; d[o + 19] = p.Tint;
                }

                if (m == 0) continue;
                // Uploads only the m records of this kind. BufferData replaces the whole store,
                // and that is how the buffer grows when a kind has more stars than before.
                gl.BufferData<float>(BufferTargetARB.ArrayBuffer, new ReadOnlySpan<float>(idata, 0, m * 20), BufferUsageARB.StreamDraw);
                U(obj, "kind", k);
                // mesh.Verts holds the index count that StarMesh.Build stored, not a vertex count.
                gl.DrawElementsInstanced(PrimitiveType.Triangles, (uint)mesh.Verts, DrawElementsType.UnsignedInt, null, (uint)m);
            }

            // the mip chain that the bloom reads
            gl.BindTexture(TextureTarget.Texture2D, tex);
            // This must follow the star draws: the bloom reads the lower levels, and without
            // regeneration they would still hold an earlier frame.
            gl.GenerateMipmap(TextureTarget.Texture2D);

            // bloom and grade to the window
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            gl.Disable(EnableCap.DepthTest);
            gl.UseProgram(post);
            gl.ActiveTexture(TextureUnit.Texture0);
            // The sampler "hdr" reads texture unit 0, where tex was bound just above for the
            // mipmap step.
            U(post, "hdr", 0);
            U(post, "outRes", w, h);
            // The flag is inverted for the shader: sdr is 1 when HDR10 output is off.
            U(post, "sdr", st.Hdr ? 0 : 1);
            U(post, "flipY", 0);
            U(post, "peak", st.PeakNits);
            U(post, "sat", 1f);
            U(post, "bloomAmt", BLOOM);
            gl.BindVertexArray(tri);
            gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        }
    }
}
