// Stand-in for Android.Content (and its PM and Res parts, and Android.Util): contexts, intents,
// receivers, SharedPreferences kept by the device, and the screen's metrics.
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.StandIn;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";

        public Resources Resources { get; } = new();

        public void StartActivity(Intent intent)
        {
            if (this is not Activity && !intent.Flags.HasFlag(ActivityFlags.NewTask))
                throw new InvalidOperationException("Calling StartActivity() from outside of an Activity context requires the NewTask flag.");
            Device.Current.Start(intent.Component!);
        }

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) =>
            new SharedPreferences(Device.Current.PreferencesFile(name));

        /// <summary>
        /// Only the activity service is known; any other name gives null here, where Android
        /// returns that system service.
        /// </summary>
        public Java.Lang.Object? GetSystemService(string name) => name == ActivityService ? new ActivityManager() : null;

        public Permission CheckSelfPermission(string permission) =>
            Device.Current.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";

        public Intent(string action) => Action = action;
        public Intent(Context packageContext, Type type) => Component = type;

        public string? Action { get; }
        public ActivityFlags Flags { get; private set; }
        internal Type? Component { get; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }
    }

    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context? context, Intent? intent);
    }

    public enum FileCreationMode { Private = 0 }

    public interface ISharedPreferences
    {
        string? GetString(string key, string? defValue);
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string? value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        bool Commit();
    }

    // One preferences file of the device: reads see what was committed, an editor's changes apply on Commit.
    internal sealed class SharedPreferences(Dictionary<string, object?> file) : ISharedPreferences
    {
        public string? GetString(string key, string? defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public ISharedPreferencesEditor Edit() => new Editor(file);

        private T Get<T>(string key, T defValue) => file.TryGetValue(key, out var value) ? (T)value! : defValue;

        private sealed class Editor(Dictionary<string, object?> file) : ISharedPreferencesEditor
        {
            private readonly Dictionary<string, object?> changes = new();

            /// <summary>
            /// A null value is stored and later read back as null; Android treats putting a null
            /// string as removing the key, so the default would be returned.
            /// </summary>
            public ISharedPreferencesEditor PutString(string key, string? value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);

            public bool Commit()
            {
                foreach (var (key, value) in changes) file[key] = value;
                return true;
            }

            private Editor Put(string key, object? value)
            {
                changes[key] = value;
                return this;
            }
        }
    }

    public enum DialogButtonType { Positive = -1, Negative = -2 }

    public sealed class DialogClickEventArgs(int which) : EventArgs
    {
        public int Which { get; } = which;
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    public enum LaunchMode { SingleTask = 2 }

    public enum ScreenOrientation { Portrait = 1, FullUser = 13 }

    [Flags]
    public enum ConfigChanges { KeyboardHidden = 0x20, Orientation = 0x80, ScreenSize = 0x400 }
}

namespace Android.Content.Res
{
    public sealed class Resources
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new();
    }
}

namespace Android.Util
{
    public sealed class DisplayMetrics
    {
        public float Density => Device.Density;
        public int WidthPixels => Device.WidthPixels;
    }
}
