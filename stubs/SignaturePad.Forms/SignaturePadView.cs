// Stand-in for the SignaturePad.Forms package: the pad keeps the strokes the person at the device program
// draws (AddStroke, in the view's coordinates) and gives them back as a real picture (PNG) of those strokes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Stubs;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    /// <summary>
    /// Strokes are drawn into an RGBA buffer here. First the buffer is filled with any set
    /// BackgroundColor. GetImageStreamAsync then walks each segment in steps of at most half a
    /// unit, so a 3-unit segment takes 6 steps. At each step it stamps a filled disc of radius
    /// StrokeWidth/2 (at least 0.5), and the result is encoded with Pictures.Png. With cropping,
    /// the picture is bounded to the points plus a margin of StrokeWidth (at least 1). Without
    /// cropping, it starts at the origin and spans the view's size or the farthest point, whichever
    /// is larger.
    /// </summary>
    public enum SignatureImageFormat
    {
        Png
    }

    public class SignaturePadView : Grid
    {
        public static readonly BindableProperty CaptionTextProperty =
            BindableProperty.Create(nameof(CaptionText), typeof(string), typeof(SignaturePadView), "Sign here");

        public static readonly BindableProperty ClearTextProperty =
            BindableProperty.Create(nameof(ClearText), typeof(string), typeof(SignaturePadView), "Clear");

        public static readonly BindableProperty StrokeColorProperty =
            BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(SignaturePadView), Color.Black);

        public static readonly BindableProperty StrokeWidthProperty =
            BindableProperty.Create(nameof(StrokeWidth), typeof(float), typeof(SignaturePadView), 2f);

        private readonly List<Point[]> _strokes = new List<Point[]>();

        public string CaptionText
        {
            get => (string)GetValue(CaptionTextProperty);
            set => SetValue(CaptionTextProperty, value);
        }

        public string ClearText
        {
            get => (string)GetValue(ClearTextProperty);
            set => SetValue(ClearTextProperty, value);
        }

        public Color StrokeColor
        {
            get => (Color)GetValue(StrokeColorProperty);
            set => SetValue(StrokeColorProperty, value);
        }

        public float StrokeWidth
        {
            get => (float)GetValue(StrokeWidthProperty);
            set => SetValue(StrokeWidthProperty, value);
        }

        public IEnumerable<IEnumerable<Point>> Strokes => _strokes;

        public bool IsBlank => _strokes.Count == 0;

        /// <summary>Device program hook: the person draws one stroke through these points.</summary>
        public void AddStroke(IEnumerable<Point> points)
        {
            var stroke = points.ToArray();
            if (stroke.Length > 0)
            {
                _strokes.Add(stroke);
            }
        }

        /// <summary>Device program hook: the person taps the clear button.</summary>
        public void Clear() => _strokes.Clear();

        /// <summary>The drawing as a picture, or null when nothing is drawn.</summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat imageFormat, bool shouldCrop = true, bool keepAspectRatio = true)
        {
            if (IsBlank)
            {
                return Task.FromResult<Stream>(null);
            }
            var pad = Math.Max(StrokeWidth, 1f);
            var points = _strokes.SelectMany(s => s).ToList();
            double left = 0, top = 0, right, bottom;
            if (shouldCrop)
            {
                left = points.Min(p => p.X) - pad;
                top = points.Min(p => p.Y) - pad;
                right = points.Max(p => p.X) + pad;
                bottom = points.Max(p => p.Y) + pad;
            }
            else
            {
                right = Math.Max(Width > 0 ? Width : WidthRequest, points.Max(p => p.X) + pad);
                bottom = Math.Max(Height > 0 ? Height : HeightRequest, points.Max(p => p.Y) + pad);
            }
            var width = (int)Math.Ceiling(right - left);
            var height = (int)Math.Ceiling(bottom - top);
            var rgba = new byte[width * height * 4];
            if (!BackgroundColor.IsDefault)
            {
                for (var i = 0; i < rgba.Length; i += 4) SetPixel(rgba, i, BackgroundColor);
            }
            var radius = Math.Max(StrokeWidth / 2, 0.5);
            foreach (var stroke in _strokes)
            {
                for (var i = 0; i < stroke.Length; i++)
                {
                    var from = stroke[i];
                    var to = i + 1 < stroke.Length ? stroke[i + 1] : from;
                    var steps = Math.Max(1, (int)Math.Ceiling(from.Distance(to) * 2));
                    for (var s = 0; s <= steps; s++)
                    {
                        var x = from.X + (to.X - from.X) * s / steps - left;
                        var y = from.Y + (to.Y - from.Y) * s / steps - top;
                        Stamp(rgba, width, height, x, y, radius);
                    }
                }
            }
            return Task.FromResult<Stream>(new MemoryStream(Pictures.Png(width, height, rgba)));
        }

        private void Stamp(byte[] rgba, int width, int height, double cx, double cy, double radius)
        {
            for (var y = Math.Max(0, (int)(cy - radius)); y <= Math.Min(height - 1, (int)(cy + radius)); y++)
            {
                for (var x = Math.Max(0, (int)(cx - radius)); x <= Math.Min(width - 1, (int)(cx + radius)); x++)
                {
                    if ((x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy) <= radius * radius)
                    {
                        SetPixel(rgba, (y * width + x) * 4, StrokeColor);
                    }
                }
            }
        }

        private static void SetPixel(byte[] rgba, int offset, Color color)
        {
            rgba[offset] = (byte)(color.R * 255);
            rgba[offset + 1] = (byte)(color.G * 255);
            rgba[offset + 2] = (byte)(color.B * 255);
            rgba[offset + 3] = (byte)(color.A * 255);
        }
    }
}
