// Stand-in for the game's string helpers (GetStableHashCode): not the game; only what the mod and the stand-ins call.
public static class StringExtensionMethods
{
    // a string hash that is the same on every run (string.GetHashCode is not)
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            var hash1 = 5381;
            var hash2 = hash1;
            for (var i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1)
                {
                    break;
                }
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}
