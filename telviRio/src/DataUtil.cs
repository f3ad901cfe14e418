using System.Text;

namespace telviRio
{
    public static class DataUtil
    {
        /// <summary>
        /// Drops spaces, dashes, dots and other separators from a tax number. With allowLetters
        /// false only the digits are kept, so "PL 123-456-78-90" gives "1234567890" (NIPs are
        /// matched this way); with true the letters stay, so an EU VAT number keeps its country
        /// code ("DE 123 456 789" gives "DE123456789"). A null number gives "".
        /// </summary>
        public static string SanitizeNIP(string nip, bool allowLetters)
        {
            var result = new StringBuilder();
            foreach (char c in nip ?? "")
            {
                if (char.IsDigit(c) || (allowLetters && char.IsLetter(c)))
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}
