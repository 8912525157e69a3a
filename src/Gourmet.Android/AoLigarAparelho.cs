/*
 * Opens the menu activity as a new task when the device finishes booting, and ignores any other
 * broadcast or a null context.
 */
using Android.App;
using Android.Content;

namespace ZenbeRa.Gourmet;

[BroadcastReceiver(Enabled = true, Exported = true)]
[IntentFilter([Intent.ActionBootCompleted])]
public sealed class AoLigarAparelho : BroadcastReceiver
{
    public override void OnReceive(Context? context, Intent? intent)
    {
        if (context is null || intent?.Action != Intent.ActionBootCompleted) return;
        // abre o app quando o aparelho liga.
        var launch = new Intent(context, typeof(MainActivity));
        // A receiver's context is not an activity, so starting an activity from it needs the
        // new-task flag.
        launch.AddFlags(ActivityFlags.NewTask);
        context.StartActivity(launch);
    }
}
