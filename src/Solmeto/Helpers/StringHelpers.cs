using System.Text;
using System.Text.RegularExpressions;

namespace Solmeto.Helpers
{
    internal static class StringHelpers
    {
        // Strip standalone OCR junk. We keep
        // punctuation that still appears inside words (apostrophes, commas,
        // periods embedded within tokens) by only removing runs of decoration
        // characters surrounded by whitespace or string boundaries.
        private static readonly Regex _standaloneNoise = new Regex(@"(?<!\S)[|·—–•◦▪□○◆◇●]+(?!\S)", RegexOptions.Compiled);
        /// <summary>
        /// Only plain spaces are collapsed; tabs and other whitespace stay.
        /// </summary>
        private static readonly Regex _collapseSpaces = new Regex(@" {2,}", RegexOptions.Compiled);

        /// <summary>
        /// Removes OCR artifacts (stray punctuation, repeated whitespace) that
        /// would otherwise corrupt token-by-token online translation.
        /// Example: "List Hotels | Book Hotels" -> "List Hotels Book Hotels".
        /// </summary>
        public static string StripTranslationNoise(this string text)
        {
            // Null, empty or whitespace-only text is returned unchanged, not trimmed.
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // The lookarounds need whitespace or a boundary, so "a|b" is kept. Example: "A — B"
            // becomes "A  B", then "A B".
            string stripped = _standaloneNoise.Replace(text, string.Empty);
            return _collapseSpaces.Replace(stripped, " ").Trim();
        }

        /// <summary>
        /// Converts a multiline string into a singleline string.
        /// </summary>
        /// <param name="textToEdit">The string to convert</param>
        public static string MakeStringSingleLine(this string textToEdit)
        {
            // Text without line breaks is returned as is, with spaces and ends untouched.
            if (!textToEdit.Contains('\n') && !textToEdit.Contains('\r'))
            {
                return textToEdit;
            }

            StringBuilder textToEditBuilder = new StringBuilder(textToEdit);

            // CRLF is replaced first, so each pair becomes one space, not two.
            textToEditBuilder.Replace("\r\n", " ");
            textToEditBuilder.Replace(Environment.NewLine, " ");
            textToEditBuilder.Replace('\n', ' ');
            textToEditBuilder.Replace('\r', ' ');

            // Example: "a\r\n\r\nb" becomes "a  b", then "a b".
            Regex regexWhiteSpace = new Regex("[ ]{2,}");
            string editedString = regexWhiteSpace.Replace(textToEditBuilder.ToString(), " ");

            textToEditBuilder.Clear();
            textToEditBuilder.Append(editedString);

            // After collapsing there is at most one space at each end, so removing one suffices.
            if (textToEditBuilder.Length > 0 && textToEditBuilder[0] == ' ')
            {
                textToEditBuilder.Remove(0, 1);
            }

            if (textToEditBuilder.Length > 0 && textToEditBuilder[textToEditBuilder.Length - 1] == ' ')
            {
                textToEditBuilder.Remove(textToEditBuilder.Length - 1, 1);
            }

            return textToEditBuilder.ToString();
        }
    }
}
