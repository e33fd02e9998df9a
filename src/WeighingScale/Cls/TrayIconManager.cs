/*
 * Puts the scale plug-in's icon and menu in the Windows notification area and binds global
 * keyboard shortcuts to scale actions. The constructor builds the menu, creates a hidden window,
 * and registers one Win32 hotkey per configured shortcut, each under a fresh id. Those ids key a
 * dictionary shared with the hidden window, whose WndProc runs the matching action when Windows
 * posts WM_HOTKEY. Every callback goes through Run, so a failure is logged instead of thrown into
 * the message loop. Dispose releases the registrations before destroying the window they belong
 * to.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NLog;
using WeighingScale.Models;
using WeighingScale.Views;

namespace WeighingScale
{
    /// <summary>
    /// Owns the plug-in's tray icon and its menu, and the system-wide keyboard shortcuts
    /// (ScaleConfig.Hotkey and each TarePreset's Shortcut).
    /// </summary>
    public class TrayIconManager : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These are the Win32 message and modifier values RegisterHotKey uses. MOD_NOREPEAT stops
        /// a held key from firing the shortcut over and over.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_WIN = 0x0008;
        private const uint MOD_NOREPEAT = 0x4000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Maps hotkey id to action. The same dictionary instance is handed to HotkeyWindow, so
        /// WndProc sees entries added after the window exists.
        /// </summary>
        private readonly Dictionary<int, Action> _hotkeyActions = new Dictionary<int, Action>();
        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _menu;
        private ToolStripMenuItem _showWidgetItem;
        private HotkeyWindow _hotkeyWindow;
        /// <summary>
        /// Ids start at 1 and are used up even when a registration fails, so the keys of
        /// _hotkeyActions can have gaps.
        /// </summary>
        private int _nextHotkeyId = 1;

        /// <summary>
        /// Creates the tray icon and registers the shortcuts read from WeighingScaleManager.Instance.Config.
        /// </summary>
        public TrayIconManager()
        {
            // Any failure here is only logged and may leave some fields null, which is why Dispose
            // checks each one before use.
            try
            {
                _showWidgetItem = new ToolStripMenuItem("Show Weight Widget");
                _showWidgetItem.Click += (s, e) => Run("toggling the weight widget", FloatingWeightWidget.ToggleWidget);
                var tareItem = new ToolStripMenuItem("Tare Presets\u2026");
                tareItem.Click += (s, e) => Run("opening the tare presets", () => TarePresetsWindow.ShowWindow());
                var settingsItem = new ToolStripMenuItem("Scale Settings\u2026");
                settingsItem.Click += (s, e) => Run("opening the scale settings", () => WeighingScaleSettingsWindow.ShowWindow(0));

                _menu = new ContextMenuStrip();
                _menu.Items.AddRange(new ToolStripItem[] { _showWidgetItem, tareItem, settingsItem });
                // The check mark is refreshed each time the menu opens, because double-clicking
                // the icon also toggles the widget.
                _menu.Opening += (s, e) => Run("updating the tray menu", () => _showWidgetItem.Checked = FloatingWeightWidget.IsWidgetVisible);

                _notifyIcon = new NotifyIcon
                {
                    Icon = SystemIcons.Application,
                    Text = "Weighing Scale",
                    ContextMenuStrip = _menu,
                    Visible = true
                };
                _notifyIcon.DoubleClick += (s, e) => Run("toggling the weight widget", FloatingWeightWidget.ToggleWidget);

                // The window must exist before any registration, because each hotkey is bound to
                // its handle.
                _hotkeyWindow = new HotkeyWindow(_hotkeyActions);
                RegisterConfiguredHotkeys();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error creating the weighing scale tray icon");
            }
        }

        /// <summary>
        /// Only the constructor calls this, so shortcut changes in the config take effect only when
        /// a new TrayIconManager is built.
        /// </summary>
        private void RegisterConfiguredHotkeys()
        {
            ScaleConfig config = WeighingScaleManager.Instance?.Config;
            if (config == null)
            {
                _logger.Warn("No scale configuration available; keyboard shortcuts are not registered");
                return;
            }

            // The action looks up WeighingScaleManager.Instance when the key is pressed, not now,
            // so it always targets the current manager.
            RegisterHotkey(config.Hotkey, "billing injection", () => WeighingScaleManager.Instance?.TriggerBillingInjection());

            foreach (TarePreset preset in config.TarePresets ?? new List<TarePreset>())
            {
                if (preset == null || string.IsNullOrWhiteSpace(preset.Shortcut)) continue;
                // The foreach variable is fresh on each iteration, so each closure keeps its own
                // preset: the object that was in the config at registration time.
                RegisterHotkey(preset.Shortcut, "tare preset '" + preset.Name + "'", () => WeighingScaleManager.Instance?.SetTarePreset(preset));
            }
        }

        private void RegisterHotkey(string text, string purpose, Action action)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            try
            {
                if (!TryParseHotkey(text, out uint modifiers, out Keys key))
                {
                    _logger.Warn("Shortcut '{0}' for {1} cannot be parsed; skipped", text, purpose);
                    return;
                }

                int id = _nextHotkeyId++;
                // This fails when the combination is already taken by this or another program. The
                // Win32 error is then logged, and the action is not stored.
                if (!RegisterHotKey(_hotkeyWindow.Handle, id, modifiers | MOD_NOREPEAT, (uint)key))
                {
                    _logger.Warn("Shortcut '{0}' for {1} cannot be registered (Win32 error {2}); skipped", text, purpose, Marshal.GetLastWin32Error());
                    return;
                }

                _hotkeyActions[id] = action;
                _logger.Info("Registered shortcut '{0}' for {1}", text, purpose);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error registering shortcut '{0}' for {1}", text, purpose);
            }
        }

        /// <summary>
        /// Reads a key text such as "F11", "Ctrl+1", "Ctrl+Shift+F2" or "Alt+X" into MOD_ flags and a key.
        /// </summary>
        private static bool TryParseHotkey(string text, out uint modifiers, out Keys key)
        {
            modifiers = 0;
            key = Keys.None;
            // Parts are read left to right. Modifiers may come in any order but must come before
            // the single key, so "F2+Ctrl" and "Ctrl+A+B" fail. So do "Ctrl++" (an empty part) and
            // a text made only of modifiers.
            foreach (string rawPart in text.Split('+'))
            {
                string part = rawPart.Trim();
                if (part.Length == 0 || key != Keys.None) return false;

                switch (part.ToLowerInvariant())
                {
                    case "ctrl": case "control": modifiers |= MOD_CONTROL; continue;
                    case "alt": modifiers |= MOD_ALT; continue;
                    case "shift": modifiers |= MOD_SHIFT; continue;
                    case "win": case "windows": modifiers |= MOD_WIN; continue;
                }

                // Digits are mapped directly because Enum.TryParse would read "1" as the numeric
                // value 1 rather than the 1 key. So "Ctrl+1" yields MOD_CONTROL and Keys.D1.
                if (part.Length == 1 && part[0] >= '0' && part[0] <= '9')
                {
                    key = Keys.D0 + (part[0] - '0');
                }
                else if (!char.IsLetter(part[0]) || !Enum.TryParse(part, true, out key)
                    || !Enum.IsDefined(typeof(Keys), key) || (key & Keys.Modifiers) != 0)
                {
                    // Reached for a part that doesn't start with a letter, isn't a defined Keys
                    // name, or carries modifier bits such as Keys.Control. "F11" and "X" pass,
                    // while the "65" in "Ctrl+65" ends here.
                    key = Keys.None;
                    return false;
                }
            }
            return key != Keys.None;
        }

        /// <summary>
        /// Wraps every menu, hotkey and cleanup callback so that an exception is logged with the
        /// given wording instead of reaching the caller.
        /// </summary>
        private static void Run(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error " + what);
            }
        }

        /// <summary>
        /// Unregisters the shortcuts, destroys the hotkey window, and hides and disposes the tray icon.
        /// </summary>
        public void Dispose()
        {
            if (_hotkeyWindow != null)
            {
                // Hotkeys are unregistered while the handle still exists, since each registration
                // is tied to it. A second Dispose finds every field null and does nothing.
                foreach (int id in _hotkeyActions.Keys)
                {
                    Run("unregistering a shortcut", () => UnregisterHotKey(_hotkeyWindow.Handle, id));
                }
                _hotkeyActions.Clear();
                Run("destroying the hotkey window", _hotkeyWindow.DestroyHandle);
                _hotkeyWindow = null;
            }

            if (_notifyIcon != null)
            {
                // The field is cleared before the icon is hidden and disposed, so a repeated
                // Dispose skips it even if hiding throws.
                NotifyIcon icon = _notifyIcon;
                _notifyIcon = null;
                Run("removing the tray icon", () => { icon.Visible = false; icon.Dispose(); });
            }

            _menu?.Dispose();
            _menu = null;
        }

        /// <summary>
        /// Hidden window that receives WM_HOTKEY and runs the action registered under the hotkey id.
        /// </summary>
        private class HotkeyWindow : NativeWindow
        {
            private readonly Dictionary<int, Action> _actions;

            public HotkeyWindow(Dictionary<int, Action> actions)
            {
                _actions = actions;
                // An empty CreateParams gives an invisible window used only to receive messages.
                // WM_HOTKEY arrives on the thread that created it, and that thread needs a running
                // message loop.
                CreateHandle(new CreateParams());
            }

            protected override void WndProc(ref Message m)
            {
                // WParam carries the id that was passed to RegisterHotKey. Known hotkeys return
                // without default processing, and every other message goes to base.
                if (m.Msg == WM_HOTKEY && _actions.TryGetValue(m.WParam.ToInt32(), out Action action))
                {
                    Run("handling shortcut " + m.WParam.ToInt32(), action);
                    return;
                }
                base.WndProc(ref m);
            }
        }
    }
}
