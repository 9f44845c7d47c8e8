/*
 * Network and account helpers of F1: the salt number the password hashes (Session, WP) start
 * from.
 */
namespace Calnodex
{
    public static partial class F1
    {
        /// <summary>
        /// The mean of the character codes of the text, rounded down, or 0 for empty text:
        /// "abc" (97, 98, 99) gives 98. The password hash takes it as its first salt number.
        /// </summary>
        public static int CheckSumMean(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            long sum = 0;
            for (int i = 0; i < text.Length; i++)
            {
                sum += text[i];
            }
            return (int)(sum / text.Length);
        }
    }
}
