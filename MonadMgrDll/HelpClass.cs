/*
 * Static string helpers: one parses the leading digits of a string in a given radix into a long,
 * the other doubles apostrophe-like quote marks so a value can sit inside a single-quoted string.
 */
using System;

namespace MonadMgrDlls
{
    class HelpClass
    {
        public static long StringToInt64(string s, int nRidx)
        {
            long num = 0;
            string lower = s.ToLower();

            string digits = "";
            // Collects only the leading run of valid digits and stops at the first invalid one;
            // e.g. "1fz" in base 16 keeps "1f", giving 1*16+15 = 31, and empty input gives 0.
            for (int i = 0; i < lower.Length; i++)
            {
                if (charToInt(lower[i]) >= nRidx || charToInt(lower[i]) < 0)
                {
                    break;
                }
                digits += lower[i].ToString();
            }

            foreach (char c in digits)
            {
                // checked makes a value past long.MaxValue throw OverflowException instead of
                // wrapping.
                num = checked(num * nRidx + charToInt(c));
            }
            return num;
        }

        /// <summary>
        /// Maps '0'-'9' to 0-9 and letters from 'a' upward to 10 and above; callers lowercase
        /// first.
        /// </summary>
        private static int charToInt(char c)
        {
            if (c < 'a')
            {
                return (int)c - (int)'0';
            }
            else
            {
                return ((int)c - (int)'a') + 10;
            }
        }

        /// <summary>
        /// Doubles the ASCII apostrophe and the four Unicode single quotes U+2018 to U+201B, e.g.
        /// it's becomes it''s.
        /// </summary>
        public static string wrapStringParamer(string param)
        {
            //这里把'替换为''作用是 输入name为 jim''s name 。 这样传给系统应该是 jim’’s name
            return param.Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
        }
    }
}
