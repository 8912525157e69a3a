// Stand-in for Android.App: activities and their lifecycle as the device drives it, the manifest
// attributes, lock task mode and AlertDialog.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string ReceiveBootCompleted = "android.permission.RECEIVE_BOOT_COMPLETED";
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Label { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute(string[] actions) : Attribute
    {
        public string[] Actions { get; } = actions;
    }

    public class Activity : Context
    {
        public Activity() => Window = new Window(this);

        public Window Window { get; }
        internal View? Content { get; private set; }
        internal bool Resumed { get; private set; }

        protected virtual void OnCreate(Bundle? savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        public virtual void OnWindowFocusChanged(bool hasFocus) { }
        /// <summary>
        /// Always returns false and reaches no view or OnTouchEvent; Android's Activity hands the
        /// event to its window's views first.
        /// </summary>
        public virtual bool DispatchTouchEvent(MotionEvent? ev) => false;
        public virtual void OnBackPressed() => Device.Current.Finish(this);

        public void SetContentView(View view) => Content = view;

        // A person answers the permission dialog with Allow; what the manifest doesn't declare is refused.
        public void RequestPermissions(string[] permissions, int requestCode) => Device.Current.Grant(permissions);

        public void StartLockTask() => Device.Current.LockTaskModeState = LockTaskMode.Pinned;
        public void StopLockTask() => Device.Current.LockTaskModeState = LockTaskMode.None;
        public void FinishAndRemoveTask() => Device.Current.Finish(this);

        internal void Create(Bundle? savedInstanceState) => OnCreate(savedInstanceState);
        internal void SaveInstanceState(Bundle outState) => OnSaveInstanceState(outState);
        internal void Destroy() => OnDestroy();

        internal void Resume()
        {
            Resumed = true;
            OnResume();
            // Focus arrives with every resume here, and Pause below never reports its loss; on
            // Android, window focus changes apart from the lifecycle and may come later or not at
            // all.
            OnWindowFocusChanged(true);
        }

        internal void Pause()
        {
            Resumed = false;
            OnPause();
        }
    }

    /// <summary>
    /// Android also has a Locked state with value 1; this enum lacks it, so lock task mode here is
    /// only None or Pinned.
    /// </summary>
    public enum LockTaskMode { None = 0, Pinned = 2 }

    public sealed class ActivityManager : Java.Lang.Object
    {
        public LockTaskMode LockTaskModeState => Device.Current.LockTaskModeState;
    }

    public sealed class AlertDialog : Java.Lang.Object
    {
        private readonly Dictionary<DialogButtonType, (Button Button, EventHandler<DialogClickEventArgs> Listener)> buttons = new();
        private EventHandler<DialogClickEventArgs>? itemsListener;

        private AlertDialog(Context context) => Owner = context;

        public event EventHandler? DismissEvent;
        internal Context Owner { get; }
        internal bool Cancelable { get; private set; } = true;
        internal string? Title { get; private set; }
        internal string? Message { get; private set; }
        internal View? View { get; private set; }
        internal string[] Items { get; private set; } = [];
        internal IEnumerable<Button> Buttons => buttons.Values.Select(b => b.Button);

        public void Show() => Device.Current.Open(this);

        public void Dismiss()
        {
            if (Device.Current.Close(this)) DismissEvent?.Invoke(this, EventArgs.Empty);
        }

        public Button? GetButton(int whichButton) =>
            buttons.TryGetValue((DialogButtonType)whichButton, out var b) ? b.Button : null;

        // A button whose Click the app handles runs only that handler, and the dialog stays;
        // otherwise the builder's listener runs and the dialog closes, as does picking an item.
        internal void Click(string text)
        {
            var (which, (button, listener)) = buttons.FirstOrDefault(b => b.Value.Button.Text == text);
            if (button is not null && button.HasClick) button.PerformClick();
            else if (button is not null) Answer(listener, (int)which);
            else if (Array.IndexOf(Items, text) is var item and >= 0) Answer(itemsListener!, item);
            else throw new ArgumentException($"the dialog has no button or item \"{text}\"");
        }

        private void Answer(EventHandler<DialogClickEventArgs> listener, int which)
        {
            listener(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        public sealed class Builder(Context context)
        {
            private readonly AlertDialog dialog = new(context);

            public Builder SetTitle(string title) => Set(() => dialog.Title = title);
            public Builder SetMessage(string message) => Set(() => dialog.Message = message);
            public Builder SetView(View view) => Set(() => dialog.View = view);
            public Builder SetCancelable(bool cancelable) => Set(() => dialog.Cancelable = cancelable);
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) =>
                Set(() => dialog.buttons[DialogButtonType.Positive] = (new Button(context) { Text = text }, handler));
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) =>
                Set(() => dialog.buttons[DialogButtonType.Negative] = (new Button(context) { Text = text }, handler));
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) =>
                Set(() => (dialog.Items, dialog.itemsListener) = (items, handler));

            /// <summary>
            /// Every call returns the same dialog; Android's Builder creates a new dialog on each
            /// Create.
            /// </summary>
            public AlertDialog Create() => dialog;

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }

            private Builder Set(Action set)
            {
                set();
                return this;
            }
        }
    }
}
