/*
 * Normalizes text for matching by converting it to lowercase, full-width and hiragana.
 */
using Microsoft.VisualBasic;

namespace Ixrodor
{
    public static class FilterUtility
    {
        public static string NormalizeText(string s)
        {
            return Strings.StrConv(s, VbStrConv.Lowercase | VbStrConv.Wide | VbStrConv.Hiragana, 0);
        }
    }
}
