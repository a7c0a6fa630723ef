namespace Lib33U.Util
{
    public static class StringEx
    {
        public static string TruncateAtZero(string s)
        {
            int zero = s.IndexOf('\0');
            return zero < 0 ? s : s.Substring(0, zero);
        }
    }
}
