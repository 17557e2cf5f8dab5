namespace Microsoft.PowerToys.Settings.UI.Library.Utilities
{
    /// <summary>
    /// Key naming shared by the shortcut recorder and the keyboard monitor, so a recorded shortcut
    /// matches what the hook sees.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// The display name of a virtual key: "A", "5", "F5", "Space", "PrintScreen" and so on.
        /// </summary>
        public static string GetKeyName(uint virtualKey) => virtualKey switch
        {
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),
            >= 0x60 and <= 0x69 => $"Num {virtualKey - 0x60}",
            >= 0x70 and <= 0x87 => $"F{virtualKey - 0x6F}",
            _ => Enum.IsDefined(typeof(VirtualKey), (int)virtualKey) ? ((VirtualKey)virtualKey).ToString() : $"0x{virtualKey:X2}",
        };

        /// <summary>Names of the keys that are neither letters, digits nor function keys.</summary>
        private enum VirtualKey
        {
            Backspace = 0x08, Tab = 0x09, Enter = 0x0D, Pause = 0x13, CapsLock = 0x14, Esc = 0x1B,
            Space = 0x20, PageUp = 0x21, PageDown = 0x22, End = 0x23, Home = 0x24,
            Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28, PrintScreen = 0x2C, Insert = 0x2D, Delete = 0x2E,
            Multiply = 0x6A, Add = 0x6B, Subtract = 0x6D, Decimal = 0x6E, Divide = 0x6F,
            NumLock = 0x90, ScrollLock = 0x91,
            Semicolon = 0xBA, Plus = 0xBB, Comma = 0xBC, Minus = 0xBD, Period = 0xBE, Slash = 0xBF, Backtick = 0xC0,
            LeftBracket = 0xDB, Backslash = 0xDC, RightBracket = 0xDD, Quote = 0xDE,
        }
    }
}
