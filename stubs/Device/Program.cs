// The console device: the host's part for Gourmet.Android on the stand-in Android device of stubs/Mono.Android.
// It installs the app, prints the launcher and the screen's size, then takes a person's input as commands,
// one a line, and prints the screen after each.
using System.Globalization;
using System.Reflection;
using Android.StandIn;

// Loads Gourmet.Android into a Device, then reads standard input one line at a time. The first
// word picks a Device call and the rest of the line is its argument. Parse and argument errors
// print a message instead of the screen, and so do unknown commands.
var device = new Device(Assembly.Load("Gourmet.Android"));
Console.WriteLine($"launcher: {string.Join(" | ", device.Launcher)}");
Console.WriteLine($"screen: {Device.WidthPixels}x{Device.HeightPixels} pixels, density {Device.Density}");
Console.WriteLine("commands: launch LABEL, boot, tap X Y, type N TEXT, click TEXT, back, link URL, resource URL, fail, http CODE, "
    + "mic ORIGIN, wait SECONDS, pause, resume, recreate, screen, quit");

while (Console.ReadLine() is { } line)
{
    if (Console.IsInputRedirected) Console.WriteLine($"> {line}");
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    var rest = words.Length > 1 ? words[1] : "";
    try
    {
        switch (words[0])
        {
            case "quit": return;
            case "launch": device.Launch(rest); break;
            case "boot": device.Boot(); break;
            case "tap":
                var xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                if (xy.Length != 2) throw new ArgumentException("tap takes X and Y");
                device.Tap(xy[0], xy[1]);
                break;
            case "type":
                var field = rest.Split(' ', 2);
                device.Type(int.Parse(field[0]), field.Length > 1 ? field[1] : "");
                break;
            case "click": device.Click(rest); break;
            case "back": device.Back(); break;
            case "link": device.Link(rest); break;
            case "resource": device.Resource(rest); break;
            case "fail": device.Fail(); break;
            case "http": device.Http(int.Parse(rest)); break;
            case "mic": device.Mic(rest); break;
            case "wait": device.Wait(double.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "pause": device.Pause(); break;
            case "resume": device.Resume(); break;
            case "recreate": device.Recreate(); break;
            case "screen": break;
            default: Console.WriteLine($"unknown command: {words[0]}"); continue;
        }
    }
    catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
    {
        Console.WriteLine($"can't do that: {e.Message}");
        continue;
    }
    Console.Write(device.Screen());
}
