using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WebPrintTool.Tests
{
    /// <summary>
    /// Jobs 3, 4, 5, 7 and 9 against the server stand-in.
    /// </summary>
    [Collection("client")]
    public class ServerTests
    {
        private readonly ClientFixture fixture;

        public ServerTests(ClientFixture fixture)
        {
            this.fixture = fixture;
        }

        private static void Post(string act, string id, string json)
        {
            Assert.Contains("成功", PrintClient.HttpPost("http://srv1.example/Api.ashx?act=" + act + "&id=" + id, "application/json", json));
        }

        [Fact]
        public void PostedBillsArePolledQueuedOnceByPrintIdAndPrinted()
        {
            fixture.Prepare(new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"));
            int polls = fixture.TimeCount;
            long mark = fixture.Mark();
            var bill = ClientFixture.Bill("5000000001");
            fixture.PostBills(bill, bill);
            fixture.WaitForLog(mark, "打印子码 5000000001-02");
            fixture.PostBills(bill);
            int after = fixture.TimeCount;
            ClientFixture.WaitUntil(() => fixture.TimeCount >= after + 2, "two more polls");
            Thread.Sleep(500);
            string log = fixture.LogSince(mark);
            ClientFixture.AssertPrinted(log, "5000000001");
            Assert.Single(Regex.Matches(log, "打印主码 5000000001"));
            Assert.True(fixture.TimeCount > polls);
        }

        [Fact]
        public void StopEndsPollingAndStartResumesIt()
        {
            Assert.True(fixture.Client.PrintCheck());
            try
            {
                fixture.Client.StateBool = false;
                Thread.Sleep(1500);
                int stopped = fixture.TimeCount;
                Thread.Sleep(2500);
                Assert.Equal(stopped, fixture.TimeCount);
                fixture.Client.StateBool = true;
                fixture.Client.Initialize();
                ClientFixture.WaitUntil(() => fixture.TimeCount > stopped, "a poll after the start");
            }
            finally
            {
                fixture.Client.StateBool = true;
            }
        }

        [Fact]
        public void OutUserInfoListsTheDevicesUsersOrSaysThereAreNone()
        {
            string code = fixture.Client.ClientSet.ClientCode;
            Post("Waybill.PrintUserInfo", code, "[{\"UserName\":\"张三\",\"Account\":\"zs\"},{\"UserName\":\"李四\",\"Account\":\"ls\"}]");
            long mark = fixture.Mark();
            fixture.Client.OutUserInfo();
            Assert.Contains("张三(zs)", fixture.WaitForLog(mark, "李四(ls)"));
            try
            {
                fixture.Client.ClientSet.ClientCode = Guid.NewGuid().ToString();
                mark = fixture.Mark();
                fixture.Client.OutUserInfo();
                fixture.WaitForLog(mark, "暂未关联用户。");
            }
            finally
            {
                fixture.Client.ClientSet.ClientCode = code;
            }
        }

        [Fact]
        public void ATemplateWithoutALocalFileIsFetchedFromTheServerAndPrinted()
        {
            Guid id = Guid.NewGuid();
            Post("Waybill.PrintTemplate", id.ToString(), "{\"" + Guid.NewGuid() + "\":{\"TypeInt\":1,\"StateInt\":0,\"ContentTxt\":\"{BarCode} {StationName}\",\"Position\":\"[[10,10]]\"}}");
            fixture.Prepare(id);
            long mark = fixture.Mark();
            fixture.PostBills(ClientFixture.Bill("6000000001"));
            ClientFixture.AssertPrinted(fixture.WaitForLog(mark, "打印子码 6000000001-02"), "6000000001");
        }

        [Fact]
        public void ABillWhoseTemplateIsNotServedDoesNotHoldBackTheNextOne()
        {
            fixture.Prepare(new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"));
            Guid id = Guid.NewGuid();
            long mark = fixture.Mark();
            fixture.PostBills(ClientFixture.Bill("8000000001", id.ToString()), ClientFixture.Bill("8000000002"));
            ClientFixture.AssertPrinted(fixture.WaitForLog(mark, "打印子码 8000000002-02"), "8000000002");
            Post("Waybill.PrintTemplate", id.ToString(), "{\"" + Guid.NewGuid() + "\":{\"TypeInt\":1,\"StateInt\":0,\"ContentTxt\":\"{BarCode}\",\"Position\":\"[[10,10]]\"}}");
            ClientFixture.AssertPrinted(fixture.WaitForLog(mark, "打印子码 8000000001-02"), "8000000001");
        }

        [Fact]
        public void AServerThatCannotBeReachedIsLeftForTheNext()
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            int index = PrintClient.domainIndex;
            try
            {
                PrintClient.errcount = 9;
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
                ClientFixture.WaitUntil(() => PrintClient.domainIndex != index, "a switch to the next server");
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                PrintClient.domainIndex = 0;
                PrintClient.errcount = 0;
                PrintClient.GetDomain();
            }
        }

        [Fact]
        public void StateCheckRestartsAStalledPrintTimer()
        {
            try
            {
                PrintClient.CheckTimer.Interval = 200;
                do
                {
                    PrintClient.PrintTimer.Enabled = false;
                    Thread.Sleep(500);
                }
                while (PrintClient.PrintTimer.Enabled);
                PrintClient.PrintDateTime = DateTime.MinValue;
                ClientFixture.WaitUntil(() => PrintClient.PrintTimer.Enabled, "the print timer to restart");
            }
            finally
            {
                PrintClient.CheckTimer.Interval = 60 * 1000;
                PrintClient.PrintTimer.Enabled = true;
            }
        }
    }
}
