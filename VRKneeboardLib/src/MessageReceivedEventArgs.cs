/*
 * Holds the window handle, message id, wParam and lParam of one window message as values set by
 * the constructor, with private setters so only this class can change them.
 */
using System;
using System.Windows.Interop;

namespace VRKneeboardLib
{
    public class MessageReceivedEventArgs
    {
        public IntPtr hwnd { get; private set; }
        public int msg { get; private set; }
        public IntPtr wParam { get; private set; }
        public IntPtr lParam { get; private set; }
        public IntPtr result { get; private set; }

        public MessageReceivedEventArgs(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            this.hwnd = hwnd;
            this.msg = msg;
            this.wParam = wParam;
            this.lParam = lParam;
        }
    }
}
