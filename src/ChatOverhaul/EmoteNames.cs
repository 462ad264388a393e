using System.Text.RegularExpressions;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// Everything that decides what may literally follow a ':' in a message: a shortcode is a
    /// NAME (letters, digits, underscore, '+', '-') between two colons. <see cref="Closed"/> is
    /// the completed shape, and <see cref="Open"/> a name of at least two characters that has
    /// NOT yet taken its closing colon.
    /// </summary>
    internal static class EmoteNames
    {
        public const int MaxLength = 48;
        const string NameChars = @"A-Za-z0-9_+\-";

        public static bool IsNameChar(char c) =>
            (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '+';

        /// <summary>A whole string of exactly the shortcode alphabet, 'minLength'…<see cref="MaxLength"/> long.</summary>
        public static bool IsName(string text, int minLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length < minLength || text.Length > MaxLength) return false;
            foreach (char c in text)
                if (!IsNameChar(c)) return false;
            return true;
        }

        /// <summary>
        /// The {1,48} length bound matches MaxLength.
        /// </summary>
        public static readonly Regex Closed = new Regex(":([" + NameChars + @"]{1,48}):", RegexOptions.Compiled);
        /// <summary>
        /// The lookahead stops the regex from matching part of a longer name or a name that is
        /// already closed. Two characters is the minimum, so ":D" is never closed.
        /// </summary>
        public static readonly Regex Open = new Regex(":([" + NameChars + @"]{2,48})(?![" + NameChars + ":])", RegexOptions.Compiled);
    }
}
