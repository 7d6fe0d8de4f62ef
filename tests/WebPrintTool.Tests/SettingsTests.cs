using System;
using System.IO;
using Xunit;

namespace WebPrintTool.Tests
{
    /// <summary>
    /// Job 1 and 2: settings saved to Set.ini and read back, or a new device code.
    /// </summary>
    [Collection("client")]
    public class SettingsTests
    {
        private readonly ClientFixture fixture;

        public SettingsTests(ClientFixture fixture)
        {
            this.fixture = fixture;
        }

        private static string SetFile
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory + "Set.ini";
            }
        }

        [Fact]
        public void SaveSetThenGetSetReadsTheSameValuesBack()
        {
            ClientSet saved = fixture.Client.ClientSet;
            try
            {
                ClientSet set = new ClientSet { ClientCode = "DEVICE-1", PrinterName = "GP-PDF", MainCodeCount = 2, ChildrenCount = 3, PageWidth = 400, PrintTemplate = Guid.Empty, SlowMode = true, BillTime = false };
                fixture.Client.ClientSet = set;
                fixture.Client.SaveSet();
                fixture.Client.ClientSet = new ClientSet();
                fixture.Client.GetSet();
                Assert.NotSame(set, fixture.Client.ClientSet);
                Assert.Equal(Helper.ToJson(set), Helper.ToJson(fixture.Client.ClientSet));
            }
            finally
            {
                fixture.Client.ClientSet = saved;
                File.Delete(SetFile);
            }
        }

        [Fact]
        public void GetSetMakesANewDeviceCodeWithoutAUsableSetIni()
        {
            ClientSet saved = fixture.Client.ClientSet;
            try
            {
                foreach (string content in new[] { null, "{\"ClientCode\":\"\",\"MainCodeCount\":5}", "{broken" })
                {
                    File.Delete(SetFile);
                    if (content != null)
                    {
                        File.WriteAllText(SetFile, content);
                    }
                    fixture.Client.GetSet();
                    Guid code;
                    Assert.True(Guid.TryParse(fixture.Client.ClientSet.ClientCode, out code), content);
                    Assert.NotEqual(saved.ClientCode, fixture.Client.ClientSet.ClientCode);
                    Assert.Equal(0, fixture.Client.ClientSet.MainCodeCount);
                }
            }
            finally
            {
                fixture.Client.ClientSet = saved;
                File.Delete(SetFile);
            }
        }
    }
}
