/*
 * Finds an index letter for a text: the first ASCII letter, uppercased, or the first CJK ideograph
 * whose GB2312 encoding falls in one of a fixed set of code ranges, and '#' when nothing matches.
 * GetFirstLetter walks the text and asks GetLetter only about characters in 0x4E00–0x9FA5.
 */
using System.Text;

namespace ClassMasterWPF.Helpers
{
    public static class PinyinHelper
    {
        public static char GetFirstLetter(string text)
        {
            if (string.IsNullOrEmpty(text)) return '#';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c >= 'a' && c <= 'z') return char.ToUpper(c);
                if (c >= 'A' && c <= 'Z') return c;
                // An ideograph that maps to '#' is skipped, so the scan goes on to later
                // characters instead of giving up.
                if (c >= 0x4E00 && c <= 0x9FA5)
                {
                    char letter = GetLetter(c);
                    if (letter != '#') return letter;
                }
            }
            return '#';
        }

        private static char GetLetter(char c)
        {
            byte[] bytes = Encoding.GetEncoding("GB2312").GetBytes(c.ToString());
            if (bytes.Length < 2) return '#';
            // The two encoded bytes are joined high byte first into one integer, which the ranges
            // below are tested against in ascending order; fewer than two bytes means no match,
            // and none of the ranges returns I, U or V.
            int cp = (bytes[0] << 8) + bytes[1];
            if (cp >= 45217 && cp <= 45252) return 'A';
            if (cp >= 45253 && cp <= 45760) return 'B';
            if (cp >= 45761 && cp <= 46317) return 'C';
            if (cp >= 46318 && cp <= 46825) return 'D';
            if (cp >= 46826 && cp <= 47009) return 'E';
            if (cp >= 47010 && cp <= 47296) return 'F';
            if (cp >= 47297 && cp <= 47613) return 'G';
            if (cp >= 47614 && cp <= 48118) return 'H';
            if (cp >= 48119 && cp <= 49061) return 'J';
            if (cp >= 49062 && cp <= 49323) return 'K';
            if (cp >= 49324 && cp <= 49895) return 'L';
            if (cp >= 49896 && cp <= 50370) return 'M';
            if (cp >= 50371 && cp <= 50613) return 'N';
            if (cp >= 50614 && cp <= 50621) return 'O';
            if (cp >= 50622 && cp <= 50905) return 'P';
            if (cp >= 50906 && cp <= 51386) return 'Q';
            if (cp >= 51387 && cp <= 51445) return 'R';
            if (cp >= 51446 && cp <= 52217) return 'S';
            if (cp >= 52218 && cp <= 52697) return 'T';
            if (cp >= 52698 && cp <= 52979) return 'W';
            if (cp >= 52980 && cp <= 53640) return 'X';
            if (cp >= 53641 && cp <= 54480) return 'Y';
            if (cp >= 54481 && cp <= 55289) return 'Z';
            return '#';
        }
    }
}
