// Stand-in for the game's StringExtensionMethods (Valheim is not available here).
public static partial class StringExtensionMethods
{
    /// Deterministic across processes and runs (unlike string.GetHashCode): two djb-style lanes over the chars.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = 5381;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i + 1 < str.Length) b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}
