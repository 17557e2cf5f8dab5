using System.Windows;
using System.Windows.Input;
using Microsoft.PowerToys.Settings.UI.Library.Utilities;
using Solmeto.Settings;
using Solmeto.Utilities;

namespace Solmeto.Keyboard;

/// <summary>
/// Watches the keyboard through a global hook: opens the capture overlays on the activation
/// shortcut, passes key presses to open overlays, and feeds shortcut recording in the settings
/// window (which cannot see the Win key through WPF).
/// </summary>
internal sealed class KeyboardMonitor : IDisposable
{
    private readonly IUserSettings _userSettings;

    // Held modifiers, named as the settings window names them ("Win", "Ctrl", "Alt", "Shift").
    private readonly List<string> _heldModifiers = new();
    private GlobalKeyboardHook? _keyboardHook;

    /// <summary>
    /// Creates the monitor; nothing is hooked until <see cref="Start"/>.
    /// </summary>
    /// <param name="userSettings">Read on each key press for the current activation shortcut.</param>
    public KeyboardMonitor(IUserSettings userSettings)
    {
        _userSettings = userSettings;
    }

    /// <summary>
    /// Installs the keyboard hook on the calling (UI) thread; a second call does nothing.
    /// </summary>
    public void Start()
    {
        if (_keyboardHook is not null)
        {
            return;
        }

        _keyboardHook = new GlobalKeyboardHook();
        _keyboardHook.KeyboardPressed += Hook_KeyboardPressed;
    }

    /// <summary>
    /// Removes the keyboard hook.
    /// </summary>
    public void Dispose()
    {
        if (_keyboardHook is not null)
        {
            _keyboardHook.KeyboardPressed -= Hook_KeyboardPressed;
            _keyboardHook.Dispose();
            _keyboardHook = null;
        }
    }

    // The hook reports left/right virtual keys; the generic ones are listed too.
    private static string? ModifierName(int vk) => vk switch
    {
        0x5B or 0x5C => "Win",
        0x11 or 0xA2 or 0xA3 => "Ctrl",
        0x12 or 0xA4 or 0xA5 => "Alt",
        0x10 or 0xA0 or 0xA1 => "Shift",
        _ => null,
    };

    private static bool IsModifierDown(string modifier)
    {
        static bool Down(int vk) => (OSInterop.GetAsyncKeyState(vk) & 0x8000) != 0;

        return modifier switch
        {
            "Win" => Down(0x5B) || Down(0x5C),
            "Ctrl" => Down(0x11),
            "Alt" => Down(0x12),
            _ => Down(0x10),
        };
    }

    private void Hook_KeyboardPressed(object? sender, GlobalKeyboardHookEventArgs e)
    {
        int vk = e.KeyboardData.VirtualCode;
        bool isDown = e.KeyboardState is GlobalKeyboardHook.KeyboardState.KeyDown or GlobalKeyboardHook.KeyboardState.SysKeyDown;

        string? modifier = ModifierName(vk);
        if (modifier is not null)
        {
            if (!isDown)
            {
                _heldModifiers.Remove(modifier);
            }
            else if (!_heldModifiers.Contains(modifier))
            {
                _heldModifiers.Add(modifier);
            }

            return;
        }

        if (!isDown)
        {
            return;
        }

        // A release the hook never saw (Win+L switches to the secure desktop) would leave a
        // modifier held for good; the system's key state drops it.
        _heldModifiers.RemoveAll(m => !IsModifierDown(m));

        // The key is named through WPF's Key, as the settings window names what it records.
        Key key = KeyInterop.KeyFromVirtualKey(vk);
        var keys = _heldModifiers.OrderBy(SettingsWindow.ModifierOrder).ToList();
        keys.Add(Helper.GetKeyName((uint)KeyInterop.VirtualKeyFromKey(key)));
        var dispatcher = Application.Current.Dispatcher;

        if (SettingsWindow.IsRecordingShortcut)
        {
            // A bare key is left to the settings window, which shows its validation hint.
            if (_heldModifiers.Count > 0)
            {
                dispatcher.BeginInvoke(() => SettingsWindow.PushRecordedKeys(keys));
            }

            return;
        }

        bool isShortcut = string.Equals(string.Join(" + ", keys), _userSettings.ActivationShortcut.Value, StringComparison.Ordinal);
        if (isShortcut)
        {
            e.Handled = true;
        }

        // BeginInvoke returns at once: a hook that takes too long is skipped by Windows.
        if (WindowUtilities.IsOCROverlayCreated())
        {
            dispatcher.BeginInvoke(() => WindowUtilities.OcrOverlayKeyDown(key));
        }
        else if (isShortcut)
        {
            dispatcher.BeginInvoke(WindowUtilities.LaunchOCROverlayOnEveryScreen);
        }
    }
}
