using System;

namespace MonadMgrDlls
{
    class HelpClass
    {
        public static long StringToInt64(string s, int nRidx)
        {
            long num = 0;
            string s4 = s.ToLower();

            string s1 = "";
            for (int i = 0; i < s4.Length; i++)
            {
                if (charToInt(s4[i]) >= nRidx || charToInt(s4[i]) < 0)
                {
                    break;
                }
                s1 += s4[i].ToString();
            }

            foreach (char c in s1)
            {
                num = checked(num * nRidx + charToInt(c));
            }
            return num;
        }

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
