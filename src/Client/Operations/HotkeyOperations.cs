/*
 * Watches global key events from HotkeyManager and calls the main window's ToggleHideStatus when
 * the configured hotkey fires. Register picks the hotkey name, starts HotkeyManager once and
 * subscribes HandleHotkey to both KeyDown and KeyUp. HandleHotkey uses key-down events only to
 * clear pending taps and count held non-modifier keys, and matches on key-up. The names
 * shiftshift, ctrlctrl and altalt mean two releases of the same modifier key within 500 ms with no
 * other key held. Any other name must map through KeyGesture to one key plus a modifier set.
 */
using System;
using System.Windows.Input;
using System.DirectoryServices.ActiveDirectory;

namespace Belmetra.Client.Operations {
    class HotkeyOperations {
        private MainWindow mainWindow;
        public HotkeyOperations(MainWindow mainWindow) {
            this.mainWindow = mainWindow;
        }

        string hotkey = null;
        bool started = false;
        /// <summary>
        /// Both thresholds are in milliseconds and are compared with differences of
        /// Environment.TickCount values.
        /// </summary>
        private readonly int DOUBLE_PRESS_THRESHOLD = 500;
        private readonly int IGNORE_KEY_THRESHOLD = 20;

        /// <summary>
        /// Tick counts of the last qualifying modifier release; 0 means no first tap is pending.
        /// </summary>
        int lastShiftPressTime = 0;
        int lastCtrlPressTime = 0;
        int lastAltPressTime = 0;
        int lastKeyPressTime = 0;

        /// <summary>
        /// Shared by all three double-tap modes, so the second tap must be the same physical key:
        /// LeftShift followed by RightShift does not count.
        /// </summary>
        Key lastTapKey;

        KeyGesture gesture = null;

        /// <summary>
        /// The parameter shadows the field, so the bare name holds the requested or
        /// registry-overridden value and this.hotkey holds the stored one.
        /// </summary>
        public void Register(string hotkey) {
            if (this.hotkey == hotkey && started) {
                return;
            }

            if (App.Policy.DisableGlobalShortcut) {
                return;
            }

            if (Base.IsRegistryValue("HotKeyDisabled"))
                return;

            // A non-empty HotKeyModifier registry value replaces the requested name. Plain Alt,
            // Ctrl and Shift become the double-tap names; any other text is passed through and
            // must match a KeyGesture name.
            var regkey = Base.GetRegistryValue("HotKeyModifier");
            if (regkey != null) {
                if (!string.IsNullOrEmpty(regkey.ToString())) {
                    hotkey = regkey.ToString();
                    if (hotkey == "Alt")
                        hotkey = "altalt";
                    if (hotkey == "Ctrl")
                        hotkey = "ctrlctrl";
                    if (hotkey == "Shift")
                        hotkey = "shiftshift";
                }
            }

            try {
                this.hotkey = hotkey;

                // The gesture lookup runs only when the name is not one of the double-tap modes.
                // An unrecognised name stops HotkeyManager and clears started, so a later Register
                // call can start it again.
                if ("shiftshift" == hotkey || "ctrlctrl" == hotkey || "altalt" == hotkey || ((gesture = KeyGesture(hotkey))) != null) {
                    if (!started) {
                        started = true;
                        HotkeyManager.Start();
                        // Unsubscribing before subscribing keeps a single handler even when
                        // Register starts the manager again after an earlier stop.
                        HotkeyManager.KeyDown -= HandleHotkey;
                        HotkeyManager.KeyDown += HandleHotkey;
                        HotkeyManager.KeyUp -= HandleHotkey;
                        HotkeyManager.KeyUp += HandleHotkey;

                    }
                    this.hotkey = hotkey;
                }
                else {
                    HotkeyManager.Stop();
                    started = false;
                }
            }
            catch (Exception ex) {
                Logger.Error("Error binding hotkey " + hotkey, ex);
            }


        }
        /// <summary>
        /// When set, each key-up writes its timing data to the console.
        /// </summary>
        bool LOG_KEYS = false;
        int _heldNonModifierKeys = 0; // count of currently-pressed non-modifier keys

        /// <summary>
        /// Left and right Windows, Shift, Ctrl and Alt count as modifiers; every other key is
        /// tracked as a non-modifier.
        /// </summary>
        static bool IsModifierKey(Key key)
            => key is Key.LWin or Key.RWin
                    or Key.LeftShift or Key.RightShift
                    or Key.LeftCtrl or Key.RightCtrl
                    or Key.LeftAlt or Key.RightAlt;

        private void HandleHotkey(object? sender, RawKeyEventArgs e) {
            if (hotkey == null)
                return;

            // A modifier going down changes no state; only its release is examined below.
            if (!e.Up) {
                // A non-modifier key going down poisons any pending modifier-tap detection.
                if (!IsModifierKey(e.Key)) {
                    lastCtrlPressTime = 0;
                    lastShiftPressTime = 0;
                    lastAltPressTime = 0;
                    _heldNonModifierKeys++;
                }
                return;
            }

            // Key up
            if (!IsModifierKey(e.Key) && _heldNonModifierKeys > 0)
                _heldNonModifierKeys--;

            // Because key-downs return above, delta is the time between two consecutive key-ups of
            // any keys.
            var now = Environment.TickCount;

            var delta = now - lastKeyPressTime;
            lastKeyPressTime = now;


            if (LOG_KEYS) {
                var lastCtrlDelta = now - lastCtrlPressTime;
                var lastShiftDelta = now - lastShiftPressTime;
                Console.WriteLine($"Key {e.Key}  Modifier {e.Modifier} Delta  {delta} lastCtrlDelta {lastCtrlDelta} lastShiftDelta {lastShiftDelta}");
            }

            // Two releases within 20 ms are treated as generated rather than typed. This clears
            // the pending Ctrl and Shift taps but not the Alt tap.
            if (delta <= IGNORE_KEY_THRESHOLD) {
                // Auto key, probably, ignore
                if (LOG_KEYS) {
                    Console.WriteLine($"Ignoring auto key {e.Key}  Modifier {e.Modifier} Delta {delta}");
                }
                lastCtrlPressTime = 0;
                lastShiftPressTime = 0;
                return;
            }

            // Releasing any other key cancels a pending tap of each modifier. For example, after
            // Ctrl, Shift, Ctrl the Shift release clears the first Ctrl tap.
            if (!(e.Key == Key.RightCtrl || e.Key == Key.LeftCtrl)) {
                lastCtrlPressTime = 0;
            }
            if (!(e.Key == Key.RightShift || e.Key == Key.LeftShift)) {
                lastShiftPressTime = 0;
            }
            if (!(e.Key == Key.RightAlt || e.Key == Key.LeftAlt)) {
                lastAltPressTime = 0;
            }

            // The pattern combinators bind tighter than &&, so this reads as (Modifier is None or
            // Shift) && no non-modifier held. For example, LeftShift released at tick 1000 stores
            // the tap, and a second LeftShift release at 1300 gives 300 ≤ 500, which toggles the
            // window and clears the tap.
            if (hotkey == "shiftshift" && (e.Key is Key.LeftShift or Key.RightShift) && e.Modifier is ModifierKeys.None or ModifierKeys.Shift && _heldNonModifierKeys == 0) {
                if (now - lastShiftPressTime <= DOUBLE_PRESS_THRESHOLD && e.Key == lastTapKey) {
                    //First key of double-press has been pressed
                    Logger.Info($"2xShift Key {e.Key}:{e.Modifier} ctrl {lastShiftPressTime}");
                    lastShiftPressTime = 0;
                    mainWindow.ToggleHideStatus();
                    lastShiftPressTime = 0;
                }
                else {
                    lastTapKey = e.Key;
                    lastShiftPressTime = now;
                }
            }
            else if (hotkey == "ctrlctrl" && (e.Key is Key.LeftCtrl or Key.RightCtrl) && e.Modifier is ModifierKeys.None or ModifierKeys.Control && _heldNonModifierKeys == 0) {
                var lastCtrlDelta = now - lastCtrlPressTime;
                if (LOG_KEYS) {
                    Console.WriteLine($"Key {e.Key}  Modifier {e.Modifier} Delta {lastCtrlDelta} LastTap {lastTapKey}");
                }
                if (lastCtrlDelta <= DOUBLE_PRESS_THRESHOLD && e.Key == lastTapKey) {
                    //First key of double-press has been pressed
                    Logger.Info($"2xCtrl Key {e.Key}:{e.Modifier} ctrl {lastCtrlPressTime}");
                    lastCtrlPressTime = 0;
                    mainWindow.ToggleHideStatus();
                    lastCtrlPressTime = 0;
                }
                else {
                    lastTapKey = e.Key;
                    lastCtrlPressTime = now;
                }

            }
            else if (hotkey == "altalt" && ((e.Key is Key.LeftAlt or Key.RightAlt) && e.Modifier is ModifierKeys.None or ModifierKeys.Alt) && _heldNonModifierKeys == 0) {
                var lastAltDelta = now - lastAltPressTime;
                if (LOG_KEYS) {
                    Console.WriteLine($"Key {e.Key}  Modifier {e.Modifier} Delta {lastAltDelta} LastTap {lastTapKey}");
                }
                if (lastAltDelta <= DOUBLE_PRESS_THRESHOLD && e.Key == lastTapKey) {
                    // Second press of double-press, already been pressed and up
                    Logger.Info($"2xAlt Key {e.Key}:{e.Modifier} ctrl {lastAltPressTime}");
                    lastAltPressTime = 0;
                    mainWindow.ToggleHideStatus();
                    lastAltPressTime = 0;
                }
                else {
                    lastTapKey = e.Key;
                    lastAltPressTime = now;
                }
            }
            else {
                // Also reached in double-tap modes when a release does not qualify. KeyGesture
                // returns null for those names, so nothing fires there.
                lastCtrlPressTime = 0;
                lastShiftPressTime = 0;

                var kg = KeyGesture(hotkey);
                // Gestures fire on the release of their main key while the modifiers reported with
                // that event equal the gesture's modifiers exactly.
                if (kg != null && e.Key == kg.Key && e.Modifier == kg.Modifiers) {
                    mainWindow.ToggleHideStatus();
                }
            }
        }
        /// <summary>
        /// Maps a fixed set of hotkey names to a key plus modifiers. Any other name, including the
        /// double-tap names and null, gives null.
        /// </summary>
        private KeyGesture? KeyGesture(string hotkey) {
            switch (hotkey) {
                case "windows-shift-d":
                    return new KeyGesture(Key.D, ModifierKeys.Shift | ModifierKeys.Windows);
                case "ctrl-shift-d":
                    return new KeyGesture(Key.D, ModifierKeys.Shift | ModifierKeys.Control);
                case "alt-shift-d":
                    return new KeyGesture(Key.D, ModifierKeys.Shift | ModifierKeys.Alt);
                case "windows-ctrl-l":
                    return new KeyGesture(Key.L, ModifierKeys.Control | ModifierKeys.Windows);
                case "shift-ctrl-l":
                    return new KeyGesture(Key.L, ModifierKeys.Shift | ModifierKeys.Control);
                case "shift-alt-l":
                    return new KeyGesture(Key.L, ModifierKeys.Shift | ModifierKeys.Alt);
                case "alt-backspace":
                    return new KeyGesture(Key.Back, ModifierKeys.Alt);
                case "ctrl-backspace":
                    return new KeyGesture(Key.Back, ModifierKeys.Control);
                case "windows-backspace":
                    return new KeyGesture(Key.Back, ModifierKeys.Windows);
            }

            return null;
        }
    }
}
