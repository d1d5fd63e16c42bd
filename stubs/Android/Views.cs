// Stand-in for Android.Views, Android.Widget, Android.Graphics(.Drawables), Android.Webkit, Google.Android.Material's
// navigation bar views, AndroidX.AppCompat (App, Widget), AndroidX.Core.View and Android.Gms.Ads: plain objects with
// the properties the code sets and nothing rendered. Toasts are recorded for the host; touches come from the host
// (AndroidHost.Touch) and go through a small gesture detector; an ad never loads.
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Views;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum Keycode { Back = 4, VolumeUp = 24, VolumeDown = 25 }
    public enum KeyEventActions { Down = 0, Up = 1 }
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

    [Flags]
    public enum WindowManagerFlags { TranslucentStatus = 0x4000000, TranslucentNavigation = 0x8000000 }

    public sealed class KeyEvent : Java.Lang.Object
    {
        internal readonly KeyEventActions Action;
        internal readonly Keycode KeyCode;
        internal KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        internal MotionEvent(MotionEventActions action, float x, float y) { Action = action; X = x; Y = y; }
        public MotionEventActions Action { get; }
        internal readonly float X, Y;
        internal readonly long EventTime = Environment.TickCount64;
    }

    public sealed class Window : Java.Lang.Object
    {
        public void SetStatusBarColor(Color color) { }
        public void ClearFlags(WindowManagerFlags flags) { }
    }

    public interface IViewParent { }

    public interface IMenuItem
    {
        bool IsVisible { get; }
        IMenuItem SetVisible(bool visible);
    }

    public interface IMenu
    {
        IMenuItem Add(string title);
        int Size();
        IMenuItem GetItem(int index);
    }

    sealed class Menu : IMenu
    {
        readonly List<Item> _items = new();
        public IMenuItem Add(string title) { var item = new Item(title); _items.Add(item); return item; }
        public int Size() => _items.Count;
        public IMenuItem GetItem(int index) => _items[index];

        sealed class Item(string title) : IMenuItem
        {
            public string Title { get; } = title;
            public bool IsVisible { get; private set; } = true;
            public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
        }
    }

    public class View : Java.Lang.Object
    {
        public View(Context? context) => Context = context;

        public Context? Context { get; }
        // Nothing is laid out: every view has the size of a phone screen.
        public int Width { get; } = 1080;
        public int Height { get; } = 1920;
        public IViewParent? Parent { get; internal set; }
        public Drawable? Background { get; set; }
        public ViewStates Visibility { get; set; }
        public string? ContentDescription { get; set; }
        public ViewGroup.LayoutParams? LayoutParameters { get; set; }
        public event EventHandler? Click;

        public void SetMinimumWidth(int minWidth) { }
        public void SetMinimumHeight(int minHeight) { }
        public virtual void Draw(Canvas canvas) { }
        public virtual bool OnTouchEvent(MotionEvent e) => false;

        public bool PerformClick()
        {
            var handler = Click;
            handler?.Invoke(this, EventArgs.Empty);
            return handler != null;
        }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> _children = new();
        public ViewGroup(Context? context) : base(context) { }

        public int ChildCount => _children.Count;
        public View? GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;
        /// <summary>
        /// A child without layout parameters keeps null here; Android's ViewGroup generates default
        /// layout parameters for it instead.
        /// </summary>
        public void AddView(View child) => AddView(child, -1, child.LayoutParameters);

        /// <summary>
        /// A child that already has a parent is inserted anyway here, and its Parent is simply
        /// overwritten; Android throws an IllegalStateException in that case.
        /// </summary>
        public void AddView(View child, int index, LayoutParams? @params)
        {
            _children.Insert(index < 0 ? _children.Count : index, child);
            child.Parent = this;
            if (@params != null)
                child.LayoutParameters = @params;
        }

        public void RemoveView(View view)
        {
            if (_children.Remove(view))
                view.Parent = null;
        }

        public void RequestDisallowInterceptTouchEvent(bool disallowIntercept) { }

        public class LayoutParams : Java.Lang.Object
        {
            public LayoutParams(int width, int height) { }
        }
    }

    public sealed class GestureDetector
    {
        GestureDetector() { }

        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent? e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent? e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }
    }
}

namespace AndroidX.Core.View
{
    // Reads touch sequences as Android's detector does: tap, scroll, fling, long press after 500 ms.
    public sealed class GestureDetectorCompat : Java.Lang.Object
    {
        /// <summary>
        /// Slop and fling speed are fixed pixel values here, and slop is measured as the sum of the
        /// x and y distances (a 5 by 5 move counts as 10, past the slop of 8); Android takes both
        /// values from ViewConfiguration, scaled to the screen density, and compares the squared
        /// straight-line distance instead.
        /// </summary>
        const float TouchSlop = 8, MinFlingVelocity = 50;
        const int LongPressMs = 500;
        readonly GestureDetector.IOnGestureListener _listener;
        MotionEvent? _down, _last;
        bool _moved, _longPressed;
        Timer? _longPressTimer;

        public GestureDetectorCompat(Context context, GestureDetector.IOnGestureListener listener) => _listener = listener;

        public bool OnTouchEvent(MotionEvent e)
        {
            switch (e.Action)
            {
                // OnShowPress is never called here; Android calls it when a press is held briefly
                // without moving.
                case MotionEventActions.Down:
                    _down = _last = e;
                    _moved = _longPressed = false;
                    _longPressTimer?.Dispose();
                    _longPressTimer = new Timer(_ => AndroidHost.RunOnMainThread(() =>
                    {
                        if (_down == e && !_moved) { _longPressed = true; _listener.OnLongPress(e); }
                    }), null, LongPressMs, Timeout.Infinite);
                    return _listener.OnDown(e);
                case MotionEventActions.Move when _down != null:
                    if (!_moved && Math.Abs(e.X - _down.X) + Math.Abs(e.Y - _down.Y) < TouchSlop)
                        return false;
                    _moved = true;
                    _longPressTimer?.Dispose();
                    var handled = _listener.OnScroll(_down, e, _last!.X - e.X, _last.Y - e.Y);
                    _last = e;
                    return handled;
                case MotionEventActions.Up when _down != null:
                    _longPressTimer?.Dispose();
                    var down = _down;
                    _down = null;
                    if (_longPressed)
                        return false;
                    if (!_moved)
                        return _listener.OnSingleTapUp(e);
                    // Fling velocity here is the average over the whole gesture, from Down to Up:
                    // 300 px right in 600 ms gives vx = 300 / 0.6 = 500 px/s. Android's detector
                    // takes the velocity from a VelocityTracker, which weighs the last movements,
                    // so a slow drag that ends in a quick flick can fling there but not here. The
                    // duration is kept at 1 ms or more, which avoids a division by zero.
                    var seconds = Math.Max(e.EventTime - down.EventTime, 1) / 1000f;
                    var (vx, vy) = ((e.X - down.X) / seconds, (e.Y - down.Y) / seconds);
                    return Math.Max(Math.Abs(vx), Math.Abs(vy)) >= MinFlingVelocity && _listener.OnFling(down, e, vx, vy);
                default:
                    _longPressTimer?.Dispose();
                    _down = null;
                    return false;
            }
        }
    }
}

namespace Android.Systems
{
    // Only imported by the app; nothing of it is called.
    static class NamespaceAnchor { }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    // Shown toasts are recorded for the host (AndroidHost.Toasts).
    public sealed class Toast : Java.Lang.Object
    {
        readonly string? _text;
        readonly ToastLength _duration;
        Toast(string? text, ToastLength duration) { _text = text; _duration = duration; }
        public static Toast MakeText(Context? context, string? text, ToastLength duration) => new(text, duration);
        public void Show() => AndroidHost.AddToast(_text, _duration);
    }

    // The native view of an entry or picker (the compatibility renderers' Control).
    public class EditText : View
    {
        public EditText(Context? context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context? context) : base(context) { }
        public Orientation Orientation { get; set; }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }
}

namespace Android.Graphics
{
    public static class PorterDuff
    {
        public sealed class Mode : Java.Lang.Object
        {
            Mode() { }
            public static Mode SrcAtop { get; } = new();
        }
    }

    public readonly struct Color
    {
        internal readonly int Argb32;
        public Color(int argb) => Argb32 = argb;
        public static Color Argb(int alpha, int red, int green, int blue) => new((alpha & 0xFF) << 24 | (red & 0xFF) << 16 | (green & 0xFF) << 8 | blue & 0xFF);
    }

    public sealed class Canvas : Java.Lang.Object
    {
        public Canvas(Bitmap bitmap) { }
    }

    // A blank bitmap (nothing is drawn); Compress writes a real PNG of its size.
    public sealed class Bitmap : Java.Lang.Object
    {
        readonly int _width, _height;
        Bitmap(int width, int height) { _width = width; _height = height; }

        public int ByteCount => _width * _height * 4;

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0)
                throw new Java.Lang.Exception("IllegalArgumentException: width and height must be > 0");
            return new Bitmap(width, height);
        }

        internal static Bitmap Decoded(int width, int height) => new(width, height);

        public bool Compress(CompressFormat format, int quality, System.IO.Stream stream)
        {
            Png.WriteBlank(stream, _width, _height);
            return true;
        }

        public sealed class Config : Java.Lang.Object
        {
            Config() { }
            public static Config Argb8888 { get; } = new();
        }

        public sealed class CompressFormat : Java.Lang.Object
        {
            CompressFormat() { }
            public static CompressFormat Png { get; } = new();
        }
    }

    static class Png
    {
        public static void WriteBlank(System.IO.Stream stream, int width, int height)
        {
            stream.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; // bit depth
            header[9] = 6; // RGBA
            Chunk(stream, "IHDR", header);
            using (var pixels = new MemoryStream())
            {
                using (var z = new System.IO.Compression.ZLibStream(pixels, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                {
                    var row = new byte[1 + width * 4]; // filter byte 0, transparent pixels
                    for (var y = 0; y < height; y++)
                        z.Write(row);
                }
                Chunk(stream, "IDAT", pixels.ToArray());
            }
            Chunk(stream, "IEND", []);
        }

        static void Chunk(System.IO.Stream stream, string type, byte[] data)
        {
            var buffer = new byte[12 + data.Length];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, buffer.AsSpan(4));
            data.CopyTo(buffer, 8);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(8 + data.Length), Crc(buffer.AsSpan(4, 4 + data.Length)));
            stream.Write(buffer);
        }

        static uint Crc(ReadOnlySpan<byte> bytes)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}

namespace Android.Content.Res
{
    // No theme is compiled here: every styled attribute reads as a blank drawable
    public sealed class TypedArray : Java.Lang.Object
    {
        public Android.Graphics.Drawables.Drawable GetDrawable(int index) => new();
        public void Recycle() { }
    }
}

namespace Android.Views
{
    public class ContextThemeWrapper : Context
    {
        public ContextThemeWrapper(Context? @base, int themeResId) { }

        public Android.Content.Res.TypedArray ObtainStyledAttributes(Android.Util.IAttributeSet? set, int[] attrs, int defStyleAttr, int defStyleRes) => new();
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Drawable Mutate() => this;
    }

    public class ColorDrawable : Drawable
    {
        internal readonly Color Color;
        public ColorDrawable(Color color) => Color = color;
    }
}

namespace Android.Webkit
{
    public class WebView : ViewGroup
    {
        public WebView(Context? context) : base(context) { }
        public WebSettings Settings { get; } = new();
    }

    public sealed class WebSettings : Java.Lang.Object
    {
        /// <summary>
        /// JavaScript is on by default here; Android's WebSettings starts with it off.
        /// </summary>
        public bool JavaScriptEnabled { get; set; } = true;
    }
}

namespace Google.Android.Material.Navigation
{
    public class NavigationBarView : ViewGroup
    {
        public NavigationBarView(Context? context) : base(context) { }
        public IMenu Menu { get; } = new Menu();
    }

    public class NavigationBarMenuView : ViewGroup
    {
        public NavigationBarMenuView(Context? context) : base(context) { }
    }
}

namespace Google.Android.Material.BottomNavigation
{
    public class BottomNavigationView : Google.Android.Material.Navigation.NavigationBarView
    {
        public BottomNavigationView(Context? context) : base(context) { }
    }

    public class BottomNavigationItemView : ViewGroup
    {
        public BottomNavigationItemView(Context? context) : base(context) { }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity { }
}

namespace AndroidX.AppCompat.Widget
{
    public class AlertDialogLayout : Android.Widget.LinearLayout
    {
        public AlertDialogLayout(Context? context) : base(context) { }
    }

    public class DialogTitle : View
    {
        public DialogTitle(Context? context) : base(context) { }
    }

    public class ButtonBarLayout : Android.Widget.LinearLayout
    {
        public ButtonBarLayout(Context? context, Android.Util.IAttributeSet? attrs) : base(context) { }
    }
}

namespace Android.Gms.Ads
{
    public sealed class AdSize : Java.Lang.Object
    {
        AdSize() { }
        public static AdSize Banner { get; } = new();
    }

    public sealed class AdRequest : Java.Lang.Object
    {
        public sealed class Builder : Java.Lang.Object
        {
            public AdRequest Build() => new();
        }
    }

    public sealed class LoadAdError : Java.Lang.Object
    {
        internal readonly int Code;
        internal readonly string Message;
        internal LoadAdError(int code, string message) { Code = code; Message = message; }
    }

    public abstract class AdListener : Java.Lang.Object
    {
        public virtual void OnAdLoaded() { }
        public virtual void OnAdFailedToLoad(LoadAdError p0) { }
    }

    // No ad is ever served: each load ends in OnAdFailedToLoad (code 3, no fill), so the app shows its placeholder.
    public class AdView : ViewGroup
    {
        public AdView(Context? context) : base(context) { }
        public string? AdUnitId { get; set; }
        public AdSize? AdSize { get; set; }
        public AdListener? AdListener { get; set; }

        public void LoadAd(AdRequest request)
        {
            var listener = AdListener;
            if (listener != null)
                AndroidHost.RunOnMainThread(() => listener.OnAdFailedToLoad(new LoadAdError(3, "No fill.")));
        }
    }
}
