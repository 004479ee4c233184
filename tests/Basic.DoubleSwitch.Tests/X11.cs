/*
 * Closes top-level X windows by title the way a window manager does: it opens the display, lists
 * the root window's direct children, and sends each child whose name equals the title a
 * WM_PROTOCOLS client message carrying WM_DELETE_WINDOW. The program receives this as if a user
 * had closed its window.
 */
using System;
using System.Runtime.InteropServices;

namespace Basic.DoubleSwitch.Tests
{
    /// <summary>
    /// 像窗口管理器关闭窗口那样，向顶层窗口发送 WM_DELETE_WINDOW
    /// </summary>
    internal static class X11
    {
        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11")]
        private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11")]
        private static extern int XQueryTree(IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11")]
        private static extern int XFetchName(IntPtr display, IntPtr w, out IntPtr name);
        [DllImport("libX11")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11")]
        private static extern int XSendEvent(IntPtr display, IntPtr w, bool propagate, IntPtr mask, long[] ev);
        [DllImport("libX11")]
        private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// 关闭标题为 title 的窗口，返回找到的窗口数
        /// </summary>
        public static int Close(string title)
        {
            // Falls back to :99, matching the DISPLAY that Node.Start sets for the program.
            IntPtr display = XOpenDisplay(Environment.GetEnvironmentVariable("DISPLAY") ?? ":99");
            IntPtr root, parent, children;
            int count, found = 0;
            XQueryTree(display, XDefaultRootWindow(display), out root, out parent, out children, out count);
            for (int i = 0; i < count; i++)
            {
                // children is a C array of window IDs, each pointer-sized, so entry i sits at
                // offset i * IntPtr.Size.
                IntPtr w = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                IntPtr name;
                // XFetchName returns nonzero only when the window has a name; the title must match
                // exactly.
                if (XFetchName(display, w, out name) != 0 && Marshal.PtrToStringAnsi(name) == title)
                {
                    // XClientMessageEvent：type、serial、send_event、display、window、message_type、format、data
                    long[] ev = new long[24];
                    ev[0] = 33;
                    ev[4] = w.ToInt64();
                    ev[5] = XInternAtom(display, "WM_PROTOCOLS", false).ToInt64();
                    // Format 32 makes the receiver read the data as longs, so data[0] carries the
                    // WM_DELETE_WINDOW atom.
                    ev[6] = 32;
                    ev[7] = XInternAtom(display, "WM_DELETE_WINDOW", false).ToInt64();
                    // With an empty event mask, Xlib delivers the event to the client that created
                    // the window, which here is the program.
                    XSendEvent(display, w, false, IntPtr.Zero, ev);
                    found++;
                }
            }
            XCloseDisplay(display);
            return found;
        }
    }
}
