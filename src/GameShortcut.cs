/*
 * Global Ctrl+Shift+F8 hot key, so the driver can ask a question while the game has focus. Start
 * registers it on the window that holds the view and calls back on each WM_HOTKEY; Dispose
 * unregisters it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TruckAssistant {
    internal sealed class GameShortcut : IDisposable {
        private const int Id = 0x5441, HotKey = 0x0312;
        private const uint Control = 0x2, Shift = 0x4, NoRepeat = 0x4000, F8 = 0x77;
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr handle, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr handle, int id);
        private HwndSource source;
        private Action callback;

        /// <summary>
        /// False when the view has no window yet or another program already holds the key.
        /// </summary>
        public bool Start(UserControl view, Action pressed) {
            Dispose();
            Window window = Window.GetWindow(view);
            IntPtr handle = window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero || !RegisterHotKey(handle, Id, Control | Shift | NoRepeat, F8)) return false;
            callback = pressed; source = HwndSource.FromHwnd(handle); source.AddHook(Hook);
            return true;
        }

        private IntPtr Hook(IntPtr handle, int message, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (message == HotKey && wParam.ToInt32() == Id && callback != null) { handled = true; callback(); }
            return IntPtr.Zero;
        }

        public void Dispose() {
            if (source == null) return;
            source.RemoveHook(Hook); UnregisterHotKey(source.Handle, Id);
            source = null; callback = null;
        }
    }
}
