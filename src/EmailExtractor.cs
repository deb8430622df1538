/*
 * Pulls distinct email addresses out of page text. Extract decodes HTML entities and percent
 * escapes, scans the result with a loose pattern, normalizes each match through CleanEmail and
 * keeps it only if IsValidEmail accepts it against a stricter anchored pattern, a length range,
 * excluded keywords and file-like endings. Results keep first-seen order with case-insensitive
 * duplicates dropped. Both patterns carry match timeouts; a timeout in the scan surfaces as
 * EmailExtractionTimeoutException, while one in validation only rejects that candidate.
 */
namespace DomainBasedEMailScraper
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;

    public static class EmailExtractor
    {
        private static readonly Regex EmailRegex = new Regex(@"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(2));
        private static readonly Regex EmailValidator = new Regex(@"^[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}$", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(1));
        private static readonly string[] InvalidSuffixes = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".svg", ".webp", ".ico", ".css", ".js", ".json", ".xml", ".html", ".htm", ".txt", ".php" };
        private static readonly string[] ExcludedKeywords = new string[0];

        public sealed class EmailExtractionTimeoutException : Exception
        {
            public EmailExtractionTimeoutException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        public static List<string> Extract(string html, string[] customExcludedKeywords)
        {
            var emails = new List<string>();

            // Checks for a raw "@" before decoding, so a page that shows an address only as "%40"
            // or "&#64;" yields nothing.
            if (string.IsNullOrWhiteSpace(html) || html.IndexOf("@", StringComparison.Ordinal) < 0)
            {
                return emails;
            }

            string decoded = DecodeContent(html);
            string[] keywords = MergeExcludedKeywords(customExcludedKeywords);
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Matches are found lazily while enumerating, so a timeout is thrown inside this
                // loop and the loop must stay within the try.
                foreach (Match match in EmailRegex.Matches(decoded))
                {
                    string email = CleanEmail(match.Value);
                    if (!IsValidEmail(email, keywords))
                    {
                        continue;
                    }

                    if (unique.Add(email))
                    {
                        emails.Add(email);
                    }
                }
            }
            catch (RegexMatchTimeoutException ex)
            {
                throw new EmailExtractionTimeoutException("Email extraction regex timed out.", ex);
            }

            return emails;
        }

        private static string[] MergeExcludedKeywords(string[] customExcludedKeywords)
        {
            // With no custom keywords the built-in list is returned as is; otherwise blank entries
            // are dropped and duplicates removed ignoring case.
            if (customExcludedKeywords == null || customExcludedKeywords.Length == 0)
            {
                return ExcludedKeywords;
            }

            return ExcludedKeywords.Concat(customExcludedKeywords)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private static string DecodeContent(string html)
        {
            string value = WebUtility.HtmlDecode(html);
            try
            {
                // Any failure here is ignored and the entity-decoded text is kept.
                value = Uri.UnescapeDataString(value);
            }
            catch
            {
            }

            // These replacements run after unescaping and are case-sensitive; they catch uppercase
            // escapes left when unescaping failed, and a second encoding layer such as %2540,
            // which unescapes to %40 and then becomes @.
            return value.Replace("%40", "@")
                        .Replace("%2E", ".")
                        .Replace("%2D", "-")
                        .Replace("%5F", "_")
                        .Replace("%2B", "+");
        }

        private static string CleanEmail(string email)
        {
            return (email ?? string.Empty).Trim().Trim('"', '\'', ';', ',', '.', ':', '>', '<', ')', '(', '[', ']').ToLowerInvariant();
        }

        private static bool IsValidEmail(string email, string[] excludedKeywords)
        {
            // Cheap length bounds run before the regex: addresses outside 5 to 100 characters are
            // dropped.
            if (string.IsNullOrWhiteSpace(email) || email.Length < 5 || email.Length > 100)
            {
                return false;
            }

            try
            {
                if (!EmailValidator.IsMatch(email))
                {
                    return false;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }

            foreach (string keyword in excludedKeywords)
            {
                // Keywords match anywhere in the address as substrings, ignoring case.
                if (email.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }
            }

            foreach (string suffix in InvalidSuffixes)
            {
                if (email.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
