// Stand-in for the Android platform: Android.Views, Android.Widget, Android.Graphics, Android.Util and
// Android.Runtime as 003 calls them. Views hold their state for the host to show; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;

namespace Android.Views
{
    public class ContextThemeWrapper : ContextWrapper
    {
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        /// <summary>
        /// Attributes and styles are ignored in this stub; on Android these constructors apply them
        /// to the new view.
        /// </summary>
        public View(Context context, IAttributeSet attrs) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context) { }

        public int Id { get; set; }
        public Context Context { get; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Enabled { get; set; } = true;
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        /// <summary>Set by Invalidate until the host draws the view again.</summary>
        public bool IsInvalidated { get; private set; }

        public float GetX() => X;
        public float GetY() => Y;

        /// <summary>
        /// This only raises a flag for the host; Android instead schedules a redraw that calls
        /// OnDraw later on the UI thread.
        /// </summary>
        public void Invalidate() => IsInvalidated = true;

        /// <summary>Draws the view onto the canvas (the host's call).</summary>
        public void Draw(Canvas canvas)
        {
            IsInvalidated = false;
            OnDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas) { }

        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public IReadOnlyList<View> Children => children;

        public void AddView(View child) => children.Add(child);

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height) { Width = width; Height = height; }

            public int Width { get; }
            public int Height { get; }
        }
    }

    [Flags]
    public enum WindowManagerFlags { DismissKeyguard = 4194304, KeepScreenOn = 128, ShowWhenLocked = 524288, TurnScreenOn = 2097152 }

    public enum WindowFeatures { NoTitle = 1 }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }
        public HashSet<WindowFeatures> Features { get; } = new HashSet<WindowFeatures>();

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
    }

    public enum Keycode { Back = 4 }

    public class KeyEvent : Java.Lang.Object
    {
    }

    public class Display : Java.Lang.Object
    {
        public DisplayState State { get; set; } = DisplayState.On;
    }

    public enum DisplayState { Unknown = 0, Off = 1, On = 2 }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }

        public string Text { get; set; }
        public Typeface Typeface { get; set; }
        public bool AllCaps { get; private set; }
        public Color TextColor { get; private set; }

        public void SetAllCaps(bool allCaps) => AllCaps = allCaps;

        public void SetTextColor(Color color) => TextColor = color;
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }

        public Color BackgroundColor { get; private set; }

        public event EventHandler Click;

        public void SetBackgroundColor(Color color) => BackgroundColor = color;

        /// <summary>A tap on the button (the host's call).</summary>
        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }
    }

    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }

        public Orientation Orientation { get; set; }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public static Color Transparent => new Color(0, 0, 0, 0);
        public static Color Black => new Color(0, 0, 0, 255);

        /// <summary>#RRGGBB or #AARRGGBB, as Android parses them.</summary>
        public static Color ParseColor(string colorString)
        {
            // Only hex forms are read here; Android also accepts color names such as red or blue
            // and takes only 7 or 9 characters, while this stub also reads an 8-character string.
            if (colorString == null || colorString.Length < 7 || colorString[0] != '#')
                throw new ArgumentException("Unknown color " + colorString);
            var value = uint.Parse(colorString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (colorString.Length == 7) value |= 0xFF000000;
            return new Color((int)(value >> 16) & 0xFF, (int)(value >> 8) & 0xFF, (int)value & 0xFF, (int)(value >> 24) & 0xFF);
        }

        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public class Typeface : Java.Lang.Object
    {
        Typeface(string asset) { Asset = asset; }

        public string Asset { get; }

        public static Typeface CreateFromAsset(AssetManager mgr, string path)
        {
            using (mgr.Open(path)) { }
            return new Typeface(path);
        }
    }

    /// <summary>Records the shapes drawn on it.</summary>
    public class Canvas : Java.Lang.Object
    {
        public List<string> Drawn { get; } = new List<string>();

        public void DrawCircle(float cx, float cy, float radius, Paint paint) =>
            Drawn.Add(string.Format(CultureInfo.InvariantCulture, "circle {0},{1} r{2} {3}", cx, cy, radius, paint.Color));
    }

    [Flags]
    public enum PaintFlags { AntiAlias = 1 }

    public class Paint : Java.Lang.Object
    {
        public PaintFlags Flags { get; set; }
        public Color Color { get; set; }
        public Style PaintStyle { get; private set; }

        public void SetStyle(Style style) => PaintStyle = style;

        public sealed class Style : Java.Lang.Object
        {
            Style() { }

            public static readonly Style Fill = new Style();
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap(int resourceId) { ResourceId = resourceId; }

        public int ResourceId { get; }
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// The resource is never read here and a Bitmap with the id always comes back; Android
        /// decodes the image and returns null when it cannot.
        /// </summary>
        public static Bitmap DecodeResource(Resources res, int id) => new Bitmap(id);
    }
}

namespace Android.Util
{
    public interface IAttributeSet { }

    public static class Log
    {
        public static int Info(string tag, string msg)
        {
            // Writes to standard error and returns 0; Android's Log.i writes to logcat and returns
            // the number of bytes written.
            Console.Error.WriteLine("I/" + tag + ": " + msg);
            return 0;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class Extensions
    {
        public static T JavaCast<T>(this Java.Lang.Object instance) where T : Java.Lang.Object => (T)instance;
    }
}
