// Stand-in for Android.Views, Android.Widget, Android.Text and Android.Graphics: the views the app builds,
// its window (screen kept on, system bars), touches and toasts.
using Android.Content;
using Android.StandIn;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context) { }

        public ViewStates Visibility { get; set; }
        public bool LongClickable { get; set; } = true;
        public ViewGroup? Parent { get; internal set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public event EventHandler? Click;
        internal bool HasClick => Click is not null;

        /// <summary>
        /// The listener is dropped and never called, whereas Android keeps it and calls it on a
        /// long press.
        /// </summary>
        public void SetOnLongClickListener(IOnLongClickListener? listener) { }
        public void SetBackgroundColor(Android.Graphics.Color color) { }
        public void SetPadding(int left, int top, int right, int bottom) { }
        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);

        public interface IOnLongClickListener
        {
            bool OnLongClick(View? v);
        }
    }

    public class ViewGroup(Context context) : View(context)
    {
        internal List<View> Children { get; } = [];

        /// <summary>
        /// The layout parameters are ignored here, while Android applies them to the child's size.
        /// </summary>
        public void AddView(View child, LayoutParams layoutParams) => AddView(child);

        public void AddView(View child)
        {
            Children.Add(child);
            child.Parent = this;
        }

        public void RemoveView(View? view)
        {
            if (view is not null && Children.Remove(view)) view.Parent = null;
        }

        public class LayoutParams
        {
            public const int MatchParent = -1;

            public LayoutParams(int width, int height) { }
        }
    }

    public enum ViewStates { Visible = 0, Gone = 8 }

    [Flags]
    public enum GravityFlags { Center = 17 }

    public sealed class Window(Context context)
    {
        internal WindowManagerFlags Flags { get; private set; }

        public View DecorView { get; } = new(context);
        public WindowInsetsController InsetsController { get; } = new();

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void SetSoftInputMode(SoftInput mode) { }
        public void SetDecorFitsSystemWindows(bool decorFitsSystemWindows) { }
    }

    public sealed class WindowInsetsController
    {
        internal bool SystemBarsHidden { get; private set; }
        public int SystemBarsBehavior { get; set; }

        /// <summary>
        /// Only a call with exactly the SystemBars() mask sets the flag, and once set it stays set;
        /// Android hides whatever bar types are passed.
        /// </summary>
        public void Hide(int types) => SystemBarsHidden |= types == WindowInsets.Type.SystemBars();
    }

    public static class WindowInsets
    {
        public static class Type
        {
            public static int SystemBars() => 0x207;
        }
    }

    public enum WindowInsetsControllerBehavior { ShowTransientBarsBySwipe = 2 }

    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80 }

    [Flags]
    public enum SoftInput { AdjustResize = 0x10 }

    [Flags]
    public enum StatusBarVisibility { }

    [Flags]
    public enum SystemUiFlags
    {
        HideNavigation = 0x2, Fullscreen = 0x4, LayoutStable = 0x100, LayoutHideNavigation = 0x200,
        LayoutFullscreen = 0x400, ImmersiveSticky = 0x1000,
    }

    public enum MotionEventActions { Down = 0, Up = 1 }

    public sealed class MotionEvent(MotionEventActions action, float x, float y) : Java.Lang.Object
    {
        public MotionEventActions Action { get; } = action;
        public float GetX() => x;
        public float GetY() => y;
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class FrameLayout(Context context) : ViewGroup(context)
    {
        public new class LayoutParams(int width, int height) : ViewGroup.LayoutParams(width, height);
    }

    public class LinearLayout(Context context) : ViewGroup(context)
    {
        public Orientation Orientation { get; set; }
        public void SetGravity(GravityFlags gravity) { }
    }

    public enum Orientation { Vertical = 1 }

    public class TextView(Context context) : View(context)
    {
        public string? Text { get; set; }
        public string? Hint { get; set; }
        public string? Error { get; set; }
        public float TextSize { get; set; }
        public GravityFlags Gravity { get; set; }
        public Android.Text.InputTypes InputType { get; set; }
    }

    public class Button(Context context) : TextView(context);

    public class EditText(Context context) : TextView(context);

    public enum ToastLength { Short = 0 }

    public sealed class Toast(string text)
    {
        public static Toast MakeText(Context? context, string text, ToastLength duration) => new(text);

        /// <summary>
        /// The context and duration are ignored, and the text stays in Device.Toast until a boot or
        /// the next toast; an Android toast leaves the screen after its duration.
        /// </summary>
        public void Show() => Device.Current.Toast = text;
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 0x1, ClassNumber = 0x2, TextVariationUri = 0x10, TextVariationPassword = 0x80, MaskVariation = 0xff0,
    }
}

namespace Android.Graphics
{
    public readonly record struct Color(int Argb)
    {
        public static Color Rgb(int red, int green, int blue) => new(unchecked((int)0xff000000) | red << 16 | green << 8 | blue);
    }
}
