using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using System;

namespace AlnoVio.Cross.Droid
{
    /// <summary>
    /// Draws a filled circle in the FillColor, as large as the shorter side of the view allows.
    /// </summary>
    public class EllipseView : View
    {
        public EllipseView(Context context) :
            base(context)
        {
        }

        public EllipseView(Context context, IAttributeSet attrs) :
            base(context, attrs)
        {
        }

        public EllipseView(Context context, IAttributeSet attrs, int defStyleAttr) :
            base(context, attrs, defStyleAttr)
        {
        }

        public EllipseView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) :
            base(context, attrs, defStyleAttr, defStyleRes)
        {
        }

        public Color FillColor { get; set; }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            Paint paint = new Paint();

            //Smooth out edges of what is drawn without affecting shape.
            //Important for non orthogonal shapes
            paint.Flags = PaintFlags.AntiAlias;
            paint.SetStyle(Paint.Style.Fill);
            paint.Color = FillColor;

            // The centre is in the view's own coordinates. For a 100x60 view this gives a
            // centre of (50, 30) and a radius of 30.
            float cx = (this.Width / 2);
            float cy = (this.Height / 2);
            // Integer division, so an odd size rounds down: a 101-pixel width gives a radius of
            // 50.
            int radius = Math.Min(this.Width, this.Height)/2;

            canvas.DrawCircle(cx, cy, radius, paint);
        }
    }
}
