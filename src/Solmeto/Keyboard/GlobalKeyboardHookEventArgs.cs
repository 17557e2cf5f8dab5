/*
 * Carries one global keyboard hook event, pairing the raw low-level input data with the keyboard
 * state; the inherited Handled flag lets a handler mark it handled.
 */
using System.ComponentModel;
namespace Solmeto.Keyboard;

/// <summary>
/// Provides global keyboard hook event data.
/// </summary>
internal sealed class GlobalKeyboardHookEventArgs : HandledEventArgs
{
    internal GlobalKeyboardHook.KeyboardState KeyboardState { get; private set; }

    internal OSInterop.LowLevelKeyboardInputEvent KeyboardData { get; private set; }

    /// <summary>
    /// Both properties are assigned only here and have private setters.
    /// </summary>
    internal GlobalKeyboardHookEventArgs(OSInterop.LowLevelKeyboardInputEvent keyboardData, GlobalKeyboardHook.KeyboardState keyboardState)
    {
        KeyboardData = keyboardData;
        KeyboardState = keyboardState;
    }
}
