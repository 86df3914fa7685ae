// The start, a stand-in for Android's part in running the app: the stand-in phone set up as a job needs it (data
// folder, Bluetooth, network), the server stand-in the app talks to, the app launched from the launcher (or a link),
// the main thread run, and the user's touches, typing and keys. The program (Program.cs) and the tests use it alike.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BrimeRel.Views.PopupDialogs;
using Plugin.BluetoothLE.Server;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AndroidHost = Android.App.AndroidHost;
using Platform = Xamarin.Forms.Platform.Android.Platform;
using AView = Android.Views.View;
using MotionEventActions = Android.Views.MotionEventActions;

namespace BrimeRel.Start
{
    public sealed class Phone : IDisposable
    {
        // The setting App.OnStart reads for the server's address.
        public const string ServerUrlSetting = "BELDARIO_URL";

        // After a command, the main thread runs until nothing has happened for QuietTime (an answer from the server,
        // a Bluetooth callback), at most SettleLimit.
        public static readonly TimeSpan QuietTime = TimeSpan.FromMilliseconds(400);
        public static readonly TimeSpan SettleLimit = TimeSpan.FromSeconds(15);

        readonly string previousServerUrl;
        readonly System.Globalization.CultureInfo previousCulture = System.Globalization.CultureInfo.CurrentCulture;
        readonly System.Globalization.CultureInfo previousUICulture = System.Globalization.CultureInfo.CurrentUICulture;
        readonly bool temporaryDataDirectory;

        // dataDirectory: the app's data folder; null gives a fresh one, removed on Dispose. The server stand-in starts
        // on a free 127.0.0.1 port unless BELDARIO_URL names a server; with the network off, the app's server address
        // leads nowhere (a closed port on 127.0.0.1). consoleOn: the Beldario console is on and in range (advertising).
        public Phone(string dataDirectory = null, bool bluetoothOn = true, bool networkOn = true, bool consoleOn = true)
        {
            temporaryDataDirectory = dataDirectory == null;
            DataDirectory = Path.GetFullPath(dataDirectory ?? Path.Combine(Path.GetTempPath(), "BrimeRel-phone-" + Guid.NewGuid().ToString("N")));
            AndroidHost.DataDirectory = DataDirectory;
            EssentialsHost.AppDataDirectory = AndroidHost.DataDirectory;
            AndroidHost.EndProcess = () => Ended = true;
            BeldarioConsole.AdapterOn = bluetoothOn;
            BeldarioConsole.Advertising = consoleOn;
            EssentialsHost.NetworkAccess = networkOn ? NetworkAccess.Internet : NetworkAccess.None;

            previousServerUrl = Environment.GetEnvironmentVariable(ServerUrlSetting);
            if (!networkOn)
            {
                ServerUrl = ClosedPortUrl();
            }
            else if (!string.IsNullOrEmpty(previousServerUrl))
            {
                ServerUrl = previousServerUrl;
            }
            else
            {
                Server = BeldarioServer.Server.Start();
                ServerUrl = Server.Url;
            }
            Environment.SetEnvironmentVariable(ServerUrlSetting, ServerUrl);
            // Each phone runs the app in a new process: the backend client the app keeps (its single instance) is not
            // made yet; the app makes it for this phone's server when it first needs it.
            ObviFen.BeldarioServerCom.UrlBase = ServerUrl;
            typeof(ObviFen.BeldarioServerCom).GetField("_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // Nor is there a page left from an earlier run's theme change (App.OnStart would take it for a restart),
            // nor a language an earlier run's link forced, nor the texts an earlier run's server sent.
            App.lastPage = null;
            BrimeRel.Droid.Localize.ForcedLanguage = null;
            BrimeRel.Models.ServerTraduction.Current = null;
        }

        public string DataDirectory { get; }

        // The server stand-in started for this phone; null when BELDARIO_URL named another one, or the network is off.
        public BeldarioServer.Server Server { get; }

        public string ServerUrl { get; }

        // The app ended its own process.
        public bool Ended { get; private set; }

        // The app has an activity on screen.
        public bool Running => AndroidHost.CurrentActivity != null && !Ended;

        // The pages on screen, bottom first: the page the main page shows, then each modal page over it.
        public IReadOnlyList<Page> Pages
        {
            get
            {
                Page main = Application.Current?.MainPage;
                if (main == null)
                    return Array.Empty<Page>();
                return new[] { Shown(main) }.Concat(main.Navigation.ModalStack.Select(Shown)).ToList();
            }
        }

        // The page the user sees and touches.
        public Page TopPage => Pages.LastOrDefault();

        // Launches the app from the launcher (its MainLauncher activity), or from a link, then runs until it settles.
        public void Launch(string link = null)
        {
            OnMainThread(() => AndroidHost.Launch(typeof(BrimeRel.Droid.MainActivity).Assembly, link));
        }

        // Runs the main thread in real time (app timers and the console's clock run alike), then until it settles.
        public void Wait(TimeSpan span)
        {
            FormsHost.Pump(span);
            Settle();
        }

        // Runs the main thread until nothing has happened for QuietTime, at most SettleLimit.
        public void Settle()
        {
            var total = System.Diagnostics.Stopwatch.StartNew();
            var quiet = System.Diagnostics.Stopwatch.StartNew();
            while (quiet.Elapsed < QuietTime && total.Elapsed < SettleLimit && !Ended)
            {
                if (FormsHost.Pump(TimeSpan.FromMilliseconds(50)) > 0)
                    quiet.Restart();
            }
        }

        // The user taps the element of that name, else of that text, on the top page (an open popup first): a native
        // control (button, image button, switch) gets the finger, else a tap gesture on it or a parent, a list row,
        // or a touch effect. Returns null, or why nothing was tapped.
        public string Tap(string nameOrText)
        {
            VisualElement element = Find(nameOrText);
            if (element == null)
                return "no \"" + nameOrText + "\" on " + TopPage?.GetType().Name;
            if (!element.IsEnabled)
                return "\"" + nameOrText + "\" is disabled";
            for (Element target = element; target != null && !(target is Page); target = target.Parent)
            {
                AView control = NativeControl(target);
                if (control != null)
                {
                    OnMainThread(() => AndroidHost.Touch(control));
                    return null;
                }
                List<TapGestureRecognizer> gestures = (target as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (gestures != null && gestures.Count > 0)
                {
                    OnMainThread(() => gestures.ForEach(gesture => gesture.SendTapped((View)target)));
                    return null;
                }
                if (target is Cell cell && cell.Parent is ListView list)
                {
                    int index = list.TemplatedItems.ToList().IndexOf(cell);
                    OnMainThread(() => list.NotifyRowTapped(index));
                    return null;
                }
                if (target is VisualElement visual && visual.Effects.Count > 0 && Platform.GetRenderer(visual) is AView container)
                {
                    OnMainThread(() => AndroidHost.Touch(container));
                    return null;
                }
            }
            return "nothing reacts to a tap on \"" + nameOrText + "\"";
        }

        // The user holds a finger on the element of that name, else of that text, for the span (a long press): down,
        // the moves Android reports for a held finger, every 100 ms, then up, on the first view that takes touches (a
        // native control, or a view with a touch effect) at or above the element.
        public string Hold(string nameOrText, TimeSpan span)
        {
            VisualElement element = Find(nameOrText);
            if (element == null)
                return "no \"" + nameOrText + "\" on " + TopPage?.GetType().Name;
            AView view = null;
            for (Element target = element; view == null && target != null && !(target is Page); target = target.Parent)
                view = NativeControl(target) ?? (target is VisualElement visual && visual.Effects.Count > 0 ? Platform.GetRenderer(visual) as AView : null);
            if (view == null)
                return "nothing takes a held finger on \"" + nameOrText + "\"";
            var held = System.Diagnostics.Stopwatch.StartNew();
            for (var action = MotionEventActions.Down; held.Elapsed < span; action = MotionEventActions.Move)
            {
                MotionEventActions now = action;
                Device.BeginInvokeOnMainThread(() => AndroidHost.Touch(view, now));
                FormsHost.Pump(TimeSpan.FromMilliseconds(100));
            }
            OnMainThread(() => AndroidHost.Touch(view, MotionEventActions.Up));
            return null;
        }

        // The user types text into the entry of that name, else the one showing that text (replacing what it held).
        public string Type(string name, string text)
        {
            if (!(Find(name) is Entry entry))
                return "no entry \"" + name + "\" on " + TopPage?.GetType().Name;
            if (!entry.IsEnabled)
                return "\"" + name + "\" is disabled";
            OnMainThread(() => ((IElementController)entry).SetValueFromRenderer(Entry.TextProperty, text));
            return null;
        }

        // The user flips the switch of that name.
        public string Toggle(string name)
        {
            if (!(Find(name, byText: false) is Switch toggle))
                return "no switch \"" + name + "\" on " + TopPage?.GetType().Name;
            if (!toggle.IsEnabled)
                return "\"" + name + "\" is disabled";
            AView control = NativeControl(toggle);
            if (control != null)
                OnMainThread(() => AndroidHost.Touch(control));
            else
                OnMainThread(() => ((IElementController)toggle).SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled));
            return null;
        }

        // The user touches the canvas view of that name at the point (x, y) of its surface, in pixels: pressed, then released.
        public string Touch(string name, float x, float y)
        {
            if (!(Find(name, byText: false) is SkiaSharp.Views.Forms.SKCanvasView canvas))
                return "no canvas \"" + name + "\" on " + TopPage?.GetType().Name;
            var point = new SkiaSharp.SKPoint(x, y);
            OnMainThread(() =>
            {
                canvas.SendTouch(SkiaSharp.Views.Forms.SKTouchAction.Pressed, point);
                canvas.SendTouch(SkiaSharp.Views.Forms.SKTouchAction.Released, point);
            });
            return null;
        }

        // What the canvas view of that name shows, saved as a PNG file.
        public string Snapshot(string name, string file)
        {
            if (!(Find(name, byText: false) is SkiaSharp.Views.Forms.SKCanvasView canvas))
                return "no canvas \"" + name + "\" on " + TopPage?.GetType().Name;
            using (SkiaSharp.SKImage image = canvas.Snapshot())
            {
                if (image == null)
                    return "\"" + name + "\" has not been painted";
                using (SkiaSharp.SKData png = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                    File.WriteAllBytes(file, png.ToArray());
            }
            return null;
        }

        // The user drags the slider of that name to the value.
        public string Slide(string name, double value)
        {
            if (!(Find(name, byText: false) is Slider slider))
                return "no slider \"" + name + "\" on " + TopPage?.GetType().Name;
            if (!slider.IsEnabled)
                return "\"" + name + "\" is disabled";
            OnMainThread(() => ((IElementController)slider).SetValueFromRenderer(Slider.ValueProperty, value));
            return null;
        }

        // The hardware back key.
        public void Back()
        {
            OnMainThread(AndroidHost.Back);
        }

        // Answers the alert on top: yes presses its accept button, no its cancel button.
        public string Answer(bool yes)
        {
            AlertArguments alert = FormsHost.Alerts.LastOrDefault();
            if (alert == null)
                return "no alert is open";
            OnMainThread(() => alert.SetResult(yes && alert.Accept != null));
            return null;
        }

        // The visible element of that name on the top page (in an open popup first, the one drawn on top first), else
        // (byText) of that text, else, for an element without a name, "Type" or "Type#N": the first or Nth of that type.
        public VisualElement Find(string nameOrText, bool byText = true)
        {
            Page page = TopPage;
            if (page == null)
                return null;
            List<VisualElement> visible = Screen.VisibleTree(page).OfType<VisualElement>().ToList();
            List<VisualElement> popups = visible.OfType<PopupDialogView>().Where(popup => popup.IsOpen).Reverse()
                .SelectMany(popup => Screen.VisibleTree(popup).OfType<VisualElement>()).ToList();
            IEnumerable<VisualElement> candidates = popups.Concat(visible);
            string[] typeAndNumber = nameOrText.Split('#');
            int number = 1;
            return candidates.FirstOrDefault(element => element.StyleId == nameOrText)
                ?? (byText ? candidates.FirstOrDefault(element => string.Equals(Screen.TextOf(element), nameOrText, StringComparison.OrdinalIgnoreCase)) : null)
                ?? (typeAndNumber.Length <= 2 && (typeAndNumber.Length == 1 || int.TryParse(typeAndNumber[1], out number))
                    ? visible.Where(element => element.GetType().Name == typeAndNumber[0]).Skip(number - 1).FirstOrDefault() : null);
        }

        // The phone put away: the app's task is removed (its activities destroyed) and its process ends with what it left
        // on the main thread (timers, posted work, alerts), so that the next phone starts afresh.
        public void Dispose()
        {
            try
            {
                if (AndroidHost.CurrentActivity != null)
                    OnMainThread(AndroidHost.RemoveTask);
            }
            catch (Exception)
            {
                // The process is ending: work it had queued that fails on the way out (a Bluetooth write after the link
                // was closed) ends with it, as on the phone.
            }
            // The ended process's log file is closed: what the Bluetooth link still tells its listeners goes to no file.
            App.curlogFile = null;
            FormsHost.Reset();
            // Nor its database connection (offline mode's SQLite file, opened once by the process).
            App.localdb?.CloseConnection();
            App.localdb = null;
            Server?.Dispose();
            Environment.SetEnvironmentVariable(ServerUrlSetting, previousServerUrl);
            // Nor the language the app set on its main thread (the phone's language is read from this machine's).
            (System.Globalization.CultureInfo.CurrentCulture, System.Globalization.CultureInfo.CurrentUICulture) = (previousCulture, previousUICulture);
            if (temporaryDataDirectory)
            {
                try
                {
                    Directory.Delete(DataDirectory, true);
                }
                catch (IOException)
                {
                }
            }
        }

        // The page a page shows: a navigation page its current page, a master-detail page its detail.
        internal static Page Shown(Page page)
        {
            switch (page)
            {
                case NavigationPage navigation:
                    return Shown(navigation.CurrentPage);
                case CarouselPage carousel when carousel.CurrentPage != null:
                    return Shown(carousel.CurrentPage);
                case MasterDetailPage masterDetail when masterDetail.Detail != null:
                    return Shown(masterDetail.Detail);
                default:
                    return page;
            }
        }

        // What the user acts on goes through the main thread, as on a phone, so that its awaits come back there.
        void OnMainThread(Action action)
        {
            Device.BeginInvokeOnMainThread(action);
            FormsHost.RunPending();
            Settle();
        }

        // The native view a renderer made for the element's input (a button, an image button, a switch, an edit text).
        static AView NativeControl(Element element)
        {
            object renderer = element is VisualElement visual ? Platform.GetRenderer(visual) : null;
            if (renderer is ImageButtonRenderer imageButton)
                return imageButton;
            return renderer?.GetType().GetProperty("Control")?.GetValue(renderer) as AView;
        }

        static string ClosedPortUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }
    }
}
