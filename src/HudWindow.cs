/*
 * Keeps a borderless, topmost card window over the game and decides where it sits. GameInFront
 * checks the foreground process by name and caches the answer in static fields shared by every
 * instance. GameArea turns that window's client area into screen coordinates. Draw refreshes the
 * card, maps HudOptions onto the area through Place, and shows the window if it is hidden. It
 * moves the window only when the computed bounds change.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TruckAssistant
{
internal sealed class HudWindow : System.IDisposable
{
    /// <summary>
    /// Native handle of Window; Dispose sets it to zero so a second Dispose does nothing.
    /// </summary>
    private nint handle;
    /// <summary>
    /// Cache for GameInFront: the last foreground handle and process id checked, and whether that
    /// process was the game.
    /// </summary>
    private static nint lastForeground;
    private static uint lastPid;
    private static bool game;
    internal readonly Window Window;
    /// <summary>
    /// Last bounds passed to SetWindowPos; Draw skips the native move while the next bounds equal
    /// these.
    /// </summary>
    private Bounds previous;
    /// <summary>
    /// Laid out as left, top, right, bottom, so it serves directly as the native rectangle for
    /// GetClientRect and MonitorInfo; the constructor converts width and height to right and
    /// bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Bounds
    {
        public int X, Y, Right, Bottom;
        public int Width { get { return Right - X; } }
        public int Height { get { return Bottom - Y; } }
        public Bounds(int x, int y, int w, int h) { X = x; Y = y; Right = x + w; Bottom = y + h; }
    }
    [StructLayout(LayoutKind.Sequential)] private struct PointXY { public int x, y; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfo { public int cb; public Bounds monitor, work; public uint flags; }
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint handle, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint handle, out Bounds rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint handle, ref PointXY pt);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint handle, int flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint handle, int entry);
    [DllImport("user32.dll")] private static extern nint SetWindowLongPtrW(nint handle, int entry, nint value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint handle, nint order, int x, int y, int w, int h, uint flags);
    private static readonly nint Topmost = new IntPtr(-1);
    private const long NoInput = 0x080000A0L;
    internal bool Passive { get { return ((long)GetWindowLongPtrW(handle, -20) & NoInput) == NoInput; } }
    internal readonly HudCard Card = new HudCard();
    internal HudWindow(bool invisible = false)
    {
        // Created far off-screen so the handle exists and can be restyled before the first Draw
        // positions it; invisible sets opacity to zero.
        Window = new Window {
            Title = "TruckAssistant · Trajet", WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
            Topmost = true, Focusable = false, ShowInTaskbar = false, ShowActivated = false,
            IsHitTestVisible = false, WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -30000, Top = -30000, Width = 590, Height = 76, Opacity = invisible ? 0 : 1,
            Content = Card.View };
        handle = new WindowInteropHelper(Window).EnsureHandle();
        // ORs the NoInput bits into the existing value rather than replacing it; if Passive shows
        // they did not stick, the window is closed and construction fails.
        SetWindowLongPtrW(handle, -20, new IntPtr((long)GetWindowLongPtrW(handle, -20) | NoInput));
        if (!Passive) { Window.Close(); throw new InvalidOperationException("Overlay non interactif indisponible."); }
    }
    /// <summary>
    /// The margin is 22 scaled by dpi, capped at a tenth of the area's shorter side. The scale is
    /// size percent times dpi, shrunk until the card plus margins fits. Anchors below 3 sit on the
    /// top edge, others on the bottom; anchor % 3 picks left (0), right (2) or centre. Example: a
    /// 1920×1080 area, dpi 1, size 100, natural 590×76 and anchor 4 give margin 22, scale 1, x =
    /// (1920 − 590) / 2 = 665 and y = 1080 − 76 − 22 = 982.
    /// </summary>
    internal static Bounds Place(Bounds area, int anchor, int size, double dpi, int naturalWidth, int naturalHeight)
    {
        int margin = Math.Min((int)Math.Round(22 * dpi), Math.Min(area.Width, area.Height) / 10);
        double scale = Math.Min(dpi * size / 100.0, Math.Min((double)(area.Width - 2 * margin) / naturalWidth,
            (double)(area.Height - 2 * margin) / naturalHeight));
        int width = (int)Math.Round(naturalWidth * scale), height = (int)Math.Round(naturalHeight * scale);
        int x = anchor % 3 == 0 ? area.X + margin : anchor % 3 == 2 ? area.Right - width - margin : area.X + (area.Width - width) / 2;
        int y = anchor < 3 ? area.Y + margin : area.Bottom - height - margin;
        return new Bounds(x, y, width, height);
    }
    /// <summary>
    /// In free mode the preset supplies only the size; X and Y are ten-thousandths of the space
    /// left beside the card, so a 1920-wide area, a 590-wide card and X = 5000 give area.X + 665.
    /// </summary>
    internal static Bounds Place(Bounds area, HudOptions p, double dpi)
    {
        var preset = Place(area, p.Anchor, p.Size, dpi, p.Width, p.Height);
        return p.Free
            ? new Bounds(area.X + (int)Math.Round((area.Width - preset.Width) * p.X / 10000.0),
                area.Y + (int)Math.Round((area.Height - preset.Height) * p.Y / 10000.0), preset.Width, preset.Height)
            : preset;
    }
    /// <summary>
    /// Uses the work area of the monitor nearest the reference window, falling back to the WPF
    /// primary screen size at origin 0,0.
    /// </summary>
    internal static Bounds MonitorArea(nint reference)
    {
        const int NEAREST = 2;
        var info = new MonitorInfo { cb = Marshal.SizeOf(typeof(MonitorInfo)) };
        if (GetMonitorInfoW(MonitorFromWindow(reference, NEAREST), ref info))
            return info.work;
        return new Bounds(0, 0, (int)SystemParameters.PrimaryScreenWidth, (int)SystemParameters.PrimaryScreenHeight);
    }
    internal static bool GameInFront()
    {
        nint active;
        return GameInFront(out active);
    }
    /// <summary>
    /// The process name is looked up only when the foreground handle or its process id changes. If
    /// the process cannot be opened, lastForeground is cleared so the next call retries, and the
    /// answer stays false.
    /// </summary>
    private static bool GameInFront(out nint active)
    {
        active = GetForegroundWindow();
        uint pid = 0;
        if (active == IntPtr.Zero || GetWindowThreadProcessId(active, out pid) == 0) return false;
        if (active != lastForeground || pid != lastPid)
        {
            lastForeground = active; lastPid = pid; game = false;
            try
            {
                using (var process = System.Diagnostics.Process.GetProcessById((int)pid))
                    game = string.Equals(process.ProcessName, "eurotrucks2", StringComparison.OrdinalIgnoreCase);
            }
            catch { lastForeground = IntPtr.Zero; }
        }
        return game;
    }
    internal bool GameArea(out Bounds area)
    {
        area = new Bounds();
        nint active;
        // The client rectangle starts at 0,0, so only its size matters here; areas under 320×140
        // are rejected.
        if (!GameInFront(out active) || !GetClientRect(active, out area) || area.Width < 320 || area.Height < 140) return false;
        PointXY origin = new PointXY();
        if (!ClientToScreen(active, ref origin)) return false;
        area = new Bounds(origin.x, origin.y, area.Width, area.Height);
        return true;
    }
    public void Draw(Trip t, HudOptions options, Bounds area)
    {
        Card.Refresh(t, options);
        var source = HwndSource.FromHwnd(handle);
        double dpi = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformToDevice.M11 : 1.0;
        var next = Place(area, options, dpi);
        // Showing happens before positioning, so a newly shown card always gets a SetWindowPos
        // call even when its bounds match the cached ones.
        bool shown = !Window.IsVisible;
        if (shown) Window.Show();
        if (shown || !previous.Equals(next))
        {
            // A failed move throws before previous is updated, so the next Draw tries again.
            if (!SetWindowPos(handle, Topmost, next.X, next.Y, next.Width, next.Height, 0x0210))
                throw new InvalidOperationException("Position de l’overlay indisponible.");
            previous = next;
        }
    }
    public void Hide() { if (Window.IsVisible) Window.Hide(); }
    public void Dispose() { if (handle != IntPtr.Zero) { handle = IntPtr.Zero; Window.Close(); } }
}
}
