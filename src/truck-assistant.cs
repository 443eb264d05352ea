/*
 * Polls a shared-memory telemetry block and shows it in a WPF window, with spoken French alerts.
 * Telemetry.Read returns null while the block is missing, paused, stale or still synchronising,
 * and returns a Trip otherwise. Trip derives every displayed figure and sentence from its raw
 * fields. RouteProgress and Alerts keep state between calls, and both start a new route after a
 * distance gap of at least 5 time units, a jump of more than 50 km, or growth from 1 km or less to
 * over 3 km. Main can also run a hidden self-test that ends the process with an exit code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Windows.Globalization;
using Windows.Media.SpeechSynthesis;

namespace TruckAssistant {
    internal static class App {
        /// <summary>
        /// The exit code is app.Run's result normally, 1 when startup throws, and whatever
        /// CheckStartup passes to Shutdown in self-test mode.
        /// </summary>
        [STAThread] public static int Main(string[] args) {
            // The current culture also drives formats such as "0.#" in Trip.Remaining, so 1500 m
            // shows as "1,5".
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR");
            // Self-test runs only when this flag is the single argument. Any other argument list
            // starts normally.
            bool probe = args.Length == 1 && args[0] == "--test-demarrage";
            // A startup exception returns 1. The message box appears only outside self-test, so
            // the probe never waits on a modal dialog.
            try {
            Application app = new Application();
            var panel = new Dashboard(new Telemetry(), new Preferences(Preferences.UserFile), null, null);
            Rect area = SystemParameters.WorkArea;
            // Scales the 896×706 layout down to fit the work area, never up. A 1366×728 area gives
            // min(1.48, 0.94), so zoom is 0.94 and the width is about 857.
            double zoom = Math.Min(1.0, Math.Min((area.Width - 36) / 896, (area.Height - 65) / 706));
            var window = new Window { Title = "TruckAssistant 1.8.1  ·  Joueurs  ·  Copilote pour Euro Truck Simulator 2", Content = panel.View, Width = 896 * zoom + 16, Height = 706 * zoom + 39, MinWidth = 588, MinHeight = 430, Background = new SolidColorBrush(Color.FromRgb(12, 17, 25)), WindowStartupLocation = WindowStartupLocation.CenterScreen };
            window.Closed += delegate { panel.Close(); };
            // Start waits until the window is loaded. The release check is skipped in self-test.
            window.Loaded += delegate { panel.Start(); if (!probe) panel.CheckRelease(); };
            // In self-test the panel's GameInFront delegate is replaced so it always returns
            // false. Otherwise, if the game is in front, the window opens minimized without taking
            // focus.
            if (probe) { panel.GameInFront = delegate { return false; }; CheckStartup(window, panel, app); }
            else if (HudWindow.GameInFront()) { window.ShowActivated = false; window.WindowState = WindowState.Minimized; }
            return app.Run(window);
            } catch (Exception exception) { if (!probe) MessageBox.Show("Démarrage impossible. " + exception.GetBaseException().Message, "TruckAssistant"); return 1; }
        }
        // Utilisé seulement par --test-demarrage : l'interface est rendue sans apparaître.
        private static void CheckStartup(Window window, Dashboard panel, Application app) {
            // A fully transparent window, kept out of the taskbar, still renders, so the probe
            // checks real rendering without being seen.
            window.Opacity = 0; window.ShowActivated = false; window.ShowInTaskbar = false;
            bool rendered = false; var stopwatch = Stopwatch.StartNew();
            var check = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(125) };
            // With explicit shutdown, only the timer's Shutdown calls end Run, and they decide the
            // exit code.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            window.ContentRendered += delegate { rendered = true; };
            check.Tick += delegate {
                // The 14 s timeout is tested first, so a probe that never becomes ready exits with
                // code 2.
                if (stopwatch.Elapsed.TotalSeconds > 14) { check.Stop(); app.Shutdown(2); return; }
                // Waits for the first render, the device scan and a 2 s minimum before judging.
                if (!rendered || !panel.DeviceScanComplete || stopwatch.Elapsed.TotalSeconds < 2) return;
                var text = (TextBlock)panel.View.FindName("DeviceText"); var slider = (Slider)panel.View.FindName("LevelSlider");
                // Passing needs a loaded, visible window, non-blank device text, an enabled slider
                // and dispatcher access. The result is code 0, or 3 on failure.
                bool ok = window.IsLoaded && window.IsVisible && panel.View.IsLoaded
                    && !String.IsNullOrWhiteSpace(text.Text) && slider.IsEnabled && panel.View.Dispatcher.CheckAccess();
                check.Stop(); app.Shutdown(ok ? 0 : 3);
            };
            check.Start();
        }
    }

    internal sealed class Trip {
        /// <summary>
        /// Speed is in km/h, Distance in metres and Range in kilometres (FuelShortfall compares
        /// Range×1000 with Distance). Scale divides game seconds into real seconds.
        /// </summary>
        public double Speed, Range, Fuel, Capacity, Distance, RouteSeconds, Scale;
        /// <summary>
        /// -1 means the game clock is unknown. ArrivalClock then returns "" and Eta leaves out the
        /// arrival time.
        /// </summary>
        public long GameMinutes = -1;
        /// <summary>
        /// null means the source value was out of range, and 0 means cruise control is off.
        /// </summary>
        public int? CruiseKmh;
        public double? Progress;
        public bool HasEta { get { return Distance > 0 && RouteSeconds > 0; } }
        /// <summary>
        /// A scale outside 1–100 gives 0. For example, 10800 route seconds at scale 19 give 568.4
        /// real seconds, shown as "9 min 28 s".
        /// </summary>
        public double RealSeconds { get { return HasEta && Scale >= 1 && Scale <= 100 ? RouteSeconds / Scale : 0; } }
        public string RealDuration {
            get { if (RealSeconds <= 0) return "—";
                int seconds = Math.Max(1, (int)Math.Round(RealSeconds));
                // At an hour or more the seconds are dropped, so 3725 s shows as "1 h 02".
                if (seconds >= 3600) return (seconds / 3600) + " h " + ((seconds % 3600) / 60).ToString("00");
                if (seconds < 60) return seconds + " s";
                return (seconds / 60) + " min " + (seconds % 60).ToString("00") + " s";
            }
        }
        /// <summary>
        /// Rounds up, so 61 route seconds count as 2 minutes.
        /// </summary>
        public int MinutesLeft { get { return HasEta ? (int)Math.Ceiling(RouteSeconds / 60) : 0; } }
        public string ArrivalClock { // Heure affichée dans le jeu.
            get { if (!HasEta || GameMinutes < 0) return "";
                // Wraps past midnight. At 14:15 (855) plus 180 minutes, 1035 shows "17 h 15".
                long arrival = (GameMinutes + MinutesLeft) % 1440; long hours = arrival / 60;
                return hours.ToString("00") + " h " + (arrival % 60).ToString("00");
            }
        }
        /// <summary>
        /// 45 gives "45 min", 180 gives "3 h" and 95 gives "1 h 35".
        /// </summary>
        public string Duration { get { int m = MinutesLeft; return !HasEta ? "—" : m < 60 ? m + " min" : (m / 60) + " h" + (m % 60 == 0 ? "" : " " + (m % 60).ToString("00")); } }
        public string Eta(bool real = true) {
            if (!HasEta) return "Je n’ai pas de durée GPS. Vérifie que le jeu fournit un itinéraire actif.";
            int minutes = MinutesLeft;
            // 61 minutes becomes "1 heure et 1 minute", and 120 becomes "2 heures" with no minute
            // part.
            string span = (minutes >= 60 ? (minutes / 60) + (minutes / 60 == 1 ? " heure" : " heures") : "") +
                (minutes % 60 > 0 ? (minutes >= 60 ? " et " : "") + (minutes % 60) + (minutes % 60 == 1 ? " minute" : " minutes") : "");
            string message = "Encore " + span + " en jeu" + (GameMinutes < 0 ? "." : ", arrivée prévue vers " + ArrivalClock + ".");
            // Real minutes are rounded to the nearest whole number, so 568.4 s says "environ 9
            // minutes réelles".
            if (real && RealSeconds > 0) { int mins = (int)Math.Round(RealSeconds / 60);
                message += " À l’échelle actuelle, " + (mins < 1 ? "moins d’une minute réelle." : "environ " + mins + (mins == 1 ? " minute réelle." : " minutes réelles.")); }
            return message;
        }
        /// <summary>
        /// Rounding to 4 decimals lets a float just under the limit, such as 100.99999, count as
        /// racing.
        /// </summary>
        public bool Racing { get { return Math.Round(Speed, 4) >= 101; } }
        public string DriveMode { get { return !Racing ? "Réel" : "Course"; } }
        public bool FuelShortfall { get { return Range > 0 && Distance > Range * 1000; } }
        /// <summary>
        /// Percent is -1 with no capacity, so the percent test is skipped and only Range decides.
        /// </summary>
        public bool Reserve { get { return (Percent >= 0 && Percent <= 15) || (Range > 0 && Range <= 150); } }
        public double Percent { get { return Capacity > 0 ? Math.Min(100, 100 * Fuel / Capacity) : -1; } }
        /// <summary>
        /// The unit is left to the caller: 238000 gives "238" (km) and 850 gives "850" (m).
        /// </summary>
        public string Remaining { get { return Distance <= 0 ? "—" : Distance >= 1000 ? (Distance / 1000).ToString("0.#") : Math.Ceiling(Distance).ToString("0"); } }
        public string Summary() {
            string text = Speed < 1 ? "Camion à l’arrêt." : "Tu roules à " + Math.Round(Speed) + " kilomètres par heure.";
            if (Distance > 0) text += " Il reste " + Remaining + (Distance < 1000 ? " mètres" : " kilomètres") + " à parcourir.";
            // Passes false so the summary leaves out the real-time estimate.
            if (HasEta) text += " " + Eta(false);
            // Range is preferred. The fuel percent is used only when no range is known.
            if (Range > 0) text += " Autonomie estimée à " + Math.Ceiling(Range) + " kilomètres.";
            else if (Percent >= 0) text += " Réservoir à " + Math.Round(Percent) + " pour cent.";
            return text;
        }
        /// <summary>
        /// Scenario 0 is the base trip with cruise at 80, 1 is racing at 105, 2 is low fuel and 3
        /// is near arrival. Scenarios 4 and up place the truck at each Stops milestone.
        /// </summary>
        public static Trip Demo(int scenario) {
            var t = new Trip { Speed = 76, Range = 642, Fuel = 214, Capacity = 400, Distance = 238000, RouteSeconds = 3 * 3600, GameMinutes = 14 * 60 + 15, Scale = 19, CruiseKmh = scenario == 0 ? 80 : 0 };
            if (scenario == 1) t.Speed = 105;
            if (scenario == 2) { t.Fuel = 32; t.Range = 96; }
            if (scenario == 3) { t.Speed = 37; t.Distance = 850; t.RouteSeconds = 120; t.Scale = 3; }
            // Travel time assumes 20 m/s, so scenario 6 (20 km) gives 1000 route seconds.
            if (scenario >= 4 && scenario < 4 + Alerts.Stops.Length) { t.Distance = Alerts.Stops[scenario - 4] * 1000; t.RouteSeconds = t.Distance / 20; }
            // Measured against a 400 km route. The base 238 km gives a progress of 0.405.
            t.Progress = 1.0 - t.Distance / 400000;
            return t;
        }
    }

    internal sealed class RouteProgress { // Le SDK ne donne pas le total d'origine; le premier grand trajet du lancement sert de référence.
        private double initial, previous, missing = -1;
        public void Reset() { initial = previous = 0; missing = -1; }
        /// <summary>
        /// Progress stays null whenever there is no positive distance.
        /// </summary>
        public void Update(Trip t, double now) { t.Progress = null;
            // Records only when the gap starts, so later zero readings do not push it forward.
            if (t.Distance <= 0) { if (missing < 0) missing = now; return; }
            // Takes a new reference on the first reading, after a gap of at least 5, on a jump of
            // more than 50 km, or when a finished route (1 km or less) gives way to one over 3 km.
            if (initial == 0 || (missing >= 0 && now - missing >= 5) || t.Distance > previous + 50000 || (previous <= 1000 && t.Distance > 3000)) initial = t.Distance;
            // Max keeps the progress from going below 0. With a reference of 200 km and 150 km
            // left, the progress is 0.25.
            missing = -1; previous = t.Distance; initial = Math.Max(initial, previous); t.Progress = 1 - previous / initial;
        }
    }

    internal sealed class Telemetry {
        private const string MapName = "Local\\SCSTelemetry"; private const int Bytes = 1068;
        private readonly string name; private readonly byte[] data = new byte[Bytes]; private long lastStamp;
        private bool first = true; private double changed; private MemoryMappedFile map; private MemoryMappedViewAccessor view; private double opened;
        public string Status = "";
        public bool Fresh { get; private set; }
        public Telemetry(string source = MapName) { name = source; }
        internal void Release() { if (view != null) { view.Dispose(); view = null; } if (map != null) { map.Dispose(); map = null; } }
        public Trip Read(double now) { Fresh = false;
            // The view is reopened after 4 time units, or when the clock runs backwards, so a
            // block recreated by the game is picked up again.
            if (view != null && (now - opened >= 4 || now < opened)) Release();
            try { if (view == null) { map = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read); view = map.CreateViewAccessor(0, Bytes, MemoryMappedFileAccess.Read); opened = now; }
                // A short read is treated like any other failure and forces a resync.
                if (view.ReadArray(0, data, 0, Bytes) != Bytes) return Wait("Trame incomplète");
            } catch (FileNotFoundException) { return Wait("En attente d’ETS2"); }
            catch (UnauthorizedAccessException) { return Wait("Accès à la télémétrie refusé"); }
            catch (IOException) { return Wait("Données indisponibles"); }
            catch (ArgumentException) { return Wait("Format incompatible"); }
            // Each gate below calls Wait, which drops the view and makes the next good frame act
            // as a first frame again.
            if (data[0] == 0) return Wait("Télémétrie inactive");
            int version = BitConverter.ToInt32(data, 40); if (version != 12) return Wait("Révision " + version + " non prise en charge");
            if (BitConverter.ToInt32(data, 52) != 1) return Wait("En attente d’ETS2"); if (data[4] != 0) return Wait("Jeu en pause");
            long stamp = BitConverter.ToInt64(data, 8);
            // The first frame only records the stamp and returns null. A trip comes out only once
            // frames have followed it.
            if (first) { Release(); first = false; lastStamp = stamp; changed = now; Status = "Synchronisation"; return null; }
            // With an unchanged stamp, the stale data still gives a trip until 2.5 has passed,
            // except while synchronising. Fresh stays false in that case.
            if (stamp != lastStamp) { lastStamp = stamp; changed = now; Fresh = true; } else { Release(); if (now - changed >= 2.5) { Status = "Signal interrompu"; return null; } if (Status == "Synchronisation") return null; }
            // Number turns out-of-range values into 0. Speed is the absolute value ×3.6 (m/s to
            // km/h), and a maximum unsigned clock means unknown.
            var trip = new Trip { GameMinutes = BitConverter.ToUInt32(data, 64) == uint.MaxValue ? -1L : BitConverter.ToUInt32(data, 64), Scale = Number(700, 1, 100), Capacity = Number(704, 0, 100000), Speed = Math.Abs(Number(948, -150, 150)) * 3.6, CruiseKmh = CruiseTarget(BitConverter.ToSingle(data, 988)), Fuel = Number(1000, 0, 100000), Range = Number(1008, 0, 200000), Distance = Number(1060, 0, 1e9), RouteSeconds = Number(1064, 0, 2592000) };
            // If capacity, speed and distance are all empty, no truck is considered loaded yet.
            if (trip.Capacity <= 0 && trip.Speed == 0 && trip.Distance <= 0) return Wait("En attente du camion"); Status = "ETS2 connecté"; return trip;
        }
        /// <summary>
        /// 0 means off. Values from 0.14 to 150 are converted to km/h and rounded away from zero,
        /// so 22.2222 gives 80 and 0.14 gives 1. Anything else, including negatives and NaN, gives
        /// null.
        /// </summary>
        internal static int? CruiseTarget(float value) { return value == 0 ? 0 : value >= 0.14f && value <= 150 ? (int)Math.Round(value * 3.6, MidpointRounding.AwayFromZero) : (int?)null; }
        /// <summary>
        /// NaN fails both comparisons, so it also becomes 0.
        /// </summary>
        private double Number(int offset, double low, double high) { double value = BitConverter.ToSingle(data, offset); return value >= low && value <= high ? value : 0; }
        private Trip Wait(string status) { Release(); first = true; Status = status; return null; }
    }

    internal sealed class Alerts {
        /// <summary>
        /// Milestones in km must stay in descending order, because TrackRoute walks them with a
        /// forward index.
        /// </summary>
        internal static readonly int[] Stops = { 100, 50, 20, 10, 5 };
        private bool raceAnnounced;
        /// <summary>
        /// stop is the index of the next milestone not yet passed. pending is the milestone (km)
        /// waiting to be spoken, and 0 means none.
        /// </summary>
        private int stop, pending;
        private double lastRoute, noRouteSince = -1; private bool warnedFuel;
        /// <summary>
        /// near marks the under-1 km notice as given. next is the time before which only the racing
        /// alert may speak.
        /// </summary>
        private bool near; private double next;
        public bool SpeedEnabled = true, RangeEnabled = true, ArrivalEnabled = true;
        public Alerts() { Reset(); }
        private void NewRoute() { stop = pending = 0; lastRoute = 0; noRouteSince = -1; near = false; }
        public void Reset() { raceAnnounced = warnedFuel = false; next = 0; NewRoute(); }
        private void TrackRoute(double metres, double now) { // Rallonge ou nouvelle destination : reprend l'arrivée au point courant.
            if (metres <= 0) { if (noRouteSince < 0) noRouteSince = now; return; }
            // Starting a new route also re-arms the fuel warning.
            if ((noRouteSince >= 0 && now - noRouteSince >= 5) || (lastRoute > 0 && (metres > lastRoute + 50000 || lastRoute <= 1000 && metres > 3000))) { NewRoute(); warnedFuel = false; }
            noRouteSince = -1;
            // If the distance grows past the pending milestone, the announcement is dropped and
            // that milestone is armed again.
            if (pending > 0 && metres > pending * 1000) { pending = 0; stop--; } // Évite qu'un jalon précoce soit oublié.
            // Crossing several milestones at once keeps only the last one. On the first reading, a
            // milestone is armed only within 500 m below it, so starting at 48 km announces
            // nothing.
            while (stop < Stops.Length && metres <= Stops[stop] * 1000) { if (ArrivalEnabled && (lastRoute > 0 || metres >= Stops[stop] * 1000 - 500)) pending = Stops[stop]; stop++; }
            // At 1 km or less the near notice in Arrival takes over, so milestones stop.
            lastRoute = metres; if (!ArrivalEnabled || metres <= 1000) pending = 0;
        }
        private string FuelWarning(Trip t, double now) { // Un seul avis suffit tant que le réservoir reste insuffisant ou bas.
            if (!RangeEnabled || warnedFuel || t.Range <= 0) return null;
            if (t.FuelShortfall) { warnedFuel = true;
                // If the shortfall is under 1 km the softer wording is used. Otherwise both
                // distances are given.
                return t.Distance - t.Range * 1000 < 1000 ? "Ton autonomie risque d’être juste pour arriver. Prévois un arrêt à la pompe." :
                    "Il reste " + t.Remaining + " kilomètres de trajet pour " + Math.Floor(t.Range) + " kilomètres d’autonomie. Prévois un arrêt pour faire le plein.";
            }
            // A low-range warning with no route waits until no route was ever seen, or the route
            // has been gone for at least 5.
            if (t.Distance <= 0 && t.Range <= 150 && (lastRoute == 0 || now - noRouteSince >= 5)) { warnedFuel = true; return "Pense à faire le plein. Il te reste environ " + Math.Ceiling(t.Range) + " kilomètres d’autonomie."; }
            return null;
        }
        private string Arrival(Trip t) { // Pendant le trajet.
            if (!ArrivalEnabled || t.Distance <= 0) return null;
            // Given once per route, because NewRoute clears near.
            if (t.Distance <= 1000) { if (near) return null; near = true; return "Tu approches de ta destination. Encore " + Math.Ceiling(t.Distance) + " mètres."; }
            // Within 500 m of the milestone the rounded number is spoken. Otherwise the true
            // remaining distance is used: with pending 20, 19.7 km says "20" but 18 km says "18".
            if (pending > 0) { string distance = pending * 1000 - t.Distance <= 500 ? pending.ToString() : t.Remaining; pending = 0; return "Encore " + distance + " kilomètres avant l’arrivée."; }
            return null;
        }
        public string Check(Trip t, double now, bool available = true) { if (t == null) return null;
            TrackRoute(t.Distance, now);
            // The fuel warning is re-armed when range covers the route plus 10 km. With no route,
            // it needs 200 km and no recent route.
            if (!RangeEnabled || (t.Distance > 0 ? t.Range >= t.Distance / 1000 + 10 : t.Range >= 200 && (lastRoute == 0 || now - noRouteSince >= 5))) warnedFuel = false;
            if (!t.Racing || !SpeedEnabled) raceAnnounced = false;
            // With available false, route and re-arm tracking still happen, but nothing is spoken.
            if (!available) return null;
            // The racing alert ignores the 8-unit cooldown, then starts it.
            if (t.Racing && SpeedEnabled && !raceAnnounced) { raceAnnounced = true; next = now + 8; return "Tu es passé en course."; }
            // The fuel warning takes priority over arrival notices. Only a returned message
            // restarts the cooldown.
            if (now < next) return null; string message = FuelWarning(t, now) ?? Arrival(t); if (message != null) next = now + 8; return message;
        }
    }
}
