// PLACEHOLDER ART: the figure models of the ten kinds are missing, so every kind draws this one
// blank five-point star slab in the patriotic-star material.
using System;
using System.Collections.Generic;
using Silk.NET.OpenGL;

namespace SpangledSaver
{
    /// <summary>
    /// Builds one extruded five-point star: a ten-point outline gives a fan-triangulated face at
    /// each of z = ±HZ and ten flat side quads. The vertices and indices are uploaded into a VAO
    /// that is still bound when Build returns.
    /// </summary>
    internal static class StarMesh
    {
        const float HZ = 0.15f;     // half thickness of the slab
        const float MAT = 27;       // patriotic stars

        // vertex layout: pos(0) nrm(1) aux(2) mat(3), ten floats
        public static unsafe Mesh Build(GL gl)
        {
            var v = new List<float>();
            var ix = new List<uint>();
            void Vert(float x, float y, float z, float nx, float ny, float nz)
            {
                // Every vertex is ten floats: position, normal, three zero aux values and the
                // material. The 40-byte stride set at the end depends on this count.
                v.AddRange(new[] { x, y, z, nx, ny, nz, 0, 0, 0, MAT });
            }

            float[] ox = new float[10], oy = new float[10];
            for (int k = 0; k < 10; k++)
            {
                // k = 0 starts at the top (π/2) and each step turns 36°; even k are the tips at
                // radius 1 and odd k are the inner corners at 0.42.
                double ang = Math.PI / 2 + k * Math.PI / 5;
                float r = k % 2 == 0 ? 1 : 0.42f;
                ox[k] = r * (float)Math.Cos(ang);
                oy[k] = r * (float)Math.Sin(ang);
            }

            // front and back faces: a fan round the centre
            for (int f = 0; f < 2; f++)
            {
                float z = f == 0 ? HZ : -HZ, nz = f == 0 ? 1 : -1;
                // c is the index of the face's centre vertex: the number of vertices already
                // stored, at ten floats each.
                uint c = (uint)(v.Count / 10);
                Vert(0, 0, z, 0, 0, nz);
                for (int k = 0; k < 10; k++) Vert(ox[k], oy[k], z, 0, 0, nz);
                for (uint k = 0; k < 10; k++)
                {
                    uint a = c + 1 + k, b = c + 1 + (k + 1) % 10;
                    // The back face reverses the order so that both faces wind counter-clockwise
                    // when seen from their own side.
                    ix.AddRange(f == 0 ? new[] { c, a, b } : new[] { c, b, a });
                }
            }

            // sides: one flat quad per outline edge
            for (int k = 0; k < 10; k++)
            {
                int j = (k + 1) % 10;
                // The outline runs counter-clockwise, so (dy, -dx) turns each edge a quarter turn
                // clockwise, which points outward. Each side gets its own four vertices so that
                // its normal is not shared with the faces.
                V3 n = new V3(oy[j] - oy[k], ox[k] - ox[j], 0).Norm;
                uint s = (uint)(v.Count / 10);
                Vert(ox[k], oy[k], HZ, n.X, n.Y, 0);
                Vert(ox[j], oy[j], HZ, n.X, n.Y, 0);
                Vert(ox[j], oy[j], -HZ, n.X, n.Y, 0);
                Vert(ox[k], oy[k], -HZ, n.X, n.Y, 0);
                ix.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }

            // The farthest vertices are the tips on either face, at distance √(1 + HZ²) from the
            // centre; with HZ = 0.15 that is about 1.011, so Norm is about 0.989.
            var m = new Mesh { Verts = ix.Count, Norm = 1 / (float)Math.Sqrt(1 + HZ * HZ) };
            m.Vao = gl.GenVertexArray();
            // The element buffer binding below is recorded in this VAO, and the VAO is left bound
            // on return for the instance attributes added by the caller.
            gl.BindVertexArray(m.Vao);
            m.Vbo = gl.GenBuffer();
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, m.Vbo);
            gl.BufferData<float>(BufferTargetARB.ArrayBuffer, v.ToArray(), BufferUsageARB.StaticDraw);
            m.Ibo = gl.GenBuffer();
            gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, m.Ibo);
            gl.BufferData<uint>(BufferTargetARB.ElementArrayBuffer, ix.ToArray(), BufferUsageARB.StaticDraw);
            // Attributes 0 to 3 hold 3, 3, 3 and 1 floats at byte offsets 0, 12, 24 and 36 in each
            // 40-byte vertex.
            int[] size = { 3, 3, 3, 1 }, off = { 0, 12, 24, 36 };
            for (uint a = 0; a < 4; a++)
            {
                gl.EnableVertexAttribArray(a);
                gl.VertexAttribPointer(a, size[a], VertexAttribPointerType.Float, false, 40, (void*)off[a]);
            }

            return m;
        }
    }
}
