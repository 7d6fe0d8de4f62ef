using System;
using Newtonsoft.Json;
using Xunit;

namespace WebPrintTool.Tests
{
    /// <summary>
    /// Job 10: Helper's Code 128 encoders and the reply parsers the jobs rest on.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void Code128EncodersFrameTheDataWithStartCheckAndStopChars()
        {
            // 103 + 33*1 + 34*2 = 204, mod 103 = 101, drawn as char 201.
            Assert.Equal("\u00CBAB\u00C9\u00CE", Helper.GetCode128A("AB"));
            // A control char counts as char + 64: 103 + 73 = 176, mod 103 = 73, drawn as char 105.
            Assert.Equal("\u00CB\ti\u00CE", Helper.GetCode128A("\t"));
            Assert.Equal("\u00CCAB\u00CA\u00CE", Helper.GetCode128B("AB"));
            // Pairs: 105 + 12*1 + 34*2 = 185, mod 103 = 82, drawn as char 114.
            Assert.Equal("\u00CD,Br\u00CE", Helper.GetCode128C("1234"));
            // A pair of 95 or more is drawn as value + 100.
            Assert.Equal("\u00CD\u00C7\u00C9\u00CE", Helper.GetCode128C("99"));
        }

        [Fact]
        public void RetToListDicReadsTheBodyAndReturnsNullOtherwise()
        {
            var bills = Helper.RetToListDic("{\"retMessage\":\"成功\",\"body\":[{\"PrintId\":\"1\",\"BarCode\":\"9008645173\"}]}");
            Assert.Equal("9008645173", Assert.Single(bills)["BarCode"]);
            Assert.Null(Helper.RetToListDic("{\"retMessage\":\"成功\"}"));
            Assert.Null(Helper.RetToListDic("not json"));
        }

        [Fact]
        public void RetToUserInfosReadsTheBodyAndThrowsOnBadJson()
        {
            var users = Helper.RetToUserInfos("{\"body\":[{\"UserName\":\"张三\",\"Account\":\"zs\",\"StationName\":\"站点\"}]}");
            Assert.Equal("张三(zs)", Assert.Single(users).ToString());
            Assert.Null(Helper.RetToUserInfos("{\"retMessage\":\"失败\"}"));
            Assert.ThrowsAny<JsonException>(() => Helper.RetToUserInfos("not json"));
        }

        [Fact]
        public void RetToTemplatesReadsTheBodyKeyedByGuidAndThrowsOnBadJson()
        {
            Guid id = Guid.NewGuid();
            var templates = Helper.RetToTemplates("{\"body\":{\"" + id + "\":{\"TypeInt\":4,\"ContentTxt\":\"{BarCode}\",\"Position\":\"[[10,20]]\"}}}");
            Assert.Equal(4, templates[id].TypeInt);
            Assert.Null(Helper.RetToTemplates("{}"));
            Assert.ThrowsAny<JsonException>(() => Helper.RetToTemplates("{\"body\":"));
        }

        [Fact]
        public void TimeStampIsUnixSeconds()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Assert.InRange(Helper.GetTimeStamp(), now - 1, now + 2);
        }
    }
}
