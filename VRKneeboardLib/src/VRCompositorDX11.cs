/*
 * Composes a kneeboard frame on the GPU with Direct2D over a Direct3D 11 device and hands it back
 * as CPU-side pixels. The setter methods upload WPF images into layer bitmaps, and the background
 * setter also sizes the draw, final-pass and CPU-read bitmaps to match the background. Compose
 * draws the background, strokes, notification and cursor in that order and may add a brightness
 * pass. It then copies the final target into a CompositorResult. The setters and Compose share one
 * lock, so no layer is replaced while a frame is being drawn. In test mode each retrieved frame is
 * also shown in a WPF window.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using log4net;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Rectangle = System.Drawing.Rectangle;
using Size2 = SharpDX.Size2;
using Device = SharpDX.Direct3D11.Device;
using DeviceContext = SharpDX.Direct2D1.DeviceContext;
using DxgiDevice = SharpDX.DXGI.Device;

namespace VRKneeboardLib
{
    public class VRCompositorDX11 : VRCompositor
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The immediate context of this device is flushed after each background, strokes and
        /// cursor upload, and its DXGI interface backs the Direct2D device.
        /// </summary>
        public readonly Device _d3DDevice;

        private bool _testMode;
        /// <summary>
        /// The setter shows or hides the test window straight away.
        /// </summary>
        public override bool TestMode
        {
            get => _testMode;
            set
            {
                _testMode = value;
                UpdateTestWindow();
            }
        }

        private readonly SharpDX.Direct2D1.Device _d2DDevice;
        private readonly DeviceContext _d2DDeviceContext;

        private Bitmap1 _background;
        private Bitmap1 _strokes;
        private Bitmap1 _cursor;
        private Bitmap1 _notification;
        /// <summary>
        /// A single effect instance is reused for every frame, and Compose rebinds its input each
        /// time.
        /// </summary>
        private readonly SharpDX.Direct2D1.Effects.Brightness _brightnessEffect;

        /// <summary>
        /// This is the intermediate target, used only when a brightness pass runs. Otherwise layers
        /// are drawn straight into _finalPassBitmap, which is always the bitmap copied to the CPU.
        /// </summary>
        private Bitmap1 _drawBitmap;
        private Bitmap1 _finalPassBitmap;
        /// <summary>
        /// This is a staging bitmap that cannot be drawn into but can be mapped for reading, so the
        /// GPU frame is copied here before its bytes are read.
        /// </summary>
        private Bitmap1 _cpuBitmap;

        /// <summary>
        /// This fixed-size window and its render target exist only to show frames in test mode. The
        /// render target is created on the first switch into test mode.
        /// </summary>
        private readonly System.Windows.Window _win;
        private WindowRenderTarget _wrt;

        public VRCompositorDX11()
        {
            // BGRA support is required for Direct2D interop. Feature level 11.1 is tried first,
            // then 11.0.
            _d3DDevice = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport, 
                new[] { SharpDX.Direct3D.FeatureLevel.Level_11_1, SharpDX.Direct3D.FeatureLevel.Level_11_0});

            // Building the Direct2D device from the Direct3D device's DXGI interface lets both
            // work on the same GPU resources.
            var d2DDevice = new SharpDX.Direct2D1.Device(_d3DDevice.QueryInterface<DxgiDevice>());
            _d2DDevice = d2DDevice;
            var d2DDeviceContext = new DeviceContext(d2DDevice, DeviceContextOptions.None);
            // The base-class Dpi is only a starting value, because Compose resets the context DPI
            // to the background's DPI on every frame.
            d2DDeviceContext.DotsPerInch = new Size2F(Dpi, Dpi);
            d2DDeviceContext.AntialiasMode = AntialiasMode.PerPrimitive;
            d2DDeviceContext.TextAntialiasMode = TextAntialiasMode.Cleartype;
            _d2DDeviceContext = d2DDeviceContext;

            _brightnessEffect = new SharpDX.Direct2D1.Effects.Brightness(_d2DDeviceContext);

            _win = new System.Windows.Window()
            {
                Width = 535,
                Height = 893
            };
        }

        /// <summary>
        /// Creates the window render target once and keeps it while the window is hidden, so
        /// switching test mode back on reuses it. Its pixel size is taken from the window size when
        /// it is created.
        /// </summary>
        private void UpdateTestWindow()
        {
            if (_testMode)
            {
                _win.Show();
                if (_wrt == null)
                {
                    var wih = new WindowInteropHelper(_win);
                    _wrt = new WindowRenderTarget(_d2DDeviceContext.Factory,
                        new RenderTargetProperties(new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied)), new HwndRenderTargetProperties()
                        {
                            Hwnd = wih.Handle,
                            PixelSize = new Size2((int)_win.Width, (int)_win.Height),
                            PresentOptions = PresentOptions.Immediately
                        });
                }
            }
            else
            {
                _win.Hide();
            }

        }

        /// <summary>
        /// Guards every layer bitmap and frame bitmap, because the setters and Compose may be
        /// called from different threads.
        /// </summary>
        private readonly object _lockObj = new object();

        /// <summary>
        /// Replaces the background and resizes the frame bitmaps to it. Passing null clears the
        /// background, after which Compose returns null. The frame bitmaps are then kept for later
        /// use. The DPI is truncated to an integer, so 96.5 becomes 96.
        /// </summary>
        public override void SetBackgroundImage(BitmapSource bmp)
        {
            lock (_lockObj)
            {
                _background?.Dispose();
                if (bmp == null)
                {
                    _background = null;
                    return;
                }

                _background = LoadBitmap(bmp);

                // Runs even when the upload failed and _background is null. The frame bitmaps
                // follow the source image's pixel size.
                CheckOutBitmaps(bmp.PixelWidth, bmp.PixelHeight, (int)bmp.DpiX);

                // Extremely important to avoid horrifying memory leaks
                _d3DDevice.ImmediateContext.Flush();
            }
        }

        /// <summary>
        /// The strokes layer keeps its own pixel size and is placed at StrokesPosition, so it does
        /// not resize the frame bitmaps.
        /// </summary>
        public override void SetStrokesImage(BitmapSource bmp)
        {
            lock (_lockObj)
            {
                _strokes?.Dispose();
                if (bmp == null)
                {
                    _strokes = null;
                    return;
                }

                _strokes = LoadBitmap(bmp);

                // Extremely important to avoid horrifying memory leaks
                _d3DDevice.ImmediateContext.Flush();
            }
        }

        /// <summary>
        /// The cursor image is stretched to a CursorSize square when drawn, whatever its own size.
        /// </summary>
        public override void SetCursorImage(BitmapSource bmp)
        {
            lock (_lockObj)
            {
                _cursor?.Dispose();
                if (bmp == null)
                {
                    _cursor = null;
                    return;
                }

                _cursor = LoadBitmap(bmp);

                // Extremely important to avoid horrifying memory leaks
                _d3DDevice.ImmediateContext.Flush();
            }
        }

        /// <summary>
        /// The notification layer is drawn centred on the background, with its opacity scaled by
        /// NotificationAlpha.
        /// </summary>
        public override void SetNotificationImage(BitmapSource bmp)
        {
            lock (_lockObj)
            {
                _notification?.Dispose();
                if (bmp == null)
                {
                    _notification = null;
                    return;
                }

                _notification = LoadBitmap(bmp);
            }
        }

        /// <summary>
        /// Returns null when no background is set, or when any step throws; the exception is
        /// logged. A Brightness outside the range [0, 1) skips the brightness pass, so layers are
        /// drawn directly into the final-pass bitmap. For example, Brightness 0.5 draws into
        /// _drawBitmap and then filters it into _finalPassBitmap, while -1 or 1 draws straight into
        /// _finalPassBitmap.
        /// </summary>
        public override CompositorResult Compose()
        {
            lock (_lockObj)
            {
                if (_background == null)
                {
                    return null;
                }

                try
                {
                    if (Brightness < 0 || Brightness >= 1)
                    {
                        _d2DDeviceContext.Target = _finalPassBitmap;
                    }
                    else
                    {
                        _d2DDeviceContext.Target = _drawBitmap;
                    }

                    _d2DDeviceContext.BeginDraw();
                    // Clearing to opaque white means any transparent areas in the layers show as
                    // white.
                    _d2DDeviceContext.Clear(new RawColor4(1f, 1, 1, 1));
                    // Matching the context DPI to the background makes the background's DIP size
                    // cover its pixels one to one. All rectangles below are in DIPs at this DPI.
                    _d2DDeviceContext.DotsPerInch = _background.DotsPerInch;
                    // A negative Alpha means fully opaque, and the same rule is used for every
                    // layer.
                    _d2DDeviceContext.DrawBitmap(_background,
                        Alpha >= 0 ? Alpha : 1.0f,
                        BitmapInterpolationMode.NearestNeighbor);
                    _d2DDeviceContext.Flush();

                    if (_strokes != null)
                    {
                        // The strokes are drawn unscaled, with their top-left corner at
                        // StrokesPosition.
                        _d2DDeviceContext.DrawBitmap(_strokes,
                            new RawRectangleF(StrokesPosition.X, StrokesPosition.Y,
                                StrokesPosition.X + _strokes.Size.Width, StrokesPosition.Y + _strokes.Size.Height),
                            Alpha >= 0 ? Alpha : 1.0f,
                            BitmapInterpolationMode.NearestNeighbor);
                        _d2DDeviceContext.Flush();
                    }

                    if (_notification != null)
                    {
                        // The half sizes are truncated to integers. For a 1000-wide background and
                        // a 301-wide notification, centerX is 500 and the rectangle spans 350 to
                        // 650, so the notification is drawn 300 wide.
                        var centerX = _background.Size.Width / 2;
                        var centerY = _background.Size.Height / 2;

                        _d2DDeviceContext.DrawBitmap(_notification, new RawRectangleF(centerX - ((int)(_notification.Size.Width / 2)), centerY - ((int)(_notification.Size.Height / 2)),
                            centerX + ((int)(_notification.Size.Width / 2)), centerY + ((int)(_notification.Size.Height / 2))),
                            NotificationAlpha * (Alpha >= 0 ? Alpha : 1.0f),
                            BitmapInterpolationMode.NearestNeighbor);
                        _d2DDeviceContext.Flush();
                    }

                    if (_cursor != null)
                    {
                        // The cursor is drawn only while a position is known, centred on it by
                        // integer division. With CursorSize 32 at (100, 200), the rectangle runs
                        // from (84, 184) to (116, 216).
                        if (CursorPosition.HasValue)
                        {
                            var point = new System.Drawing.Point(CursorPosition.Value.X - CursorSize / 2, CursorPosition.Value.Y - CursorSize / 2);
                            _d2DDeviceContext.DrawBitmap(_cursor, new RawRectangleF(point.X, point.Y,
                                    point.X + CursorSize, point.Y + CursorSize),
                                Alpha >= 0 ? Alpha : 1.0f,
                                BitmapInterpolationMode.NearestNeighbor);
                            _d2DDeviceContext.Flush();
                        }
                    }

                    _d2DDeviceContext.EndDraw();

                    // This second pass filters the drawn frame into the final-pass bitmap. A white
                    // point of (1, Brightness) maps full input white to the output level
                    // Brightness, with black kept at zero.
                    if (Brightness >= 0 && Brightness < 1)
                    {
                        _d2DDeviceContext.Target = _finalPassBitmap;
                        _brightnessEffect.SetInput(0, _drawBitmap, false);
                        _brightnessEffect.BlackPoint = new RawVector2(0, 0);
                        _brightnessEffect.WhitePoint = new RawVector2(1f, Brightness);
                        _d2DDeviceContext.BeginDraw();

                        _d2DDeviceContext.DrawImage(_brightnessEffect);
                        _d2DDeviceContext.EndDraw();
                    }

                    // The context target is the final-pass bitmap on both paths, so Retrieve
                    // copies the finished frame.
                    return Retrieve();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    _d2DDeviceContext.Flush();
                    return null;
                }
            }
        }

        /// <summary>
        /// Uploads a composed frame into a temporary bitmap on the window render target, draws it,
        /// and then disposes it, so one bitmap is created per frame. At 96 DPI, DIPs equal pixels.
        /// </summary>
        private void CopyToWindow(CompositorResult bitmap)
        {
            var bmp = new Bitmap(_wrt, new Size2(bitmap.Width, bitmap.Height), new BitmapProperties(new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied), 96, 96));
            bmp.CopyFromMemory(bitmap.Data, bitmap.Stride);

            _wrt.BeginDraw();
            _wrt.DrawBitmap(bmp, 1.0f, BitmapInterpolationMode.Linear);
            _wrt.EndDraw();
            bmp.Dispose();
        }

        /// <summary>
        /// Works like the other overload, but reads from a WPF bitmap's back buffer, which stays
        /// locked only while the pixels are copied.
        /// </summary>
        private void CopyToWindow(BitmapSource bitmap)
        {
            var wb = new WriteableBitmap(bitmap);
            wb.Lock();

            var bmp1 = new Bitmap(_wrt, new Size2(bitmap.PixelWidth, bitmap.PixelHeight), new BitmapProperties(new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied), 96, 96));
            bmp1.CopyFromMemory(wb.BackBuffer, wb.BackBufferStride);
            
            wb.Unlock();

            _wrt.BeginDraw();
            _wrt.DrawBitmap(bmp1, 1.0f, BitmapInterpolationMode.Linear);
            _wrt.EndDraw();
            bmp1.Dispose();
        }

        /// <summary>
        /// Copies the current render target into the staging bitmap, maps it, and copies Pitch
        /// times height bytes. The result keeps any GPU row padding, and its stride is the pitch.
        /// The bitmap is unmapped in the finally block even when the copy or the test-window draw
        /// throws.
        /// </summary>
        private CompositorResult Retrieve()
        {
            _cpuBitmap.CopyFromRenderTarget(_d2DDeviceContext, new RawPoint(0, 0));
            try
            {
                var rect = _cpuBitmap.Map(MapOptions.Read);
                var result = new CompositorResult(_cpuBitmap.PixelSize.Width, _cpuBitmap.PixelSize.Height, rect.Pitch);
                Utilities.CopyMemory(result.Data, rect.DataPointer, rect.Pitch * _cpuBitmap.PixelSize.Height);
                if (TestMode)
                {
                    // The test window is fed from the copied result before the unmap, while the
                    // copy is still held by this method.
                    CopyToWindow(result);
                }
                return result;
            }
            finally
            {
                _cpuBitmap.Unmap();
            }
        }

        /// <summary>
        /// Builds a GDI+ bitmap from the staging bitmap. Rows are copied one at a time, reading a
        /// full pitch and writing one GDI+ stride, because the two row widths can differ.
        /// </summary>
        private System.Drawing.Bitmap RetrieveBitmap()
        {
            var r = new Rectangle(0, 0, _cpuBitmap.PixelSize.Width, _cpuBitmap.PixelSize.Height);
            try
            {
                var rect = _cpuBitmap.Map(MapOptions.Read);
                _cpuBitmap.CopyFromRenderTarget(_d2DDeviceContext, new RawPoint(0, 0),
                    new RawRectangle(0, 0, _cpuBitmap.PixelSize.Width, _cpuBitmap.PixelSize.Height));
                var bmp = new System.Drawing.Bitmap(_cpuBitmap.PixelSize.Width, _cpuBitmap.PixelSize.Height,
                    PixelFormat.Format32bppArgb);
                var bmpBitmapData = bmp.LockBits(r, ImageLockMode.WriteOnly, bmp.PixelFormat);
                using (var src = new DataStream(rect.DataPointer, rect.Pitch * _cpuBitmap.PixelSize.Height, true,
                    false))
                {
                    var temp = new byte[rect.Pitch];
                    var dest = new DataStream(bmpBitmapData.Scan0, bmpBitmapData.Stride * bmpBitmapData.Height, false,
                        true);

                    // Very slow but required due to padding
                    for (var i = 0; i < _cpuBitmap.PixelSize.Height; i++)
                    {
                        src.Read(temp, 0, rect.Pitch);
                        dest.Write(temp, 0, bmpBitmapData.Stride);
                    }

                    bmp.UnlockBits(bmpBitmapData);
                    return bmp;
                }
            }
            finally
            {
                _cpuBitmap.Unmap();
            }
        }

        /// <summary>
        /// Recreates all three frame bitmaps, but only when the size differs from the current
        /// final-pass bitmap. A change of DPI alone keeps the existing bitmaps. For example, going
        /// from 1000×1500 to 1000×1600 rebuilds all three, while a second 1000×1500 image reuses
        /// them.
        /// </summary>
        private void CheckOutBitmaps(int width, int height, int dpi)
        {
            if (_finalPassBitmap == null || width != _finalPassBitmap.PixelSize.Width ||
                height != _finalPassBitmap.PixelSize.Height)
            {
                if (_drawBitmap != null)
                {
                    _drawBitmap.Dispose();
                }
                _drawBitmap = CreateRenderTargetBitmap(width, height, dpi);

                if (_finalPassBitmap != null)
                {
                    _finalPassBitmap.Dispose();
                }
                _finalPassBitmap = CreateRenderTargetBitmap(width, height, dpi);
                if (_cpuBitmap != null)
                {
                    _cpuBitmap.Dispose();
                }
                _cpuBitmap = CreateCpuReadBitmap(width, height, dpi);
            }
        }

        /// <summary>
        /// Copies the source's raw pixel bytes into a BGRA premultiplied bitmap, so the bytes are
        /// read in that layout. On failure the error is logged, the partly built bitmap is
        /// disposed, and null is returned.
        /// </summary>
        private Bitmap1 LoadBitmap(BitmapSource bmp)
        {
            var wb = new WriteableBitmap(bmp);
            wb.Lock();

            Bitmap1 result = null;
            try
            {
                result = CreateBitmap(wb.PixelWidth, wb.PixelHeight, (int)wb.DpiX);
                result.CopyFromMemory(wb.BackBuffer, wb.BackBufferStride);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                result?.Dispose();
                result = null;
            }
            finally
            {
                wb.Unlock();
            }

            return result;
        }

        /// <summary>
        /// Locks the GDI+ bitmap as 32bpp ARGB, copies it into a new Direct2D bitmap, and unlocks
        /// it in the finally block. On failure the error is logged and the result is null.
        /// </summary>
        private Bitmap1 LoadBitmap(System.Drawing.Bitmap bmp, int dpi)
        {
            var r = new Rectangle(0, 0, bmp.Width, bmp.Height);
            var bmpBitmapData = bmp.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            Bitmap1 result = null;
            try
            {
                result = CreateBitmap(bmp.Width, bmp.Height, dpi);
                result.CopyFromMemory(bmpBitmapData.Scan0, bmpBitmapData.Stride);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            finally
            {
                bmp.UnlockBits(bmpBitmapData);
            }
            return result;
        }

        /// <summary>
        /// There are three kinds of bitmap: Target bitmaps can be drawn into, plain bitmaps serve
        /// only as drawing sources, and CpuRead bitmaps can be mapped for reading but not drawn
        /// into.
        /// </summary>
        private Bitmap1 CreateRenderTargetBitmap(int width, int height, int dpi)
        {
            return new Bitmap1(_d2DDeviceContext, new Size2(width, height), new BitmapProperties1(new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied), dpi, dpi, BitmapOptions.Target));
        }

        private Bitmap1 CreateBitmap(int width, int height, int dpi)
        {
            return new Bitmap1(_d2DDeviceContext, new Size2(width, height), new BitmapProperties1(new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied), dpi, dpi, BitmapOptions.None));
        }

        private Bitmap1 CreateCpuReadBitmap(int width, int height, int dpi)
        {
            return new Bitmap1(_d2DDeviceContext, new Size2(width, height), new BitmapProperties1(new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied), dpi, dpi, BitmapOptions.CpuRead | BitmapOptions.CannotDraw));
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Releases the window, its render target, the frame and layer bitmaps, the brightness
        /// effect and the devices. The disposedValue flag makes repeated calls harmless.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _wrt?.Dispose();
                    _win?.Close();
                    _drawBitmap?.Dispose();
                    _finalPassBitmap?.Dispose();
                    _cpuBitmap?.Dispose();
                    _background?.Dispose();
                    _strokes?.Dispose();
                    _cursor?.Dispose();
                    _notification?.Dispose();
                    _brightnessEffect?.Dispose();
                    // The context and devices are released last, after every resource that was
                    // created from them.
                    _d2DDeviceContext?.Dispose();
                    _d2DDevice?.Dispose();
                    _d3DDevice?.Dispose();
                }

                disposedValue = true;
            }
            base.Dispose(disposing);
        }
        #endregion
    }

}
