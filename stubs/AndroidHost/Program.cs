// The start, a stand-in for Android's part in running the app: `dotnet run --project stubs/AndroidHost [options]`.
// Launches the app on the stand-in phone, prints the screen, then reads commands from standard input, one a line, and
// prints the screen after each. Standard output carries the screens; the app's own console lines (and logcat, with
// --logcat) go to standard error.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Xamarin.Forms.Internals;

namespace BrimeRel.Start
{
    public static class Program
    {
        const string Usage = "usage: AndroidHost [--data DIR] [--bluetooth on|off] [--network on|off] [--console on|off] [--link URI] [--logcat]\n"
            + "commands: tap NAME|TEXT, hold SECONDS NAME|TEXT, type NAME|TEXT TEXT, toggle NAME, slide NAME VALUE, touch NAME X Y, snapshot NAME FILE, back, wait SECONDS, answer yes|no, console on|off, home, notification ID, show, quit";

        public static int Main(string[] args)
        {
            string data = null;
            string link = null;
            bool bluetoothOn = true;
            bool networkOn = true;
            bool consoleOn = true;
            for (int index = 0; index < args.Length; index++)
            {
                string value = index + 1 < args.Length ? args[index + 1] : null;
                switch (args[index])
                {
                    case "--data" when value != null:
                        data = value;
                        index++;
                        break;
                    case "--link" when value != null:
                        link = value;
                        index++;
                        break;
                    case "--bluetooth" when value == "on" || value == "off":
                        bluetoothOn = value == "on";
                        index++;
                        break;
                    case "--network" when value == "on" || value == "off":
                        networkOn = value == "on";
                        index++;
                        break;
                    case "--console" when value == "on" || value == "off":
                        consoleOn = value == "on";
                        index++;
                        break;
                    case "--logcat":
                        AndroidHost.Logcat = Console.Error;
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }

            TextWriter screen = Console.Out;
            Console.SetOut(Console.Error);
            bool echo = Console.IsInputRedirected;
            using (var phone = new Phone(data, bluetoothOn, networkOn, consoleOn))
            {
                screen.WriteLine("phone data: " + phone.DataDirectory + (data == null ? " (fresh, removed at the end)" : ""));
                screen.WriteLine("server: " + phone.ServerUrl + (!networkOn ? " (network off: nothing answers)" : phone.Server != null ? " (stand-in)" : ""));
                // The app may end this process itself (System.Environment.Exit): the screen it leaves is printed on the way
                // out, the phone put away, and the run ends as when the app ends its process otherwise.
                EventHandler exiting = (sender, arguments) =>
                {
                    screen.Write(Screen.Describe(phone));
                    phone.Dispose();
                    Environment.ExitCode = 0;
                };
                AppDomain.CurrentDomain.ProcessExit += exiting;
                try
                {
                    phone.Launch(link);
                    screen.Write(Screen.Describe(phone));
                    BlockingCollection<string> lines = ReadLines();
                    while (phone.Running)
                    {
                        string line;
                        // While the user thinks, the phone runs on.
                        while (!lines.TryTake(out line, 0) && !lines.IsCompleted)
                            FormsHost.Pump(TimeSpan.FromMilliseconds(100));
                        if (line == null || line.Trim() == "quit")
                            break;
                        if (line.Trim() == "")
                            continue;
                        if (echo)
                            screen.WriteLine("> " + line);
                        string problem = Command(phone, line.Trim());
                        if (problem != null)
                            screen.WriteLine("! " + problem);
                        screen.Write(Screen.Describe(phone));
                        screen.Flush();
                    }
                }
                catch (Exception exception)
                {
                    screen.WriteLine("(the app crashed) " + exception);
                    return 1;
                }
                finally
                {
                    AppDomain.CurrentDomain.ProcessExit -= exiting;
                }
            }
            return 0;
        }

        // Does one command (as typed on standard input); returns null, or why it could not be done. Tests use it too.
        public static string Command(Phone phone, string line)
        {
            string[] words = line.Split(' ', 2);
            string argument = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "tap":
                    return phone.Tap(argument);
                case "hold":
                    string[] secondsAndName = argument.Split(' ', 2);
                    if (secondsAndName.Length < 2 || !double.TryParse(secondsAndName[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double held))
                        return "usage: hold SECONDS NAME|TEXT";
                    return phone.Hold(secondsAndName[1], TimeSpan.FromSeconds(held));
                case "type":
                    string[] nameAndText = argument.Split(' ', 2);
                    return phone.Type(nameAndText[0], nameAndText.Length > 1 ? nameAndText[1] : "");
                case "toggle":
                    return phone.Toggle(argument);
                case "slide":
                    string[] nameAndValue = argument.Split(' ', 2);
                    if (nameAndValue.Length < 2 || !double.TryParse(nameAndValue[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
                        return "usage: slide NAME VALUE";
                    return phone.Slide(nameAndValue[0], value);
                case "touch":
                    string[] nameAndPoint = argument.Split(' ');
                    var invariant = System.Globalization.CultureInfo.InvariantCulture;
                    if (nameAndPoint.Length != 3 || !float.TryParse(nameAndPoint[1], System.Globalization.NumberStyles.Float, invariant, out float x)
                        || !float.TryParse(nameAndPoint[2], System.Globalization.NumberStyles.Float, invariant, out float y))
                        return "usage: touch NAME X Y";
                    return phone.Touch(nameAndPoint[0], x, y);
                case "snapshot":
                    string[] nameAndFile = argument.Split(' ', 2);
                    if (nameAndFile.Length != 2)
                        return "usage: snapshot NAME FILE";
                    return phone.Snapshot(nameAndFile[0], nameAndFile[1]);
                case "back":
                    phone.Back();
                    return null;
                case "wait" when double.TryParse(argument, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds):
                    phone.Wait(TimeSpan.FromSeconds(seconds));
                    return null;
                case "answer" when argument == "yes" || argument == "no":
                    return phone.Answer(argument == "yes");
                case "console" when argument == "on" || argument == "off":
                    // The user switches the console on (or presses its button: it advertises again), or off.
                    Plugin.BluetoothLE.Server.BeldarioConsole.Advertising = argument == "on";
                    return null;
                case "home":
                    // The home key: the app goes to the background (its activity stops; a started service runs on).
                    Android.App.AndroidHost.Home();
                    phone.Settle();
                    return null;
                case "notification" when int.TryParse(argument, out int id):
                    // The user taps that notification of the status bar.
                    if (Android.App.AndroidHost.Notifications.All(notification => notification.Id != id))
                        return "no notification " + id + " in the status bar";
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => Android.App.AndroidHost.TapNotification(id));
                    phone.Settle();
                    return null;
                case "show":
                    return null;
                default:
                    return "unknown command: " + line + "\n" + Usage;
            }
        }

        // Standard input, read on its own thread so that the main thread runs meanwhile.
        static BlockingCollection<string> ReadLines()
        {
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true, Name = "stdin" }.Start();
            return lines;
        }
    }
}
