/*
 * Masks an ID number for display by starring its last four characters, and tells whether a shown
 * value is still that untouched mask.
 */
namespace ClassMasterWPF.Helpers
{
    public static class Privacy
    {
        public const int MaskTailLength = 4;
        private const char MaskChar = '*';

        public static string MaskIdNumber(string? idNumber)
        {
            var n = (idNumber ?? "").Trim();
            if (n.Length == 0) return "";
            if (n.Length <= MaskTailLength) return new string(MaskChar, n.Length);
            // E.g. "ABCDEFG" (7 chars) becomes "ABC****"; input of four or fewer characters is
            // starred completely.
            return n.Substring(0, n.Length - MaskTailLength) + new string(MaskChar, MaskTailLength);
        }

        public static bool IsUnchangedMasked(string? shown, string? original)
        {
            return string.Equals(MaskIdNumber(original), (shown ?? "").Trim(), System.StringComparison.Ordinal);
        }
    }
}
