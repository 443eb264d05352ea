/*
 * Holds the user's card settings and renders trip values onto a card loaded from an embedded XAML
 * resource. HudOptions stores the field bitmask, field order, per-field colours, layout, theme and
 * day/night mode, derives sizes from them, and parses saved text. On each Refresh, HudCard first
 * rebuilds layout and colours from a snapshot copy when the style or daylight changes. It then
 * writes only those values that differ from the last painted ones, tracking this per field.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace TruckAssistant
{
    /// <summary>
    /// Field numbers 0..10 index Names, the width tables, Order, Colors and the Fields bits.
    /// </summary>
    internal sealed class HudOptions
    {
        public bool Enabled = true, Desktop = false;
        /// <summary>
        /// Opacity is a percentage, divided by 100 when painted. Theme picks one of three
        /// background shades. Light 1 forces day, Light 2 follows the game clock, and other values
        /// give night.
        /// </summary>
        public int Anchor = 1, Size = 100, Opacity = 88, Light = 0, Theme = 0;
        /// <summary>
        /// Fields is a bitmask by field number: 71 = 1+2+4+64 turns on Distance, Temps réel,
        /// Carburant and Régulateur. Layout 0 is column, 1 is compact and 2 is row.
        /// </summary>
        public int Fields = 71, Layout = 0;
        /// <summary>
        /// Screen position in ten-thousandths of each axis, 0..10000.
        /// </summary>
        public int X, Y;
        public bool Free = false;
        /// <summary>
        /// A permutation of all eleven field numbers giving display order, hidden fields included.
        /// </summary>
        public int[] Order = { 3, 7, 0, 8, 1, 2, 6, 4, 5, 9, 10 };
        /// <summary>
        /// 0 means the default colour; a value c selects palette entry c-1.
        /// </summary>
        public int[] Colors = new int[FieldCount];
        /// <summary>
        /// CruiseBit is field 6's bit, 64; AllFields is 2047.
        /// </summary>
        public const int FieldCount = 11, CruiseBit = 1 << 6, AllFields = (1 << FieldCount) - 1;
        public static readonly string[] Names = { "Distance", "Temps réel", "Carburant", "Compteur", "Autonomie", "Arrivée en jeu", "Régulateur", "Réel / Course", "Progression", "Heure PC", "Heure du jeu" };
        /// <summary>
        /// Cell widths per field for layout 0 and layout 1; layout 2 uses 270 for every field.
        /// </summary>
        private static readonly int[] standard = { 134, 152, 166, 86, 140, 146, 138, 123, 151, 121, 135 }, dense = { 126, 142, 163, 66, 128, 121, 125, 120, 136, 106, 106 };
        public bool Includes(int i) { return (Fields & (1 << i)) != 0; }
        public int Count { get { int n = 0; foreach (int field in Order) if (Includes(field)) n++; return n; } }
        public int CellWidth(int i) { return Layout == 2 ? 270 : Layout == 1 ? dense[i] : standard[i]; }
        public int CellHeight { get { return Layout == 0 ? 76 : 46; } }
        /// <summary>
        /// Layout 2 is one cell wide; the other layouts add the widths of included fields. Default
        /// fields in layout 0 give 134+152+166+138 = 590.
        /// </summary>
        public int Width { get { if (Layout == 2) return CellWidth(0); int sum = 0; foreach (int field in Order) if (Includes(field)) sum += CellWidth(field); return sum; } }
        /// <summary>
        /// Layout 2 stacks one cell height per included field, for example 4 × 46 = 184; the others
        /// are one cell tall.
        /// </summary>
        public int Height { get { return CellHeight * (Layout == 2 ? Count : 1); } }
        /// <summary>
        /// Daytime is 07:00 (420) to before 19:00 (1140) on the game clock. A negative, unknown
        /// time counts as night in mode 2.
        /// </summary>
        public bool Day(long minutes) { return Light == 1 || (Light == 2 && minutes >= 0 && minutes % 1440 >= 420 && minutes % 1440 < 1140); }
        /// <summary>
        /// Arrays are cloned so that later edits to these options do not alter a snapshot held by
        /// HudCard.
        /// </summary>
        public HudOptions Copy() { HudOptions result = (HudOptions)MemberwiseClone(); result.Order = (int[])Order.Clone(); result.Colors = (int[])Colors.Clone(); return result; }
        public bool SameStyle(HudOptions other)
        {
            // A null argument returns false, so the first Compose always builds the card. Opacity,
            // position and day/night are not compared here.
            if (other == null || Theme != other.Theme || Layout != other.Layout || Fields != other.Fields)
                return false;
            for (int i = 0; i < FieldCount; i++) if (Colors[i] != other.Colors[i] || Order[i] != other.Order[i]) return false;
            return true;
        }
        /// <summary>
        /// Moves field `from` into the slot held by `to` and shifts the fields between them by one.
        /// With {3,7,0,8}, Move(3,0) gives {7,0,3,8}. Array.Copy handles the overlapping ranges.
        /// </summary>
        public void Move(int from, int to)
        {
            int a = Array.IndexOf(Order, from), b = Array.IndexOf(Order, to);
            if (a < 0 || b < 0 || a == b) return;
            Array.Copy(Order, a < b ? a + 1 : b, Order, a < b ? a : b + 1, Math.Abs(a - b));
            Order[b] = from;
        }
        public void Position(double x, double y)
        {
            Free = true;
            // The value is clamped to 0..1 and then scaled: 0.25 becomes 2500.
            X = (int)Math.Round(Math.Min(1, Math.Max(0, x)) * 10000);
            Y = (int)Math.Round(Math.Min(1, Math.Max(0, y)) * 10000);
        }
        /// <summary>
        /// Parses exactly `count` comma-separated integers in 0..maximum and returns null on any
        /// mismatch.
        /// </summary>
        private static int[] Numbers(string text, int count, int maximum)
        {
            string[] parts = text.Split(',');
            if (parts.Length != count) return null;
            int[] values = new int[count];
            for (int i = 0; i < count; i++)
                if (!Int32.TryParse(parts[i], out values[i]) || values[i] < 0 || values[i] > maximum) return null;
            return values;
        }
        /// <summary>
        /// Text that does not parse leaves the earlier position and Free flag unchanged.
        /// </summary>
        public void ReadPosition(string text) { int[] values = Numbers(text, 2, 10000); if (values != null) { Free = true; X = values[0]; Y = values[1]; } }
        /// <summary>
        /// Accepted only when the eleven values are distinct, which makes them a permutation of
        /// 0..10.
        /// </summary>
        public void ReadOrder(string text) { int[] values = Numbers(text, FieldCount, FieldCount - 1); if (values != null && values.Distinct().Count() == FieldCount) Order = values; }
        /// <summary>
        /// The upper bound 8 comes from ColorNames, whose first entry is the default colour.
        /// </summary>
        public void ReadColors(string text) { int[] values = Numbers(text, FieldCount, HudCard.ColorNames.Length - 1); if (values != null) Colors = values; }
    }

    /// <summary>
    /// Colours come from the HudOptions snapshot in lastStyle, so Compose must run before any Ink
    /// call. Refresh keeps this order.
    /// </summary>
    internal sealed class HudCard
    {
        private static Brush ColorBrush(string hex)
        {
            Brush result = (Brush)new BrushConverter().ConvertFromString(hex);
            result.Freeze();
            return result;
        }

        private static Brush Shade(string top, string bottom)
        {
            LinearGradientBrush b = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(top),
                (Color)ColorConverter.ConvertFromString(bottom),
                90);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Indexes 0..2 are the night shades and 3..5 the day shades for themes 0..2.
        /// </summary>
        private static readonly Brush[] shades = { Shade("#15212D", "#0C141E"), Shade("#0D3247", "#071C2B"), Shade("#342436", "#201929"),
            Shade("#F8FDFF", "#E2F2EE"), Shade("#F3FCFF", "#D5ECFB"), Shade("#FFF8F4", "#F6E5EA") };
        internal static readonly string[] ColorNames = { "Palette", "Menthe", "Azur", "Corail", "Or", "Lilas", "Rose", "Vert", "Neutre" };
        /// <summary>
        /// Night colours by palette index. Entry 7 is also the night text colour, and inks holds
        /// the matching day colours.
        /// </summary>
        internal static readonly Brush[] Swatches = { ColorBrush("#63E6BC"), ColorBrush("#74D8FF"), ColorBrush("#FFAF9F"), ColorBrush("#FFD469"), ColorBrush("#C7AEFF"), ColorBrush("#FF9CCD"), ColorBrush("#B6E678"), ColorBrush("#F6FAFF") };
        private static readonly Brush[] inks = { ColorBrush("#006952"), ColorBrush("#045A8F"), ColorBrush("#A33625"), ColorBrush("#805300"),
            ColorBrush("#6542A0"), ColorBrush("#9E2960"), ColorBrush("#456511"), ColorBrush("#122538") };
        private static readonly Brush amber = ColorBrush("#FFB662"), muted = ColorBrush("#B7C6D5"), slate = ColorBrush("#435468");
        private static readonly Brush nightTrack = ColorBrush("#49556A"), dayTrack = ColorBrush("#BACBD5");
        public readonly UserControl View;
        private readonly TextBlock km, unit, real, litres, percent, speed, range, eta, cruise, cruiseUnit, rangeUnit;
        private readonly Border background, fill, gauge;
        private readonly Path pump, cruiseIcon;
        private readonly TextBlock[] values;
        /// <summary>
        /// Cell borders indexed by field number and resolved from "Cell0".."Cell10".
        /// </summary>
        private readonly Border[] cells = new Border[HudOptions.FieldCount];
        private HudOptions lastStyle;
        private bool day;
        /// <summary>
        /// -1 cannot equal a real speed, so the first SpeedArc call always draws.
        /// </summary>
        private int previousSpeed = -1;
        /// <summary>
        /// rendered and lastValue record, per field, whether a value has been painted since the
        /// last Compose and what it was.
        /// </summary>
        private readonly bool[] rendered = new bool[HudOptions.FieldCount];
        private readonly double[] lastValue = new double[HudOptions.FieldCount];
        private bool lastWarning, lastHasFuel;
        private double lastPercent, lastGauge;
        private int lastOpacity = -1;

        private Brush TextInk { get { return day ? inks[7] : Swatches[7]; } }
        private Brush Dim { get { return day ? slate : muted; } }
        private Brush Warning { get { return day ? inks[2] : amber; } }
        /// <summary>
        /// A default colour gives plain text unless an accent is asked for. A default accent uses
        /// the theme's palette entry, except field 6, which always uses entry 0. Colors[4] = 3
        /// gives entry 2: Swatches[2] at night or inks[2] by day.
        /// </summary>
        private Brush Ink(int i, bool accent = false) { int custom = lastStyle.Colors[i]; if (custom == 0 && !accent) return TextInk; int theme = custom == 0 ? (i == 6 ? 0 : lastStyle.Theme) : custom - 1; return day ? inks[theme] : Swatches[theme]; }

        public HudCard()
        {
            // Elements are looked up afterwards by their x:Name through FindName.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Hud.xaml")) View = (UserControl)XamlReader.Load(stream);
            km = Get<TextBlock>("Km"); unit = Get<TextBlock>("KmUnit"); real = Get<TextBlock>("RealTime");
            litres = Get<TextBlock>("Litres"); percent = Get<TextBlock>("Percent"); pump = Get<Path>("Pump");
            background = Get<Border>("HudBase"); gauge = Get<Border>("Gauge"); fill = Get<Border>("Fill");
            speed = Get<TextBlock>("HudSpeed"); range = Get<TextBlock>("HudRange"); eta = Get<TextBlock>("HudEta");
            rangeUnit = Get<TextBlock>("HudRangeUnit"); Get<TextBlock>("HudSpeedUnit").Text = "km/h";
            cruiseIcon = Get<Path>("Icon6"); cruise = Get<TextBlock>("HudCruise"); cruiseUnit = Get<TextBlock>("CruiseUnit");
            // Ordered by field number, so values[field] is the text of that field's cell.
            values = new[] { km, real, litres, speed, range, eta, cruise, Get<TextBlock>("HudMode"), Get<TextBlock>("HudPercent"), Get<TextBlock>("HudLocal"), Get<TextBlock>("HudGame") };
            for (int i = 0; i < cells.Length; i++) cells[i] = Get<Border>("Cell" + i);
        }

        private T Get<T>(string name) where T : class { return (T)View.FindName(name); }
        private void Compose(HudOptions p, bool daylight)
        {
            // Nothing is rebuilt while both the style and daylight are unchanged.
            if (day == daylight && p.SameStyle(lastStyle)) return;
            // Cells are re-parented only when the order changes; the snapshot is taken before any
            // of the work below.
            bool reorder = lastStyle == null || !lastStyle.Order.SequenceEqual(p.Order); lastStyle = p.Copy(); day = daylight;
            // After a style change, Refresh repaints every field, because every field's Changed
            // check now returns true.
            Array.Clear(rendered, 0, rendered.Length);
            bool compact = p.Layout == 1, row = p.Layout == 2, column = p.Layout == 0;
            Grid root = Get<Grid>("CardRoot"); root.Width = p.Width; root.Height = p.Height;
            StackPanel panel = Get<StackPanel>("Cells"); panel.Orientation = row ? Orientation.Horizontal : Orientation.Vertical;
            // Children must be cleared before re-adding, since WPF refuses an element that already
            // has a parent.
            if (reorder) { panel.Children.Clear(); foreach (int field in p.Order) panel.Children.Add(cells[field]); }
            background.Background = shades[p.Theme + (day ? 3 : 0)]; background.CornerRadius = new CornerRadius(compact ? 11 : 15);
            gauge.Background = Get<Border>("Track").Background = Get<Path>("DialTrack").Stroke = day ? dayTrack : nightTrack;
            foreach (TextBlock label in new[] { unit, rangeUnit, cruiseUnit, Get<TextBlock>("HudSpeedUnit") }) label.Foreground = Dim;
            // Clearing the cached Tag makes FormatUnits rebuild these labels so their units take
            // the new Dim colour.
            real.Tag = litres.Tag = eta.Tag = null;

            int visible = 0;
            foreach (int field in p.Order)
            {
                Border cell = cells[field]; cell.Visibility = p.Includes(field) ? Visibility.Visible : Visibility.Collapsed;
                if (!p.Includes(field)) continue;
                cell.Width = p.CellWidth(field); cell.Height = p.CellHeight;
                Border rule = Get<Border>("Rule" + field);
                // The first visible cell gets no separator; later ones get a 1-pixel rule at the
                // top in row layout or at the left otherwise.
                rule.BorderThickness = visible++ == 0 ? new Thickness(0) : row ? new Thickness(0, 1, 0, 0) : new Thickness(1, 0, 0, 0);
                rule.Margin = row ? new Thickness(15, 0, 15, 0) : new Thickness(0, column ? 15 : 11, 0, column ? 15 : 11);
                TextBlock title = Get<TextBlock>("Title" + field); title.Foreground = Dim;
                // The speed cell shows a dial instead of a heading and value box, so the shared
                // styling below is skipped for it.
                if (field == 3)
                {
                    title.Visibility = row ? Visibility.Visible : Visibility.Collapsed; Viewbox dial = Get<Viewbox>("Dial");
                    dial.HorizontalAlignment = row ? HorizontalAlignment.Right : HorizontalAlignment.Center;
                    dial.Margin = row ? new Thickness(0, 3, 14, 3) : new Thickness(4, 3, 4, 3);
                    continue;
                }
                StackPanel heading = Get<StackPanel>("Heading" + field);
                heading.VerticalAlignment = column ? VerticalAlignment.Top : VerticalAlignment.Center;
                heading.Margin = new Thickness(compact ? 12 : 16, column ? 11 : 0, 0, 0);
                Viewbox glyph = Get<Viewbox>("Glyph" + field); glyph.Width = glyph.Height = compact ? 19 : 16;
                title.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                Grid body = Get<Grid>("Body" + field); body.VerticalAlignment = column ? VerticalAlignment.Bottom : VerticalAlignment.Center;
                body.Height = column ? 34 : 32; body.Margin = new Thickness(row ? 123 : compact ? 38 : 16, 0, compact ? 11 : 16, column ? 10 : 0);
                Get<Viewbox>("ValueBox" + field).HorizontalAlignment = row ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                values[field].FontSize = column ? 25 : compact ? 21 : 20;
                values[field].Foreground = Ink(field);
                // Field 2's icon is coloured in Refresh instead, because it turns to the warning
                // colour.
                if (field != 2) Get<Path>("Icon" + field).Stroke = Ink(field, true);
            }
        }
        private void SpeedArc(int speedKmh)
        {
            if (previousSpeed == speedKmh) return; previousSpeed = speedKmh;
            Path path = Get<Path>("DialArc"); if (speedKmh <= 0) { path.Data = null; return; }
            // The arc starts at 135° and sweeps up to 270°, reached at 160 km/h. At 80 km/h the
            // sweep is 0.75π and ends at 270°, which is point (36, 4). The large-arc flag turns on
            // above about 106.7 km/h.
            const double start = Math.PI * 0.75; double sweep = Math.Min(1, speedKmh / 160d) * Math.PI * 1.5, end = start + sweep;
            StreamGeometry geometry = new StreamGeometry(); using (StreamGeometryContext c = geometry.Open())
            { c.BeginFigure(new Point(14.08, 56.92), false, false); c.ArcTo(new Point(36 + 31 * Math.Cos(end), 35 + 31 * Math.Sin(end)), new Size(31, 31), 0, sweep > Math.PI, SweepDirection.Clockwise, true, false); }
            geometry.Freeze(); path.Data = geometry;
        }
        private void FormatUnits(TextBlock label, string text)
        {
            // Tag caches the last text, so unchanged labels keep their runs.
            if ((string)label.Tag == text) return; label.Tag = text; label.Inlines.Clear();
            foreach (string part in text.Split(' '))
            {
                if (label.Inlines.Count > 0) label.Inlines.Add(new Run(" ") { FontSize = 14 });
                // Words that start with a letter are treated as units and drawn small, normal
                // weight and dim: in "45 L", only "L" is dimmed.
                Run run = new Run(part); if (part.Length > 0 && Char.IsLetter(part[0])) { run.FontSize = 14; run.FontWeight = FontWeights.Normal; run.Foreground = Dim; }
                label.Inlines.Add(run);
            }
        }
        /// <summary>
        /// Returns true for the first paint after Compose or for a new value. A hidden field is
        /// painted once after Compose and then left alone.
        /// </summary>
        private bool Changed(int field, double value) { if (!lastStyle.Includes(field) && rendered[field]) return false; if (rendered[field] && lastValue[field] == value) return false; rendered[field] = true; lastValue[field] = value; return true; }

        public void Refresh(Trip t, HudOptions options)
        {
            // Compose must run first, because Ink and Changed read the lastStyle snapshot it sets.
            Compose(options, options.Day(t.GameMinutes));
            if (lastOpacity != options.Opacity) { lastOpacity = options.Opacity; background.Opacity = options.Opacity / 100d; }
            double speedValue = Math.Round(t.Speed); int rangeValue = (int)Math.Ceiling(t.Range);
            // Arrival time as minute of the game day: 1400 + 100 = 1500, which gives 60, or 01:00.
            // The value is -1 when there is no ETA or the game time is unknown.
            int clockValue = t.HasEta && t.GameMinutes >= 0 ? (int)((t.GameMinutes + t.MinutesLeft) % 1440) : -1;
            // 850 shows "m" and 1200 shows "km"; zero or negative distance shows no unit.
            string distance = t.Remaining, distanceUnit = t.Distance <= 0 ? "" : t.Distance < 1000 ? "m" : "km", remaining = t.RealDuration;
            if (Changed(0, t.Distance)) { if (km.Text != distance) km.Text = distance; if (unit.Text != distanceUnit) unit.Text = distanceUnit; }
            // Positive times are raised to at least 1, so a remaining 0.3 s still differs from
            // "none".
            if (Changed(1, t.RealSeconds <= 0 ? 0 : Math.Max(1, Math.Round(t.RealSeconds)))) FormatUnits(real, remaining);

            // Updated on every call so that fuel and range react to a warning change even when
            // their values are the same.
            bool warning = t.Reserve || t.FuelShortfall; bool toneChanged = warning != lastWarning; lastWarning = warning;
            if (options.Includes(2))
            {
                // Fuel is -1, shown as "—", when the percentage is unknown and no fuel is
                // reported. The gauge fill scales the gauge width: 37 % of 60 gives 22.
                bool known = t.Percent >= 0; double fuel = known || t.Fuel > 0 ? Math.Round(t.Fuel) : -1, percentValue = Math.Round(t.Percent), gaugeWidth = known ? Math.Round(gauge.Width * t.Percent / 100) : 0;
                // Read before Changed marks the field as rendered, so the gauge and colours are
                // also set on the first paint.
                bool first = !rendered[2];
                if (Changed(2, fuel)) FormatUnits(litres, fuel < 0 ? "—" : fuel + " L");
                if (first || lastHasFuel != known || percentValue != lastPercent) { percent.Text = known ? percentValue + " %" : ""; gauge.Visibility = known ? Visibility.Visible : Visibility.Hidden; lastPercent = percentValue; lastHasFuel = known; }
                if (first || gaugeWidth != lastGauge) { fill.Width = gaugeWidth; lastGauge = gaugeWidth; }
                if (first || toneChanged)
                { pump.Stroke = fill.Background = percent.Foreground = warning ? Warning : Ink(2, true); litres.Foreground = warning ? Warning : Ink(2); }
            }

            // The speed text is updated even when the field is hidden, but the arc geometry is
            // built only for a shown field.
            if (Changed(3, speedValue))
            {
                speed.Text = speedValue.ToString(); speed.Foreground = Ink(3);
                Get<Path>("DialArc").Stroke = Ink(3, true);
                if (options.Includes(3)) SpeedArc((int)Math.Round(t.Speed));
            }
            if (options.Includes(7) && Changed(7, t.Racing ? 1 : 0)) { values[7].Text = t.DriveMode; values[7].Foreground = t.Racing ? Ink(7, true) : Ink(7); }
            if (options.Includes(8))
            {
                // Progress is clamped to 0..1 and shown capped at 99 %: 0.456 shows 45 % with a
                // 24-pixel fill out of 53. A null value shows "—".
                double ratio = Math.Max(0, Math.Min(1, t.Progress ?? 0)); int percentValue = t.Progress.HasValue ? Math.Min(99, (int)Math.Floor(100 * ratio)) : -1;
                if (Changed(8, percentValue)) { values[8].Text = percentValue < 0 ? "—" : percentValue + " %"; Get<Border>("TrackFill").Background = Ink(8, true); Get<Border>("TrackFill").Width = Math.Round(53 * ratio); }
            }
            // Keyed by minute of the day, so the PC clock repaints once a minute.
            if (options.Includes(9)) { DateTime now = DateTime.Now; if (Changed(9, now.Hour * 60 + now.Minute)) values[9].Text = now.ToString("HH:mm"); }
            // Game minutes 1505 show as 01:05; hours wrap every 24.
            if (options.Includes(10) && Changed(10, t.GameMinutes)) values[10].Text = t.GameMinutes < 0 ? "—" : ((t.GameMinutes / 60) % 24).ToString("00") + ":" + (t.GameMinutes % 60).ToString("00");
            // Also repaints when the warning tone flips, so the colour switches even at the same
            // range.
            if (options.Includes(4) && (Changed(4, rangeValue) || toneChanged)) { range.Text = t.Range > 0 ? rangeValue.ToString() : "—"; range.Foreground = warning ? Warning : Ink(4); rangeUnit.Text = t.Range > 0 ? "km" : ""; }
            if (options.Includes(5) && Changed(5, clockValue)) { string clock = t.ArrivalClock; FormatUnits(eta, clock == "" ? "—" : clock); }
            // A null speed shows "—", zero shows "Inactif" and a positive value shows the speed
            // with km/h. The words use a smaller font than digits.
            if (options.Includes(6) && Changed(6, t.CruiseKmh ?? -1))
            { bool active = t.CruiseKmh > 0; cruise.Text = active ? t.CruiseKmh.Value.ToString() : t.CruiseKmh == 0 ? "Inactif" : "—"; cruise.FontSize = active ? (options.Layout == 0 ? 25 : options.Layout == 1 ? 21 : 20) : (options.Layout == 0 ? 20 : 16); cruiseUnit.Text = active ? "km/h" : ""; cruiseIcon.Stroke = cruise.Foreground = active ? Ink(6, true) : Dim; }
        }
    }
}
