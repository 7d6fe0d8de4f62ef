/*
 * Describes one element of a print template, as received from the server, along with its style
 * data. Newtonsoft.Json fills the raw string fields (Position, Style, ShortenKeywords, EnumMapp).
 * GetStyles must then run to fill their parsed, JsonIgnore'd counterparts: Positions, Styles,
 * ShortenKeys and EnumKeys. Positions can be moved relative to the page centre or to the far edges
 * when a width and height are passed in. Styles owns a GDI Font, which GetStyles disposes and
 * recreates on each call.
 */
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using System.Drawing;

namespace WebPrintTool
{
    /// <summary>
    /// 打印样式
    /// </summary>
    public class PrintStyles
    {
        /// <summary>
        /// 颜色
        /// </summary>
        public Color Color { get; set; }
        /// <summary>
        /// 字体
        /// </summary>
        public Font Font { get; set; }
    }

    /// <summary>
    /// Raw string properties are serialized; the JsonIgnore'd ones exist only after GetStyles.
    /// </summary>
    public class PrintTemplateDetails
    {
        /// <summary>
        /// 运单状态
        /// </summary>
        [JsonIgnore]
        public Dictionary<string,string> EnumKeys = null;
        public Guid ID { get; set; }
        public Guid TemplateId { get; set; }
        /// <summary>
        /// Local flag excluded from JSON, so it never arrives from or goes back to the server.
        /// </summary>
        [JsonIgnore]
        public bool HasDown { get; set; }
        public int TypeInt { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        public int StateInt { get; set; }
        public string ContentTxt { get; set; }
        public int DynamicCount { get; set; }
        public string TitleName { get; set; }
        public string EnumMapp { get; set; }
        public int EnumMappCount { get; set; }
        public int ShortenLength { get; set; }
        public string ShortenKeywords { get; set; }
        [JsonIgnore]
        public string[] ShortenKeys { get; set; }
        public string Position { get; set; }
        [JsonIgnore]
        public Point[] Positions { get; set; }
        public string Style { get; set; }
        /// <summary>
        /// Owns a Font; the next GetStyles call disposes it, so callers must not keep it past that.
        /// </summary>
        [JsonIgnore]
        public PrintStyles Styles { get; set; }


        /// <summary>
        /// 获取样式
        /// </summary>
        public void GetStyles(int w=0,int h=0)
        {
            if (!string.IsNullOrEmpty(Position))
            {
                try
                {
                    // Position holds nested lists of unquoted tokens such as [[10,20],[30,40,m]].
                    // These replacements quote every token so it reads as List<string[]>, e.g.
                    // [["10","20"],["30","40","m"]]; the last one restores the separator between
                    // inner arrays.
                    var position = Position.Replace("[[", "[[\"").Replace("]]", "\"]]");
                    position = position.Replace(",[", ",[\"").Replace("],", "\"],");
                    position = position.Replace(",", "\",\"").Replace("]\",\"[", "],[");
                    var temp = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string[]>>(position);
                    if (temp != null && temp.Count > 0)
                    {
                        var pArray = new List<Point>();
                        foreach (var el in temp)
                        {
                            int wint, hint;
                            // Entries with fewer than two items, or whose first two items are not
                            // integers, are skipped silently.
                            if (el.Length >= 2 && int.TryParse(el[0], out wint) && int.TryParse(el[1], out hint))
                            {
                                // Flags in an entry move a point only when the matching dimension
                                // is non-zero. With w = 300, [30,40,m] gives x = 180 (from centre)
                                // and [30,40,r] gives x = 270 (from the right edge). c and b do
                                // the same for y against h.
                                if (w != 0)
                                {
                                    if (Array.IndexOf(el, "m") >= 0 || Array.IndexOf(el, "M") >= 0)
                                    {
                                        wint = wint + w / 2;
                                    }
                                    else if (Array.IndexOf(el, "r") >= 0 || Array.IndexOf(el, "R") >= 0)
                                    {
                                        wint = w - wint;
                                    }
                                }
                                if (h != 0)
                                {
                                    if (Array.IndexOf(el, "c") >= 0 || Array.IndexOf(el, "C") >= 0)
                                    {
                                        hint = hint + h / 2;
                                    }
                                    else if (Array.IndexOf(el, "b") >= 0 || Array.IndexOf(el, "B") >= 0)
                                    {
                                        hint = h - hint;
                                    }
                                }
                                pArray.Add(new Point(wint, hint));
                            }
                        }
                        // Assigned even when no entry was valid, so an empty array stays and the
                        // default below does not apply.
                        Positions = pArray.ToArray();
                    }
                }
                catch { }
            }
            // Falls back to two default points only when nothing was parsed now or on an earlier
            // call.
            if (Positions == null)
            {
                Positions = new Point[] { new Point(10, 10), new Point(100, 100) };
            }

            // Disposes the previous font before replacing it, so repeated calls do not leak GDI
            // handles.
            if (Styles != null)
            {
                Styles.Font.Dispose();
            }
            Styles = new PrintStyles()
            {
                Color = Color.Black,
                Font = new Font("微软雅黑", 10f)
            };
            if (!string.IsNullOrEmpty(Style))
            {
                try
                {
                    // Style is a flat JSON object of strings; the keys read are Color, FontFamily,
                    // FontStyle and FontSize.
                    var temp = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(Style);
                    if (temp != null && temp.Count > 0)
                    {
                        if (temp.ContainsKey("Color"))
                        {
                            try
                            {
                                Styles.Color = Color.FromName(temp["Color"]);
                            }
                            catch { }
                        }
                        var size = 10f;
                        var name = "微软雅黑";
                        var style = FontStyle.Regular;
                        if (temp.ContainsKey("FontFamily")) { name = temp["FontFamily"]; }
                        if (temp.ContainsKey("FontStyle"))
                        {
                            // Only one exact style name is recognised, so combinations and other
                            // values stay Regular.
                            switch (temp["FontStyle"])
                            {
                                case "Regular":
                                    style = FontStyle.Regular;
                                    break;
                                case "Bold":
                                    style = FontStyle.Bold;
                                    break;
                                case "Italic":
                                    style = FontStyle.Italic;
                                    break;
                                case "Strikeout":
                                    style = FontStyle.Strikeout;
                                    break;
                                case "Underline":
                                    style = FontStyle.Underline;
                                    break;
                            }
                        }
                        // A failed TryParse sets size to 0, so it is reset to the 10pt default.
                        if (!temp.ContainsKey("FontSize") || !float.TryParse(temp["FontSize"], out size))
                        {
                            size = 10f;
                        }
                        Styles.Font.Dispose();
                        try
                        {
                            // If the requested family cannot be built, the font is retried with
                            // the default family at the same size and style.
                            Styles.Font = new Font(name, size, style);
                        }
                        catch
                        {
                            Styles.Font = new Font("微软雅黑", size, style);
                        }
                    }
                }
                catch { }
            }
            if (Styles == null)
            {
                Styles = new PrintStyles()
                {
                    Font = new Font("微软雅黑", 10f),
                    Color = Color.Black
                };
            }
            if (!string.IsNullOrEmpty(ShortenKeywords))
            {
                // Split on commas without trimming, so spaces around keywords stay part of each
                // key.
                ShortenKeys = ShortenKeywords.Split(new char[] { ',' });
            }
            if (!string.IsNullOrEmpty(EnumMapp))
            {
                try
                {
                    // When EnumMapp is empty, EnumKeys keeps any earlier value; invalid JSON
                    // resets it to null.
                    EnumKeys = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(EnumMapp);
                }
                catch
                {
                    EnumKeys = null;
                }
            }
        }
    }
}
