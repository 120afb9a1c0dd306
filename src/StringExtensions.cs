/*
 * Returns the first (Left) or last (Right) n characters of a string, or the whole string when n is
 * at least its length.
 */
namespace LordeNo {
    public static class StringExtensions {

        public static string Left(this string s, int n) {
            if (n >= s.Length) return s;
            return s.Substring(0, n);
        }

        public static string Right(this string s, int n) {
            if (n >= s.Length) return s;
            return s.Substring(s.Length - n);
        }
        
    }
}
