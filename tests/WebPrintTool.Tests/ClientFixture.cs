using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebPrintTool.Tests
{
    /// <summary>
    /// One PrintClient for all tests, wired as the program wires it, with the server stand-in
    /// started in this process and reached through the proxy setting.
    /// </summary>
    public sealed class ClientFixture
    {
        public readonly PrintClient Client = new PrintClient();
        public int TimeCount;

        public ClientFixture()
        {
            // Under Mono, xunit's AppDomain has a base directory without the trailing separator
            // that a program's own domain has, and PrintClient joins file names onto it.
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new Thread(() => PrintServer.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            Client.OutLogChange += (sender, e) => { };
            Client.OutTime += (sender, e) => Interlocked.Increment(ref TimeCount);
            Client.GetSet();
            Prepare(new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"));
            Client.StateBool = true;
            Client.Initialize();
        }

        /// <summary>
        /// Printer GP-PDF, one main code, the given layout.
        /// </summary>
        public void Prepare(Guid template)
        {
            Client.ClientSet.PrinterName = "GP-PDF";
            Client.ClientSet.MainCodeCount = 1;
            Client.ClientSet.PrintTemplate = template;
        }

        private static string LogFile
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory + "Log/log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            }
        }

        public long Mark()
        {
            return File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        public string LogSince(long mark)
        {
            using (FileStream stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(mark, SeekOrigin.Begin);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        /// <summary>
        /// Waits until the log written since mark holds text, and returns that log.
        /// </summary>
        public string WaitForLog(long mark, string text)
        {
            WaitUntil(() => Mark() > mark && LogSince(mark).Contains(text), "the log to show " + text);
            Thread.Sleep(300);
            return LogSince(mark);
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "waited in vain for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Posts bills to the server stand-in for this device, as the waybill system would.
        /// </summary>
        public void PostBills(params Dictionary<string, string>[] bills)
        {
            string reply = PrintClient.HttpPost("http://srv1.example/PrintByCode.ashx?cc=" + Client.ClientSet.ClientCode, "application/json", Helper.ToJson(bills));
            Assert.Contains("成功", reply);
        }

        /// <summary>
        /// A bill with the fields the layouts read.
        /// </summary>
        public static Dictionary<string, string> Bill(string barCode, string stationTemplate = null)
        {
            Dictionary<string, string> bill = Helper.StrToDics("{\"CreateTime\":\"06/26/2021 16:47:11\",\"TypeInt\":\"1\",\"MerchantName\":\"测试商家\",\"CustomerName\":\"东莞汽修厂(凤岗)\",\"Number\":\"2\",\"AgencyFund\":\"3\",\"Freight\":\"18\",\"FreightCollect\":\"1\",\"NailingFee\":\"30\",\"StationName\":\"站点名\",\"Remark\":\"备注\"}");
            bill["PrintId"] = barCode;
            bill["BarCode"] = barCode;
            if (stationTemplate != null)
            {
                bill["StationTemplate"] = stationTemplate;
            }
            return bill;
        }

        /// <summary>
        /// Asserts that the bill's main code and its child codes were printed, without an exception.
        /// </summary>
        public static void AssertPrinted(string log, string barCode)
        {
            Assert.Contains("打印主码 " + barCode, log);
            Assert.Contains("打印子码 " + barCode + "-01", log);
            Assert.Contains("打印子码 " + barCode + "-02", log);
            Assert.DoesNotContain("异常", log);
        }
    }

    [CollectionDefinition("client")]
    public class ClientCollection : ICollectionFixture<ClientFixture>
    {
    }
}
