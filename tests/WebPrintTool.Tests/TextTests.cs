using System.Collections.Generic;
using Xunit;

namespace WebPrintTool.Tests
{
    /// <summary>
    /// PrintClient's static text helpers and the domain switch.
    /// </summary>
    [Collection("client")]
    public class TextTests
    {
        [Fact]
        public void TxtReplaceFillsFieldsUpToTheCountLimit()
        {
            var bill = new Dictionary<string, string> { { "A", "1" }, { "B", "2" }, { "C", null } };
            Assert.Equal("1-2-", PrintClient.TxtReplace("{A}-{B}-{C}", bill));
            Assert.Equal("1-{B}-{C}", PrintClient.TxtReplace("{A}-{B}-{C}", bill, 1));
            Assert.Null(PrintClient.TxtReplace(null, bill));
        }

        [Fact]
        public void TxtShortenDropsKeysOnlyWhileTheTextIsTooLong()
        {
            Assert.Equal("东莞汽配城", PrintClient.TxtShorten("东莞市汽配城有限公司", new[] { "有限公司", "市", "汽" }, 5));
            Assert.Equal("短", PrintClient.TxtShorten("短", new[] { "短" }, 5));
        }

        [Fact]
        public void ReplaceDropsPlaceWordsThenCutsWithADot()
        {
            Assert.Equal("广州市东莞汽修厂", PrintClient.Replace(10, "广州市东莞汽修厂有限公司"));
            Assert.Equal("一二三四.", PrintClient.Replace(5, "一二三四五六七"));
            Assert.Null(PrintClient.Replace(5, null));
        }

        [Fact]
        public void ReGetDomarinMovesToTheNextDomainAfterTenErrorsAndWraps()
        {
            try
            {
                PrintClient.domainIndex = 0;
                PrintClient.errcount = 9;
                PrintClient.ReGetDomarin();
                Assert.Equal(0, PrintClient.domainIndex);
                PrintClient.errcount = 10;
                PrintClient.ReGetDomarin();
                Assert.Equal(1, PrintClient.domainIndex);
                Assert.Equal(0, PrintClient.errcount);
                PrintClient.domainIndex = 4;
                PrintClient.errcount = 10;
                PrintClient.ReGetDomarin();
                Assert.Equal(0, PrintClient.domainIndex);
            }
            finally
            {
                PrintClient.domainIndex = 0;
                PrintClient.errcount = 0;
                PrintClient.GetDomain();
            }
        }
    }
}
