/*
 * Holds the print tool's client settings: service identity (app name and device code), copy counts
 * for main and child codes, whether the waybill time or the current time is printed, margins,
 * paper size, printer name, the selected template ID and a slow-mode switch. Category,
 * Description, DisplayName and ReadOnly attributes from System.ComponentModel supply the group,
 * label, help text and editability that a property-grid style editor shows, so AppName, ClientCode
 * and PrinterName appear locked there while the rest can be edited. Helper.StrToClientSet rebuilds
 * an instance from JSON, and property initializers give defaults such as paper 299 by 193 and one
 * child copy.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace WebPrintTool
{
    /// <summary>
    /// 客户端设置
    /// </summary>
    [Category("打印工具客户端设置")]
    [Description("打印工具客户端设置")]
    [ReadOnly(false)]
    [DisplayName("打印工具客户端设置")]
    public class ClientSet
    {
        /// <summary>
        /// 所属应用名称
        /// </summary>
        [Category("服务信息")]
        [Description("所属应用名称")]
        [ReadOnly(true)]
        [DisplayName("所属应用名称")]
        public string AppName { get; set; } = "";
        /// <summary>
        /// 设备代码
        /// </summary>
        [Category("服务信息")]
        [Description("设备代码")]
        [ReadOnly(true)]
        [DisplayName("设备代码")]
        public string ClientCode { get; set; }
        /// <summary>
        /// 主码打印份数
        /// </summary>
        [Category("打印设置")]
        [Description("主码打印份数")]
        [ReadOnly(false)]
        [DisplayName("主码打印份数")]
        public int MainCodeCount { get; set; }
        /// <summary>
        /// 子码打印份数
        /// </summary>
        [Category("打印设置")]
        [Description("子码打印份数")]
        [ReadOnly(false)]
        [DisplayName("子码打印份数")]
        public int ChildrenCount { get; set; } = 1;
        /// <summary>
        /// 否则打印当前时间
        /// </summary>       
        [Category("打印设置")]
        [Description("否则打印当前时间")]
        [ReadOnly(false)]
        [DisplayName("是否打印运单时间？")]
        public bool BillTime { get; set; } = true;
        /// <summary>
        /// 左边距
        /// </summary>
        [Category("打印设置")]
        [Description("左边距")]
        [ReadOnly(false)]
        [DisplayName("左边距")]
        public int Offset { get; set; }
        /// <summary>
        /// 上边距
        /// </summary>
        [Category("打印设置")]
        [Description("上边距")]
        [ReadOnly(false)]
        [DisplayName("上边距")]
        public int TopMargin { get; set; }
        /// <summary>
        /// 纸张宽度
        /// </summary>
        [Category("打印设置")]
        [Description("纸张宽度")]
        [ReadOnly(false)]
        [DisplayName("纸张宽度")]
        public int PageWidth { get; set; } = 299;
        /// <summary>
        /// 纸张高度
        /// </summary>
        [Category("打印设置")]
        [Description("纸张高度")]
        [ReadOnly(false)]
        [DisplayName("纸张高度")]
        public int PageHeight { get; set; } = 193;
        /// <summary>
        /// 打印机名字
        /// </summary>
        [Category("打印设置")]
        [Description("打印机名称")]
        [ReadOnly(true)]
        [DisplayName("打印机名称")]
        public string PrinterName { get; set; }
        /// <summary>
        /// 打印模板
        /// </summary>
        [Category("打印设置")]
        [Description("打印模板")]
        [ReadOnly(false)]
        [DisplayName("打印模板")]
        public Guid PrintTemplate { get; set; } = Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF");
        /// <summary>
        /// 是否启用慢速模式
        /// </summary>
        [Category("打印设置")]
        [Description("是否启用慢速模式，反应慢的电脑建议选用模式。")]
        [ReadOnly(false)]
        [DisplayName("是否启用慢速模式")]
        public bool SlowMode { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        /// <returns></returns>
        public string NameAndVersion()
        {
            // Returns a fixed title-and-version string instead of building it from the assembly,
            // so the version shown only changes when this literal is edited.
            return "条码打印工具-3.20220220-新春版";
        }
    }
}
