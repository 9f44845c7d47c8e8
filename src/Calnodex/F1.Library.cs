/*
 * Library state of F1: whether the translation word lists were found or loaded.
 */
namespace Calnodex
{
    public static partial class F1
    {
        /// <summary>
        /// The English-Vietnamese word list (envn.txt) is there.
        /// </summary>
        public static bool TranEnVn;
        /// <summary>
        /// The Vietnamese-English word list (vnen.txt) is there.
        /// </summary>
        public static bool TranVnEn;
    }
}
