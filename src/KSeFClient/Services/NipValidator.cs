/*
 * Normalizes and checks Polish tax identifiers (NIP). NormalizeNIP removes an optional PL prefix
 * and every non-digit, Validate runs a weighted mod-11 checksum on that result, and
 * ParseIdentifier separates internal identifiers from NIPs.
 */
using System;
using System.Linq;
using System.Text;

namespace KSeFClient.Services
{
    public static class NipValidator
    {
        public static bool Validate(string nip)
        {
            if (string.IsNullOrEmpty(nip)) return false;

            string n = NormalizeNIP(nip);
            if (n.Length != 10) return false;

            for (int i = 0; i < n.Length; i++)
            {
                if (n[i] < '0' || n[i] > '9') return false;
            }

            int sum = 0;
            for (int i = 0; i < 9; i++)
                sum += (n[i] - '0') * Weights[i];

            // The first nine digits are multiplied by Weights and summed, and the sum mod 11 must
            // equal the tenth digit. For 1234563218 the sum is 118, and 118 % 11 = 8 matches the
            // last digit. A remainder of 10 can never equal one digit, so it fails.
            int rem = sum % 11;
            if (rem == 10) return false;

            return (n[9] - '0') == rem;
        }

        public static (string Mode, string Value) ParseIdentifier(string raw)
        {
            string s = (raw ?? "").Trim().ToUpperInvariant();

            if (s.StartsWith("PL"))
                s = s.Substring(2);

            s = s.Trim();

            // Only the shape of ten digits, a hyphen and five digits counts as an internal id,
            // e.g. "1234567890-12345". It is returned uppercased with PL removed.
            if (s.Length == 16 &&
                s[10] == '-' &&
                s.Substring(0, 10).All(char.IsDigit) &&
                s.Substring(11, 5).All(char.IsDigit))
            {
                return ("InternalId", s);
            }

            // Any other input is normalized from the original text, so "PL 123-456-32-18" becomes
            // "1234563218". This path does not run the checksum.
            return ("Nip", NormalizeNIP(raw));
        }

        public static string NormalizeNIP(string nip)
        {
            if (string.IsNullOrEmpty(nip)) return "";

            string s = nip.Trim().ToUpperInvariant();

            if (s.StartsWith("PL"))
                s = s.Substring(2);

            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9') sb.Append(c);
            }

            return sb.ToString();
        }

        private static readonly int[] Weights = { 6, 5, 7, 2, 3, 4, 5, 6, 7 };
    }
}
