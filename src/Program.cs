/*
 * Opens a GLFW window with an OpenGL 3.3 core context, builds a Renderer on it and redraws once
 * per loop until the window is asked to close or Escape is down. Main must call Open before Gl and
 * the Renderer, because GL entry points are looked up and shaders compiled through the context
 * that Open makes current. Each pass reads the framebuffer size, draws with the seconds elapsed
 * since start, then swaps and polls events. The Settings it builds are shared with the Renderer,
 * which reads Hdr and PeakNits from them on every frame.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Silk.NET.OpenGL;

namespace SpangledSaver
{
    internal static class Program
    {
        // the few GLFW calls the saver needs
        [DllImport("glfw")] static extern int glfwInit();
        [DllImport("glfw")] static extern void glfwWindowHint(int hint, int value);
        [DllImport("glfw")] static extern IntPtr glfwCreateWindow(int w, int h, string title, IntPtr mon, IntPtr share);
        [DllImport("glfw")] static extern void glfwMakeContextCurrent(IntPtr win);
        [DllImport("glfw")] static extern void glfwSwapInterval(int n);
        [DllImport("glfw")] static extern IntPtr glfwGetProcAddress(string name);
        [DllImport("glfw")] static extern int glfwWindowShouldClose(IntPtr win);
        [DllImport("glfw")] static extern void glfwSetInputMode(IntPtr win, int mode, int value);
        [DllImport("glfw")] static extern int glfwGetKey(IntPtr win, int key);
        [DllImport("glfw")] static extern void glfwGetFramebufferSize(IntPtr win, out int w, out int h);
        [DllImport("glfw")] static extern void glfwSwapBuffers(IntPtr win);
        [DllImport("glfw")] static extern void glfwPollEvents();
        [DllImport("glfw")] static extern void glfwTerminate();

        const int VISIBLE = 0x20004, MAJOR = 0x22002, MINOR = 0x22003, PROFILE = 0x22008, CORE = 0x32001;
        const int STICKY_KEYS = 0x33002, KEY_ESCAPE = 256;

        static void Main(string[] args)
        {
            var st = new Settings();
            // HDR is on only when there is exactly one argument and it is "/hdr"; no arguments or
            // any other arguments give SDR.
            st.Hdr = args.Length == 1 && args[0] == "/hdr";
            IntPtr win = Open(true);
            // Gl resolves functions through the context that Open just made current, and the
            // Renderer constructor already issues GL calls, so these two cannot move above Open.
            var r = new Renderer(Gl(), st);
            glfwSetInputMode(win, STICKY_KEYS, 1);    // a press between two slow frames still counts
            var clock = Stopwatch.StartNew();
            // glfwGetKey returns nonzero while Escape is pressed, and sticky keys hold that state
            // until it is read, so either condition ends the loop.
            while (glfwWindowShouldClose(win) == 0 && glfwGetKey(win, KEY_ESCAPE) == 0)
            {
                glfwGetFramebufferSize(win, out int w, out int h);
                if (w > 0 && h > 0) r.Draw(clock.Elapsed.TotalSeconds, w, h);   // not while minimised
                glfwSwapBuffers(win);
                glfwPollEvents();
            }

            glfwTerminate();
        }

        /// <summary>A resizable 1280x720 window with a current OpenGL 3.3 core context.</summary>
        internal static IntPtr Open(bool visible)
        {
            // Any failure throws before a window exists, so callers never get a zero handle back.
            if (glfwInit() == 0) throw new InvalidOperationException("GLFW could not start");
            glfwWindowHint(VISIBLE, visible ? 1 : 0);
            glfwWindowHint(MAJOR, 3);
            glfwWindowHint(MINOR, 3);
            glfwWindowHint(PROFILE, CORE);
            IntPtr win = glfwCreateWindow(1280, 720, "SpangledSaver", IntPtr.Zero, IntPtr.Zero);
            if (win == IntPtr.Zero) throw new InvalidOperationException("no OpenGL 3.3 core window");
            glfwMakeContextCurrent(win);
            // An interval of 1 makes each swap wait for a display refresh, which paces the render
            // loop to the monitor.
            glfwSwapInterval(1);
            return win;
        }

        /// <summary>
        /// GetApi looks up each GL function by name through glfwGetProcAddress, which only yields
        /// usable entry points while a context is current on this thread.
        /// </summary>
        internal static GL Gl() { return GL.GetApi(glfwGetProcAddress); }
    }
}
