/*
 * Defines how one overlay frame is built from separate layers, and the buffer that frame is
 * returned in. A caller gives the compositor background, strokes, cursor and notification bitmaps,
 * sets positions, alpha and brightness, then calls Compose to get a CompositorResult. The result
 * owns an unmanaged block of Height × Stride bytes that stays valid until it is disposed.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using log4net;
using Valve.VR;
using SD2D1 = SharpDX.Direct2D1;
using SDWIC = SharpDX.WIC;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SharpDX.Direct2D1;

namespace VRKneeboardLib
{
    public abstract class VRCompositor : IDisposable
    {
        public float Dpi { get; } = 96.0f;

        /// <summary>
        /// size in pixels'Dpi
        /// </summary>
        public int CursorSize { get; set; } = 8;

        public System.Drawing.Point StrokesPosition { get; set; }
        public System.Drawing.Point? CursorPosition { get; set; }

        /// <summary>
        /// When the overlay does not handle alpha or brightness in software, the refresher assigns
        /// -1.0 to Alpha and Brightness instead of a level.
        /// </summary>
        public float Alpha { get; set; }
        public float NotificationAlpha { get; set; } = 1.0f;
        public float Brightness { get; set; }
        public abstract bool TestMode { get; set; }
        public abstract void SetBackgroundImage(BitmapSource bmp);
        public abstract void SetStrokesImage(BitmapSource bmp);
        public abstract void SetCursorImage(BitmapSource bmp);
        public abstract void SetNotificationImage(BitmapSource bmp);
        public abstract CompositorResult Compose();

        #region IDisposable Support
        /// <summary>
        /// The base class holds nothing to release, so this does nothing; subclasses override it to
        /// free their own resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        // Ce code est ajouté pour implémenter correctement le modèle supprimable.
        public void Dispose()
        {
            // Ne changez pas ce code. Placez le code de nettoyage dans Dispose(bool disposing) ci-dessus.
            Dispose(true);
        }
        #endregion
    }

    public class CompositorResult : IDisposable
    {
        private bool disposedValue = false;

        public IntPtr Data { get; private set; }
        public int Stride { get; }
        public int Width { get; }
        public int Height { get; }

        public CompositorResult(int w, int h, int stride)
        {
            Width = w;
            Height = h;
            Stride = stride;
            // Stride is the byte length of one row, so a 100 × 50 frame with a stride of 400 gets
            // 20000 bytes.
            Data = Marshal.AllocHGlobal(h * stride);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag turns a second Dispose into a no-op, so the buffer is freed once and Data
            // then reads IntPtr.Zero.
            if (!disposedValue)
            {
                if (disposing)
                {
                    Marshal.FreeHGlobal(Data);
                    Data = IntPtr.Zero;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
