using System;
using Xunit;

namespace WebPrintTool.Tests
{
    /// <summary>
    /// Job 5 and 6: each label layout reaches the printer GP-PDF.
    /// </summary>
    [Collection("client")]
    public class PrintTests
    {
        private readonly ClientFixture fixture;

        public PrintTests(ClientFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TryPrintPrintsTheSampleBillAsQrLabelsAndKeepsTheLogBoxShort()
        {
            fixture.Prepare(new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"));
            fixture.Client.OutLog = new string('x', 5000);
            long mark = fixture.Mark();
            fixture.Client.TryPrint();
            string log = fixture.WaitForLog(mark, "打印子码 9008645173-01");
            Assert.Contains("打印主码 9008645173", log);
            Assert.DoesNotContain("异常", log);
            Assert.DoesNotContain("xxx", fixture.Client.OutLog);
            Assert.Contains("打印子码 9008645173-01", fixture.Client.OutLog);
        }

        [Fact]
        public void Code128LayoutPrints()
        {
            fixture.Prepare(Guid.Empty);
            long mark = fixture.Mark();
            fixture.PostBills(ClientFixture.Bill("2000000001"));
            ClientFixture.AssertPrinted(fixture.WaitForLog(mark, "打印子码 2000000001-02"), "2000000001");
        }

        [Fact]
        public void TemplateLayoutPrintsFromTheLocalTemplateFile()
        {
            fixture.Prepare(new Guid("a1111111-1111-1111-1111-111111111111"));
            long mark = fixture.Mark();
            fixture.PostBills(ClientFixture.Bill("3000000001"));
            string log = fixture.WaitForLog(mark, "打印子码 3000000001-02");
            Assert.Contains("从配置文件加载模板。", log);
            ClientFixture.AssertPrinted(log, "3000000001");
        }

        [Fact]
        public void StationTemplateOverridesTheSettingAndAMissingImageStillPrints()
        {
            fixture.Prepare(new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"));
            long mark = fixture.Mark();
            fixture.PostBills(ClientFixture.Bill("4000000001", "a2222222-2222-2222-2222-222222222222"));
            string log = fixture.WaitForLog(mark, "打印子码 4000000001-02");
            Assert.Contains("图形文件不存在", log);
            ClientFixture.AssertPrinted(log.Replace("图形文件不存在", ""), "4000000001");
        }
    }
}
