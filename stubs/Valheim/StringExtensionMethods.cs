// Stand-in for the game's StringExtensionMethods: a plain stand-in (a stable string hash, the same in every run).
public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: stable across runs and processes.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ (uint)(c & 0xff)) * 16777619;
                hash = (hash ^ (uint)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}
