/*
 * Reports whether a string is null or has zero characters.
 */
namespace UtilsLibrary
{
    public class IsEmpty
    {
        public static bool IsStringEmpty(string s)
        {
            if (s == null)
                return true;
            else
                if (s != null && s.Length == 0)
                    return true;
            // Whitespace-only strings reach here and count as non-empty.
            return false;
        }
    }
}
