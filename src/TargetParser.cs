/*
 * Turns entered text into a list of targets and each target into an absolute URL. ParseTargets
 * splits on line endings and drops blank lines, '#' lines and case-insensitive duplicates.
 * NormalizeTarget assumes https when no scheme is given and reduces to the site root in
 * HomePageOnly mode; ToggleProtocol swaps http and https.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainBasedEMailScraper
{
    public static class TargetParser
    {
        public static List<string> ParseTargets(string text)
        {
            // Trimming runs before the blank and '#' tests, so "  # note" is skipped;
            // "Example.com" and "example.com" keep only one entry.
            return (text ?? string.Empty)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("#"))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static string NormalizeTarget(string input, ExtractMode mode)
        {
            var value = (input ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                value = "https://" + value;
            }

            Uri uriResult;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uriResult))
            {
                return null;
            }

            if (mode == ExtractMode.HomePageOnly)
            {
                return uriResult.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/";
            }

            return uriResult.AbsoluteUri;
        }

        public static string ToggleProtocol(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return url;
            }

            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return "http://" + url.Substring("https://".Length);
            }

            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return "https://" + url.Substring("http://".Length);
            }

            return url;
        }
    }
}
