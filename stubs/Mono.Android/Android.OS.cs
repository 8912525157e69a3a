// Stand-in for Android.OS: the device's clock, its main looper and the state bundle.
using Android.StandIn;

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new();
    }

    public sealed class Looper
    {
        public static Looper MainLooper { get; } = new();
    }

    public class Handler : Java.Lang.Object
    {
        public Handler(Looper looper) { }

        public bool PostDelayed(Action action, long delayMillis)
        {
            Device.Current.Post(this, action, delayMillis);
            return true;
        }

        // Only the null token, "everything of this handler", is used.
        public void RemoveCallbacksAndMessages(Java.Lang.Object? token) => Device.Current.RemovePosts(this);
    }

    public static class SystemClock
    {
        public static long UptimeMillis() => Device.Current.Uptime;
    }
}

// Stands before System.OperatingSystem in name lookup, so the app's version checks answer as the device does.
public static class OperatingSystem
{
    public static bool IsAndroidVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0) =>
        Device.ApiLevel >= major;
}
