/*
 * Draws a filled dot in a settable colour on a canvas fixed at 4 by 4 units; setting Foreground to
 * a new colour swaps the brush and forces a redraw.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VRKneeboardLib.Controls
{
    public class CursorCanvas : Canvas
    {
        private readonly Point Center;

        public Color Foreground
        {
            get => _brush.Color;
            set
            {
                // An unchanged colour skips both the new brush and the redraw.
                if (!_brush.Color.Equals(value))
                {
                    _brush = new SolidColorBrush(value);
                    InvalidateVisual();
                }
            }
        }

        private SolidColorBrush _brush = Brushes.Black;

        public CursorCanvas()
        {
            this.Width = 4;
            this.Height = 4;
            this.Center = new Point(Width / 2, Height / 2);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Radius 4 around the centre (2,2) gives a circle spanning -2 to 6 on each axis.
            dc.DrawEllipse(_brush, null, Center, 4, 4);
        }
    }
}
