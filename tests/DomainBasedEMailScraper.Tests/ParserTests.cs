using Xunit;

namespace DomainBasedEMailScraper.Tests
{
    public sealed class ParserTests
    {
        [Theory]
        [InlineData("Mail Info@Site.org or info@site.org.", new[] { "info@site.org" })]
        [InlineData("(first@a.io), \"second@b.io\"; logo@2x.png style.css@x.css", new[] { "first@a.io", "second@b.io" })]
        [InlineData("@ sales%40site.org and jobs&#64;site.org", new[] { "sales@site.org", "jobs@site.org" })]
        [InlineData("only jobs&#64;site.org", new string[0])]
        public void EmailExtractor_CleansDeduplicatesAndFilters(string html, string[] expected)
        {
            Assert.Equal(expected, EmailExtractor.Extract(html, null).ToArray());
        }

        [Fact]
        public void EmailExtractor_RejectsAddressesLongerThan100()
        {
            string longAddress = new string('a', 95) + "@b.org";
            Assert.Empty(EmailExtractor.Extract(longAddress, new string[0]));
        }

        [Fact]
        public void ParseTargets_DropsBlanksCommentsAndDuplicates()
        {
            Assert.Equal(new[] { "a.com", "c.com" }, TargetParser.ParseTargets("a.com\r\nA.COM \n#b.com\n\n  \nc.com").ToArray());
        }

        [Theory]
        [InlineData("site.org/path?q=1", ExtractMode.HomePageOnly, "https://site.org/")]
        [InlineData("site.org/path?q=1", ExtractMode.FullTargetUrl, "https://site.org/path?q=1")]
        [InlineData(" HTTP://Site.org:8080/a ", ExtractMode.HomePageOnly, "http://site.org:8080/")]
        [InlineData("bad target", ExtractMode.FullTargetUrl, null)]
        [InlineData("  ", ExtractMode.HomePageOnly, null)]
        public void NormalizeTarget_AddsHttpsAndCutsToTheHomePage(string input, ExtractMode mode, string expected)
        {
            Assert.Equal(expected, TargetParser.NormalizeTarget(input, mode));
        }

        [Theory]
        [InlineData("https://a.org/x", "http://a.org/x")]
        [InlineData("HTTP://a.org/", "https://a.org/")]
        [InlineData("ftp://a.org/", "ftp://a.org/")]
        public void ToggleProtocol_SwapsHttpAndHttps(string url, string expected)
        {
            Assert.Equal(expected, TargetParser.ToggleProtocol(url));
        }
    }
}
