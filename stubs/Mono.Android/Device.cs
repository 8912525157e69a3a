// Stand-in for the Android device: it installs the app from its assembly (the manifest and the attributes),
// shows the launcher, runs activities and receivers, and keeps what a device keeps: preferences, runtime
// permissions, a clock that moves only when told to wait, dialogs, lock task mode and a text picture of the screen.
// Tests and the console device drive the app through it.
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Android.StandIn;

public sealed class Device
{
    /// <summary>
    /// These are fixed values: every version check sees API level 34, and the screen is always
    /// 1200x1920 at density 2, where a real device reports its own.
    /// </summary>
    public const int ApiLevel = 34, WidthPixels = 1200, HeightPixels = 1920;
    public const float Density = 2f;

    private readonly Assembly app;
    private readonly HashSet<string> declared;
    private readonly Dictionary<string, Type> launcherActivities;
    private readonly Context applicationContext = new();
    private readonly Dictionary<string, Dictionary<string, object?>> preferences = new();
    private readonly List<Activity> running = [];
    private readonly List<AlertDialog> dialogs = [];
    private readonly List<(Handler Handler, long Due, Action Action)> posts = [];

    public Device(Assembly app)
    {
        Current = this;
        this.app = app;
        using var manifest = app.GetManifestResourceStream("AndroidManifest.xml")
            ?? throw new ArgumentException($"{app.GetName().Name} carries no AndroidManifest.xml");
        XNamespace android = "http://schemas.android.com/apk/res/android";
        declared = XDocument.Load(manifest).Root!.Elements("uses-permission")
            .Select(p => (string)p.Attribute(android + "name")!).ToHashSet();
        launcherActivities = app.GetTypes()
            .Where(t => t.GetCustomAttribute<ActivityAttribute>() is { MainLauncher: true })
            .ToDictionary(t => t.GetCustomAttribute<ActivityAttribute>()!.Label!);
    }

    public static Device Current { get; private set; } = null!;

    public long Uptime { get; private set; }
    public LockTaskMode LockTaskModeState { get; internal set; }
    public string? Toast { get; internal set; }
    public string? PageRequest { get; internal set; }
    public IEnumerable<string> Running => running.Select(Label);
    public IEnumerable<string> Launcher => launcherActivities.Keys;
    internal HashSet<string> Granted { get; } = [];

    private Activity? Top { get; set; }
    private AlertDialog? OpenDialog => dialogs.LastOrDefault(d => d.Owner == Top);
    private Activity Foreground => Top is { Resumed: true } top ? top : throw new ArgumentException("no app is in the foreground");
    private WebView Page => Visible(Foreground.Content).OfType<WebView>().FirstOrDefault()
        ?? throw new ArgumentException("no page on the screen");

    public IReadOnlyDictionary<string, object?> Preferences(string name) => PreferencesFile(name);

    internal Dictionary<string, object?> PreferencesFile(string name)
    {
        if (!preferences.TryGetValue(name, out var file)) preferences[name] = file = new();
        return file;
    }

    public void Launch(string label) =>
        Start(launcherActivities.TryGetValue(label, out var type) ? type : throw new ArgumentException($"no \"{label}\" on the launcher"));

    // The device restarts: nothing runs and nothing is pinned; then BOOT_COMPLETED reaches the receivers that filter
    // for it, when the manifest asks for it.
    public void Boot()
    {
        running.Clear();
        dialogs.Clear();
        posts.Clear();
        Top = null;
        LockTaskModeState = LockTaskMode.None;
        Toast = PageRequest = null;
        if (!declared.Contains(Manifest.Permission.ReceiveBootCompleted)) return;
        foreach (var type in app.GetTypes().Where(t => t.IsSubclassOf(typeof(BroadcastReceiver))
                     && t.GetCustomAttribute<BroadcastReceiverAttribute>() is not null
                     && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(Intent.ActionBootCompleted))))
            ((BroadcastReceiver)Activator.CreateInstance(type)!).OnReceive(applicationContext, new Intent(Intent.ActionBootCompleted));
    }

    // A dialog is modal: while one is open, touches don't reach the activity.
    public void Tap(float x, float y)
    {
        if (x < 0 || y < 0 || x >= WidthPixels || y >= HeightPixels) throw new ArgumentException($"{x} {y} is off the {WidthPixels}x{HeightPixels} screen");
        var activity = Foreground;
        if (OpenDialog is not null) return;
        activity.DispatchTouchEvent(new MotionEvent(MotionEventActions.Down, x, y));
        activity.DispatchTouchEvent(new MotionEvent(MotionEventActions.Up, x, y));
    }

    public void Type(int field, string text)
    {
        var fields = Visible(OpenDialog?.View).OfType<EditText>().ToList();
        if (field < 1 || field > fields.Count) throw new ArgumentException($"the open dialog has no field {field}");
        fields[field - 1].Text = text;
        fields[field - 1].Error = null;
    }

    public void Click(string text)
    {
        var activity = Foreground;
        if (OpenDialog is { } dialog) dialog.Click(text);
        else (Visible(activity.Content).OfType<Button>().FirstOrDefault(b => b.Text == text)
              ?? throw new ArgumentException($"no button \"{text}\" on the screen")).PerformClick();
    }

    public void Back()
    {
        var activity = Foreground;
        if (OpenDialog is not { } dialog) activity.OnBackPressed();
        else if (dialog.Cancelable) dialog.Dismiss();
    }

    public void Link(string url) => Page.FollowLink(url);
    public void Resource(string url) => Page.LoadResource(url);
    public void Fail() => Page.FailLoad();
    public void Http(int statusCode) => Page.ReceiveHttpError(statusCode);
    public void Mic(string origin) => Page.AskPermission(origin);

    /// <summary>
    /// Posted callbacks run only here, one at a time in order of due time, with Uptime set to each
    /// one's due time. A callback may post more, and those also run in the same wait if they fall
    /// due by then; on Android the looper runs posts by itself as time passes. Example: a post made
    /// at uptime 0 with a 10000 ms delay runs on Wait(10) but not on Wait(9.9).
    /// </summary>
    public void Wait(double seconds)
    {
        if (seconds < 0) throw new ArgumentException("time only goes forward");
        var until = Uptime + (long)(seconds * 1000);
        while (posts.Where(p => p.Due <= until).OrderBy(p => p.Due).FirstOrDefault() is { Action: not null } next)
        {
            posts.Remove(next);
            Uptime = next.Due;
            next.Action();
        }
        Uptime = until;
    }

    public void Pause()
    {
        if (Top is { Resumed: true } top) top.Pause();
    }

    public void Resume()
    {
        if (Top is { Resumed: false } top) top.Resume();
    }

    public void Recreate()
    {
        var old = Foreground;
        var state = new Bundle();
        old.SaveInstanceState(state);
        End(old);
        var fresh = (Activity)Activator.CreateInstance(old.GetType())!;
        running[running.IndexOf(old)] = Top = fresh;
        fresh.Create(state);
        fresh.Resume();
    }

    // SingleTask: an activity already running is brought back, not made twice.
    internal void Start(Type type)
    {
        var activity = running.FirstOrDefault(a => a.GetType() == type);
        if (Top is { Resumed: true } top && top != activity) top.Pause();
        Top = activity ?? (Activity)Activator.CreateInstance(type)!;
        if (activity is null)
        {
            running.Add(Top);
            Top.Create(null);
        }
        if (!Top.Resumed) Top.Resume();
    }

    internal void Finish(Activity activity)
    {
        if (!running.Remove(activity)) return;
        End(activity);
        if (Top == activity) Top = null;
    }

    private void End(Activity activity)
    {
        if (activity.Resumed) activity.Pause();
        activity.Destroy();
        dialogs.RemoveAll(d => d.Owner == activity);
    }

    internal void Grant(string[] permissions) => Granted.UnionWith(permissions.Where(declared.Contains));

    internal void Post(Handler handler, Action action, long delayMillis) => posts.Add((handler, Uptime + delayMillis, action));
    internal void RemovePosts(Handler handler) => posts.RemoveAll(p => p.Handler == handler);

    internal void Open(AlertDialog dialog)
    {
        if (!dialogs.Contains(dialog)) dialogs.Add(dialog);
    }

    internal bool Close(AlertDialog dialog) => dialogs.Remove(dialog);

    public string Screen()
    {
        var screen = new StringBuilder();
        if (running.Count > 0) screen.AppendLine($"open apps: {string.Join(", ", Running)}");
        if (Top is not { } activity) screen.AppendLine($"launcher: {string.Join(" | ", Launcher)}");
        else
        {
            string?[] state = [activity.Resumed ? null : "paused", LockTaskModeState == LockTaskMode.None ? "not pinned" : "pinned",
                activity.Window.InsetsController.SystemBarsHidden ? "system bars hidden" : "system bars shown",
                activity.Window.Flags.HasFlag(WindowManagerFlags.KeepScreenOn) ? "screen kept on" : null,
                Granted.Contains(Manifest.Permission.RecordAudio) ? "microphone allowed" : null];
            screen.AppendLine($"== {Label(activity)} == {string.Join(", ", state.OfType<string>())}");
            foreach (var view in Visible(activity.Content))
                screen.Append(view switch
                {
                    WebView web => $"page: {web.Url ?? "about:blank"}\n",
                    Button button => $"[{button.Text}]\n",
                    TextView text => $"{text.Text}\n",
                    _ => "",
                });
            if (OpenDialog is { } dialog) Draw(dialog, screen);
        }
        if (Toast is not null) screen.AppendLine($"toast: {Toast}");
        if (PageRequest is not null) screen.AppendLine($"page request: {PageRequest}");
        return screen.ToString();
    }

    private static void Draw(AlertDialog dialog, StringBuilder screen)
    {
        screen.AppendLine($"-- dialog: {dialog.Title}{(dialog.Cancelable ? "" : " (not cancelable)")} --");
        if (dialog.Message is not null) screen.AppendLine(dialog.Message);
        var number = 0;
        foreach (var field in Visible(dialog.View).OfType<EditText>())
        {
            var text = field.Text ?? "";
            if ((field.InputType & Android.Text.InputTypes.MaskVariation) == Android.Text.InputTypes.TextVariationPassword)
                text = new string('*', text.Length);
            screen.AppendLine($"field {++number}{(field.Hint is null ? "" : $" ({field.Hint})")}: {text}{(field.Error is null ? "" : $"  ! {field.Error}")}");
        }
        for (var i = 0; i < dialog.Items.Length; i++) screen.AppendLine($"  {i + 1}. {dialog.Items[i]}");
        screen.AppendLine(string.Join(" ", dialog.Buttons.Select(b => $"[{b.Text}]")));
    }

    private static IEnumerable<View> Visible(View? view) => view is null || view.Visibility != ViewStates.Visible ? []
        : view is ViewGroup group ? group.Children.SelectMany(Visible).Prepend(view) : [view];

    private static string Label(Activity activity) =>
        activity.GetType().GetCustomAttribute<ActivityAttribute>()?.Label ?? activity.GetType().Name;
}
