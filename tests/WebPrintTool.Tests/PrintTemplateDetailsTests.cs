using System.Drawing;
using Xunit;

namespace WebPrintTool.Tests
{
    /// <summary>
    /// How a template item's position and style strings become points and a font.
    /// </summary>
    public class PrintTemplateDetailsTests
    {
        [Fact]
        public void AnchorsPlacePointsFromTheMiddleOrTheFarEdge()
        {
            var item = new PrintTemplateDetails { Position = "[[10,5,m,c],[10,5,r,b],[10,5],[7,8,M,R]]" };
            item.GetStyles(300, 200);
            Assert.Equal(new[] { new Point(160, 105), new Point(290, 195), new Point(10, 5), new Point(157, 8) }, item.Positions);
            item.GetStyles(400, 200);
            Assert.Equal(new Point(210, 105), item.Positions[0]);
            Assert.Equal("[[10,5,m,c],[10,5,r,b],[10,5],[7,8,M,R]]", item.Position);

            var noSize = new PrintTemplateDetails { Position = "[[10,5,m,c]]" };
            noSize.GetStyles();
            Assert.Equal(new[] { new Point(10, 5) }, noSize.Positions);
        }

        [Fact]
        public void BadInputGetsDefaultPositionsAndStyle()
        {
            var item = new PrintTemplateDetails { Position = "{oops", Style = "{oops" };
            item.GetStyles(300, 200);
            Assert.Equal(new[] { new Point(10, 10), new Point(100, 100) }, item.Positions);
            Assert.Equal(Color.Black, item.Styles.Color);
            Assert.Equal(10f, item.Styles.Font.Size);
            Assert.Equal(FontStyle.Regular, item.Styles.Font.Style);
        }

        [Fact]
        public void StyleSetsColorFontStyleAndSizeAndFallsBackOnUnknownValues()
        {
            var item = new PrintTemplateDetails { Style = "{\"Color\":\"Red\",\"FontStyle\":\"Bold\",\"FontSize\":\"14\"}" };
            item.GetStyles();
            Assert.Equal(Color.Red.ToArgb(), item.Styles.Color.ToArgb());
            Assert.Equal(FontStyle.Bold, item.Styles.Font.Style);
            Assert.Equal(14f, item.Styles.Font.Size);

            var odd = new PrintTemplateDetails { Style = "{\"FontStyle\":\"Bold, Italic\",\"FontSize\":\"big\"}" };
            odd.GetStyles();
            Assert.Equal(FontStyle.Regular, odd.Styles.Font.Style);
            Assert.Equal(10f, odd.Styles.Font.Size);
        }

        [Fact]
        public void ShortenAndEnumKeysAreParsed()
        {
            var item = new PrintTemplateDetails { ShortenKeywords = "有限公司, 公司", EnumMapp = "{\"1\":\"给货\"}" };
            item.GetStyles();
            Assert.Equal(new[] { "有限公司", " 公司" }, item.ShortenKeys);
            Assert.Equal("给货", item.EnumKeys["1"]);

            var bad = new PrintTemplateDetails { EnumMapp = "[1,2]" };
            bad.GetStyles();
            Assert.Null(bad.EnumKeys);
            Assert.Null(bad.ShortenKeys);
        }
    }
}
