/*
 * Polls a print service over HTTP for label jobs, queues them in a shared dictionary keyed by
 * print id, and prints each queued job on a configured label printer. Three static timers drive
 * the work: HttpGetData fills _logIds, PrintCode drains unprinted entries, and StateCheck
 * re-enables either loop if it has sat disabled for over a minute. For each entry PrintCode sets
 * the static _bill and calls PrintDocument1.Print, whose PrintPage handler PrintData reads _bill
 * to choose a built-in barcode layout, a built-in QR layout, or a downloaded or file-loaded
 * template cached in _printTemplate. Configuration comes from GetSet, which should run before
 * Initialize because Initialize reads SlowMode to set the first timer intervals. StateBool gates
 * polling and the watchdog, and repeated request failures rotate ServiceUrl through the domains
 * list.
 */
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Text;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using ThoughtWorks.QRCode.Codec;
using Timer = System.Timers.Timer;

namespace WebPrintTool
{
    /// <summary>
    /// Most state here is static, so every instance shares the job queue, template cache, timers,
    /// current host and print document; only ClientSet, OutLog, StateBool, the events and
    /// HasInitialize belong to one instance.
    /// </summary>
    public class PrintClient
    {
        /// <summary>
        /// Per-instance flag, while the timers it wires are static: it stops repeated wiring from
        /// the same instance only, and another instance calling Initialize would add its handlers
        /// to the same timers again.
        /// </summary>
        private bool HasInitialize = false;
        private static object lockObj = new object();
        /// <summary>
        /// 设备配置
        /// </summary>
        public ClientSet ClientSet { get; set; } = new ClientSet();

        /// <summary>
        /// 心跳包启动间隔
        /// </summary>
        public static Timer HttpTimer = new Timer();

        /// <summary>
        /// 心跳包最后刷新时间
        /// </summary>
        public static DateTime HttpDateTime = DateTime.MinValue;

        /// <summary>
        /// 打印器启动间隔
        /// </summary>
        public static Timer PrintTimer = new Timer();
        /// <summary>
        /// 打印器最后刷新时间
        /// </summary>
        public static DateTime PrintDateTime = DateTime.MinValue;

        /// <summary>
        /// 启动的状态巡检
        /// </summary>
        public static Timer CheckTimer = new Timer();

        /// <summary>
        /// 当前模板配置
        /// </summary>
        public static Dictionary<Guid, Dictionary<Guid, PrintTemplateDetails>> _printTemplate = new Dictionary<Guid, Dictionary<Guid, PrintTemplateDetails>>();
        /// <summary>
        /// 日志数据
        /// </summary>
        public static Dictionary<string, BillCaChe> _logIds = new Dictionary<string, BillCaChe>();
        /// <summary>
        /// Bill being printed right now, shared between PrintCode and the PrintPage handlers. It
        /// must be assigned before PrintDocument1.Print, because PrintData and every drawing method
        /// read it instead of taking a parameter. It references the same dictionary stored in the
        /// queue, so the sub-code loop's edits to BarCode also change the queued bill.
        /// </summary>
        public static Dictionary<string, string> _bill;

        /// <summary>
        /// 域名信息
        /// </summary>
        private static string[] domains = new string[] { "srv1.example", "srv2.example", "srv3.example", "srv4.example", "srv5.example" };
        /// <summary>
        /// Failure counter raised by polling, template and user-info requests; ReGetDomarin resets
        /// it after it reaches 10. Successful requests leave it alone, so failures add up across
        /// time rather than needing to be consecutive.
        /// </summary>
        public static int errcount = 0;
        /// <summary>
        /// Index into domains for the current host; TxtLog also writes the host at this index on
        /// every log line.
        /// </summary>
        public static int domainIndex = 0;
        /// <summary>
        /// 当前访问链接
        /// </summary>
        private static string ServiceUrl = string.Empty;
        /// <summary>
        /// Sent as the v query parameter on each poll. GetDomain overwrites it with the file
        /// version read from WebPrintTool.dll in the base directory.
        /// </summary>
        private static string DllVersion = "1.0.0.7";
        /// <summary>
        /// Filled by GetUserInfo and read by OutUser; stays null until a download succeeds, and
        /// keeps the last list if a later download fails.
        /// </summary>
        private static List<UserInfo> UserInfos = null;

        /// <summary>
        /// Called lazily wherever ServiceUrl is still empty, and again by ReGetDomarin after a host
        /// switch. It also re-reads the assembly file version, which throws if the file is missing
        /// at that path.
        /// </summary>
        public static void GetDomain()
        {
            ServiceUrl = domains[domainIndex];
            DllVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.AppDomain.CurrentDomain.BaseDirectory + "WebPrintTool.dll").FileVersion;
        }
        /// <summary>
        /// Moves to the next host only after ten counted failures, wrapping at the end of the list:
        /// with five hosts, index 4 goes back to 0 and otherwise the index steps up by one. The
        /// counter is cleared so the new host gets ten failures of its own before the next switch.
        /// </summary>
        public static void ReGetDomarin()
        {
            if(errcount >= 10)
            {
                if (domainIndex >= domains.Length - 1)
                {
                    domainIndex = 0;
                }
                else
                {
                    domainIndex++;
                }
                errcount = 0;
                GetDomain();
            }
        }

        /// <summary>
        /// One document shared by all instances. Each constructed PrintClient adds its own
        /// PrintPage and QueryPageSettings handlers to it, so every instance's PrintData runs for
        /// each page printed.
        /// </summary>
        private static PrintDocument PrintDocument1 = new PrintDocument();
        /// <summary>
        /// Text shown in the UI through OutLogChange; TxtLog clears it once it reaches 5000
        /// characters, so it only holds the most recent entries.
        /// </summary>
        public string OutLog { get; set; }
        /// <summary>
        /// Run switch checked by HttpGetData and StateCheck. PrintCode does not read it, so jobs
        /// already queued keep printing while it is false.
        /// </summary>
        public bool StateBool { get; set; }

        /// <summary>
        /// Raised directly from TxtLog on timer and worker threads, so subscribers get calls off
        /// the UI thread and the event must have a handler before anything is logged with hasShow
        /// true.
        /// </summary>
        public event EventHandler<EventOutMsgArgs> OutLogChange;
        /// <summary>
        /// Raised after each poll that runs while StateBool is true, carrying the poll time as
        /// yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public event EventHandler<EventOutMsgArgs> OutTime;

        /// <summary>
        /// Hooks the shared document to this instance: QueryPageSettings sets paper and margins,
        /// then PrintPage draws the label from _bill.
        /// </summary>
        public PrintClient()
        {
            PrintDocument1.PrintPage += new PrintPageEventHandler(PrintData);
            PrintDocument1.QueryPageSettings += new QueryPageSettingsEventHandler(printDocument1_QueryPageSettings);
        }

        /// <summary>
        /// 启动定时器
        /// </summary>
        public void Initialize()
        {
            // Intervals are in milliseconds: polling runs every 1000 ms, or 3000 in slow mode, and
            // printing every 100 ms, or 1000. Each timer starts as soon as Enabled is set.
            // AutoReset stays true, but HttpGetData and PrintCode disable their own timer on entry
            // and enable it again on exit, so the next interval counts from the end of a run, not
            // its start.
            if (!HasInitialize)
            {
                HasInitialize = true;
                HttpTimer.Interval = ClientSet.SlowMode ? 3000 : 1000;
                HttpTimer.Elapsed += HttpGetData;//到达时间的时候执行事件；
                HttpTimer.AutoReset = true;//设置是执行一次（false）还是一直执行(true)；
                HttpTimer.Enabled = true;//是否执行System.Timers.Timer.Elapsed事件；

                PrintTimer.Interval = ClientSet.SlowMode ? 1000 : 100;
                PrintTimer.Elapsed += PrintCode;//到达时间的时候执行事件；
                PrintTimer.AutoReset = true;//设置是执行一次（false）还是一直执行(true)；
                PrintTimer.Enabled = true;//是否执行System.Timers.Timer.Elapsed事件；

                // The watchdog runs every 60 seconds and, unlike the other two timers, is never
                // disabled by its own handler.
                CheckTimer.Interval = 60 * 1000;
                CheckTimer.Elapsed += StateCheck;//到达时间的时候执行事件；
                CheckTimer.AutoReset = true;//设置是执行一次（false）还是一直执行(true)；
                CheckTimer.Enabled = true;//是否执行System.Timers.Timer.Elapsed事件；
            }
        }

        /// <summary>
        /// 取得配置信息
        /// </summary>
        public void GetSet()
        {
            // Loads the JSON settings written by SaveSet from Set.ini in the base directory. A
            // missing or empty file, a parse error, a null result or an empty ClientCode all fall
            // through to building a fresh ClientSet, whose ClientCode is the first non-empty disk
            // serial number or, failing that, a new random GUID.
            bool HasSet = false;
            string filePath = AppDomain.CurrentDomain.BaseDirectory + "\\Set.ini";
            if (File.Exists(filePath))
            {
                string filestr = File.ReadAllText(filePath);
                if (!string.IsNullOrEmpty(filestr))
                {
                    try
                    {
                        ClientSet = Helper.StrToClientSet(filestr);
                        // A configuration without a ClientCode is treated as unusable, because the
                        // code identifies this device in every poll and user-info request.
                        if(ClientSet != null && !string.IsNullOrEmpty(ClientSet.ClientCode))
                        {
                            HasSet = true;
                        }
                        else
                        {
                            TxtLog("设备代码为空",true);
                        }
                    }
                    catch(Exception e)
                    {
                        TxtLog(e, "取得配置异常");
                        TxtLog("配置有误", true);
                    }
                }
            }
            // Only SaveSet writes the generated code to disk; until it is called, a random GUID
            // chosen here differs on every start and the server sees a new device each time.
            if (!HasSet)
            {
                string serialNumber = string.Empty;
                try
                {
                    if(GetSerialNumber(out serialNumber))
                    {
                        TxtLog("成功取得硬件信息", false);
                    }
                    else
                    {
                        serialNumber = Guid.NewGuid().ToString();
                        TxtLog("未能取得硬件信息，已经生成随机信息", false);
                    }
                }
                catch(Exception e)
                {
                    serialNumber = Guid.NewGuid().ToString();
                    TxtLog(e, "获取硬件信息出错，已经生成随机信息");
                }
                
                TxtLog("需要完善配置信息", false);
                // The settings are replaced by defaults, so any other values that did parse from
                // the file are dropped along with the empty code.
                ClientSet = new ClientSet();
                ClientSet.ClientCode = serialNumber;
            }
        }

        /// <summary>
        /// 取得硬盘序列号
        /// </summary>
        /// <returns></returns>
        private bool GetSerialNumber(out string serialNumber)
        {
            // Queries WMI Win32_PhysicalMedia and returns the first entry whose trimmed
            // SerialNumber is non-empty; Convert.ToString turns a null property into an empty
            // string, so media without a serial are skipped. As a side effect it also writes the
            // serial into the current ClientSet, which GetSet then discards and sets again on the
            // new one.
            serialNumber = string.Empty;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                foreach(ManagementObject wmi in searcher.Get())
                {
                    serialNumber = Convert.ToString(wmi["SerialNumber"]).Trim();
                    if (!string.IsNullOrEmpty(serialNumber))
                    {
                        ClientSet.ClientCode = serialNumber;
                        return true;
                    }
                }
                return false;
            }
            catch(Exception ex)
            {
                TxtLog(ex, "获取序列号异常");
                return false;
            }
        }

        /// <summary>
        /// 保存配置信息
        /// </summary>
        public void SaveSet()
        {
            // Serializes the whole ClientSet as JSON to the same Set.ini that GetSet reads; a
            // failed write is only logged, so the caller cannot tell it failed.
            try
            {
                File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\Set.ini", Helper.ToJson(ClientSet));
            }
            catch(Exception e)    
            {
                TxtLog(e, "存入配置文件异常");
            }
        }

        /// <summary>
        /// 打印机状态检查
        /// </summary>
        public bool PrintCheck()
        {
            // Returns false only when no printer is chosen. Names containing GP or XP, matched
            // case-sensitively, pass silently; any other printer shows a warning dialog but still
            // returns true, so callers can go on with it.
            if (string.IsNullOrEmpty(ClientSet.PrinterName))
            {
                MessageBox.Show("请先选择打印机", "温馨提示", MessageBoxButtons.OK);
                TxtLog("██请先选择打印机\r\n");
                return false;
            }
            List<string> checks = new List<string>();
            checks.Add("GP");
            checks.Add("XP");
            foreach(string c in checks)
            {
                if (ClientSet.PrinterName.Contains(c))
                {
                    return true;
                }
            }
            MessageBox.Show("你选择的打印机 " + ClientSet.PrinterName + " 可能不被支持。详情请联系客服人员。", "温馨提示", MessageBoxButtons.OK);
            TxtLog("██ " + ClientSet.PrinterName + " 打印机可能不被支持\r\n");
            return true;
        }

        #region  日志信息
        /// <summary>
        /// 追记日志
        /// </summary>
        /// <param name="str"></param>
        private void TxtLog(string str,bool hasShow = true)
        {
            // Every message is appended to Log\log_yyyy-MM-dd.txt in the base directory, prefixed
            // with the time and current host. With hasShow it is also appended to OutLog and
            // pushed through OutLogChange. Null or empty messages are dropped before any I/O.
            try
            {
                if(string.IsNullOrEmpty(str))
                    return;
                string path = AppDomain.CurrentDomain.BaseDirectory + "Log";
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                File.AppendAllText(path + "\\log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", DateTime.Now.ToString() + "\t" + domains[domainIndex] + "\t" + str + "\r\n", Encoding.UTF8);
                if (hasShow)
                {
                    //日志多余5000 清空
                    if (OutLog != null && OutLog.Length >= 5000)
                    {
                        OutLog = string.Empty;
                    }
                    OutLog += DateTime.Now.ToString() + "：\r\n" + str + "\r\n\r\n";
                    OutLogChange(new object(), new EventOutMsgArgs() { Msg = OutLog });
                }
            }
            catch (Exception e)
            {
                // Any failure in the block above, file or event, ends here; the exception text is
                // added to OutLog only when the message was meant to be shown, and no file write
                // is attempted again.
                if (hasShow)
                {
                    OutLog += DateTime.Now.ToString() + "：\r\n日志输出异常：" + Helper.ToJson(e) + "\r\n\r\n";
                    OutLogChange(new object(), new EventOutMsgArgs() { Msg = OutLog });
                }
            }
        }

        /// <summary>
        /// Serializes the object, usually an exception, to JSON after the message and writes it to
        /// the file log only, never to OutLog.
        /// </summary>
        private void TxtLog(object o,string msg)
        {
            TxtLog(msg + "\r\n" + Helper.ToJson(o),false);
        }
        #endregion

        /// <summary>
        /// 尝试推打印标签
        /// </summary>
        public void TryPrint()
        {
            // Queues one fixed sample bill so a test label prints on the next PrintCode tick. The
            // key is the current timestamp rather than a PrintId, so two calls that return the
            // same timestamp queue only one sample.
            Dictionary<string, string> bill = Helper.StrToDics("{\"PrintId\":\"994\",\"ID\":\"20148\",\"CreateTime\":\"06/26/2021 16:47:11\",\"OrderDate\":\"06/26/2021 00:00:00\",\"BarCode\":\"9008645173\",\"TypeInt\":\"1\",\"CollectMaterials\":\"2\",\"StateInt\":\"1\",\"StationId\":\"15\",\"MerchantName\":\"测试商家\",\"MerchantLinkMan\":null,\"MerchantPhone\":\"130****0000\",\"MerchantPhone2\":\"130****0000\",\"CustomerName\":\"东莞汽修厂(凤岗)\",\"CustomerType\":\"2\",\"Address\":null,\"Contacts\":null,\"ContactNumber\":null,\"ContactNumber2\":null,\"Number\":\"1\",\"Votes\":\"1\",\"Money\":\"155\",\"AgencyFund\":\"3\",\"Freight\":\"18\",\"FreightCollect\":\"1\",\"FreightPayed\":\"False\",\"ProductDetails\":\"配件\",\"Remark\":null,\"PrintID\":\"994\",\"PrinterCode\":null,\"NailingFee\":\"30\",\"StationName\":\"站点名\",\"MerchantCity\":\"东莞\",\"City\":\"广州\",\"PathName\":\"寮步汽配城\",\"ClassName\":\"晚班\",\"Premium\":\"30\",\"TotalFreight\":\"65\",\"MerchantAddress\":\"地址地址\",\"ProductDetails\":\"配件\",\"TotalMoney\":\"155\"}");
            string key = Helper.GetTimeStamp().ToString();
            // Locks the same dictionary that HttpGetData and PrintCode lock, so this add cannot
            // interleave with a poll or a print pass over the queue.
            lock (_logIds)
            {
                if (!_logIds.ContainsKey(key))
                {
                    _logIds.Add(key,new BillCaChe() { BillInfo = bill, HasPrint = false, ReceiveTime = DateTime.Now });
                }
            }
        }

        /// <summary>
        /// 状态巡检
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StateCheck(object sender, ElapsedEventArgs e)
        {
            // Restarts a loop only when it is disabled and its last completion stamp is more than
            // a minute old. A loop blocked inside a long run, such as printing, is still disabled
            // with an old stamp, so its timer is re-enabled and a second PrintCode run would then
            // wait on the _logIds lock held by the first.
            DateTime minuteAgo = DateTime.Now.AddMinutes(-1);
            if (StateBool)
            {
                if (!HttpTimer.Enabled && HttpDateTime < minuteAgo)
                {
                    HttpTimer.Enabled = true;
                }
                if (!PrintTimer.Enabled && PrintDateTime < minuteAgo)
                {
                    PrintTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// 定时拉取打印数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HttpGetData(object sender, ElapsedEventArgs e)
        {
            // Disabled first so overlapping Elapsed calls cannot start while this run is in
            // progress; the end of the method always re-enables it and stamps HttpDateTime, even
            // when StateBool is false and nothing was fetched.
            HttpTimer.Enabled = false;
            if (StateBool)
            {
                // Re-read each tick so a change to SlowMode applies from the next poll without
                // calling Initialize again.
                HttpTimer.Interval = ClientSet.SlowMode ? 3000 : 1000;
                try
                {
                    if (string.IsNullOrEmpty(ServiceUrl))
                    {
                        GetDomain();
                    }

                    string errBack;
                    // The request carries the assembly version and the device code; HttpGet
                    // returns null on any transport error or non-success status and the body
                    // otherwise.
                    string retstr = HttpGet("http://" + ServiceUrl + "/PrintByCode.ashx?v="+ DllVersion+"&cc=" + ClientSet.ClientCode, out errBack);
                    // Success is decided by a substring match on the raw JSON, so a response whose
                    // retMessage starts with that text counts as success however the rest of it is
                    // written.
                    if(!string.IsNullOrEmpty(retstr) && retstr.Contains("\"retMessage\":\"成功"))
                    
                    {
                        List<Dictionary<string, string>> dics = Helper.RetToListDic(retstr);
                        if (dics != null && dics.Count > 0)
                        {
                            lock (_logIds)
                            {
                                // Each job must contain a PrintId key; a missing key throws and
                                // lands in the catch below, which counts it as a request failure.
                                foreach (Dictionary<string, string> dic in dics)
                                {
                                    // De-duplicates by PrintId. Nothing in this class removes
                                    // entries from _logIds, so a PrintId seen once is never
                                    // printed again by this client, even if the server sends it
                                    // again.
                                    if (!_logIds.ContainsKey(dic["PrintId"]))
                                    {
                                        _logIds.Add(dic["PrintId"], new BillCaChe()
                                        {
                                            ReceiveTime = DateTime.Now,
                                            BillInfo = dic,
                                            HasPrint = false
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        TxtLog("轮询未能取得数据："+ ClientSet.ClientCode + "\t"+ retstr, false);
                        // Only a null body, meaning the request itself failed, counts toward
                        // switching hosts; a reply that arrives but does not report success is
                        // logged and leaves errcount unchanged.
                        if (retstr == null)
                        {
                            errcount++;
                            ReGetDomarin();
                        }
                    }
                }
                catch (Exception ex)
                {
                    TxtLog(ex, "轮询取得数据异常");
                    errcount++;
                    ReGetDomarin();
                }
                OutTime(sender, new EventOutMsgArgs() { Msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            }
            HttpDateTime = DateTime.Now;
            HttpTimer.Enabled = true;
        }

        #region 反向推送
        /// <summary>
        /// Sends param as the request body and returns the UTF-8 response text, or null after any
        /// exception. For https URLs it sets TLS 1.0 and the certificate callback on
        /// ServicePointManager, which changes every later connection in the process, and uses
        /// HTTP/1.0.
        /// </summary>
        public static string HttpPost(string url, string contentType, string param = null)
        {
            HttpWebRequest request;
            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;
                request = WebRequest.Create(url) as HttpWebRequest;
                request.ProtocolVersion = HttpVersion.Version10;
            }
            else
            {
                request = WebRequest.Create(url) as HttpWebRequest;
            }
            request.Method = "POST";
            request.ContentType = contentType;
            request.Accept = "*/*";
            // 15-second timeout; redirects are not followed, so a redirecting server yields
            // whatever the 3xx response carries.
            request.Timeout = 15000;
            request.AllowAutoRedirect = false;
            WebResponse response = null;
            string result = null;
            try
            {
                StreamWriter requestStream = new StreamWriter(request.GetRequestStream());
                requestStream.Write(param);
                requestStream.Close();

                response = request.GetResponse();
                if (response != null)
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                    result = reader.ReadToEnd();
                    reader.Close();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                request = null;
                response = null;
            }
            return result;
        }

        /// <summary>
        /// GET counterpart of HttpPost with optional extra headers taken from the Hashtable. Unlike
        /// HttpPost it leaves the protocol setting alone but still installs the process-wide
        /// certificate callback for https. On failure it returns null and puts the exception
        /// message in errTxt; since GetResponse throws for error status codes, those also produce
        /// null.
        /// </summary>
        public static string HttpGet(string url, out string errTxt, Hashtable headht = null)
        {
            errTxt = string.Empty;
            HttpWebRequest request;

            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;
                request = WebRequest.Create(url) as HttpWebRequest;
                request.ProtocolVersion = HttpVersion.Version10;
            }
            else
            {
                request = WebRequest.Create(url) as HttpWebRequest;
            }
            request.Method = "GET";
            request.Accept = "*/*";
            request.Timeout = 15000;
            request.AllowAutoRedirect = false;
            WebResponse response = null;
            string result = null;
            if (headht != null)
            {
                foreach (DictionaryEntry item in headht)
                {
                    // Header keys and values are converted with ToString, so a null value in the
                    // table throws here, before the try block below.
                    request.Headers.Add(item.Key.ToString(), item.Value.ToString());
                }
            }
            try
            {
                response = request.GetResponse();
                if (response != null)
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                    result = reader.ReadToEnd();
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                errTxt = ex.Message;
                return null;
            }
            return result;
        }
        /// <summary>
        /// Accepts a server certificate only when the platform reported no policy errors at all,
        /// which matches what validation does when no callback is set.
        /// </summary>
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// 取得模板配置
        /// </summary>
        /// <param name="tid"></param>
        private void GetTemplate(Guid tid)
        {
            // Downloads the template with the given id, computes each element's styles for the
            // configured page size, and caches the element map in _printTemplate. An empty or
            // unparsed result is not cached, so CheckPrintTemplate will try again on the next
            // pass. GetDomain runs before the try, so a failure inside it is not caught here.
            WebClient client = new WebClient();
            if (string.IsNullOrEmpty(ServiceUrl))
            {
                GetDomain();
            }
            try
            {
                byte[] getData = client.DownloadData("http://" + ServiceUrl + "/Api.ashx?act=Waybill.PrintTemplate&id=" + tid);
                var _template = Helper.RetToTemplates(Encoding.UTF8.GetString(getData));
                //计算偏移
                if (_template != null && _template.Count > 0)
                {
                    foreach (KeyValuePair<Guid, PrintTemplateDetails> temp in _template)
                    {
                        temp.Value.GetStyles(ClientSet.PageWidth, ClientSet.PageHeight);
                    }
                    // Add throws if tid is already cached; CheckPrintTemplate only calls this
                    // after finding it absent, and the catch below would treat a duplicate as a
                    // download failure.
                    _printTemplate.Add(tid, _template);
                }
            }
            catch (Exception ex)
            {
                TxtLog(ex, "取得模板信息异常");
                errcount++;
                ReGetDomarin();
            }
        }

        /// <summary>
        /// Fetches the users linked to this device's ClientCode into the static UserInfos; a
        /// failure is logged, counts toward a host switch, and leaves the previous list in place.
        /// </summary>
        private void GetUserInfo()
        {
            try
            {
                WebClient client = new WebClient();
                if (string.IsNullOrEmpty(ServiceUrl))
                {
                    GetDomain();
                }
                byte[] getData = client.DownloadData("http://" + ServiceUrl + "/Api.ashx?act=Waybill.PrintUserInfo&id=" + ClientSet.ClientCode);
                UserInfos = Helper.RetToUserInfos(Encoding.UTF8.GetString(getData));

            }
            catch(Exception ex)
            {
                TxtLog(ex, "取得用户信息异常");
                errcount++;
                ReGetDomarin();
            }
        }

        /// <summary>
        /// Runs the user lookup on a new thread so the blocking download does not hold the caller;
        /// the result only appears through TxtLog and OutLogChange.
        /// </summary>
        public void OutUserInfo()
        {
            Thread thread = new Thread(OutUser);
            thread.Start();
        }

        /// <summary>
        /// Builds one message with one line per user and shows it, or a no-linked-user notice when
        /// the list is null or empty.
        /// </summary>
        private void OutUser()
        {
            GetUserInfo();
            if (UserInfos != null && UserInfos.Count > 0)
            {
                string msg = "用户信息：\r\n";
                foreach(UserInfo user in UserInfos)
                {
                    msg += user.ToString() + "\r\n";
                }
                TxtLog(msg,true);
            }
            else
            {
                TxtLog("暂未关联用户。", true);
            }
        }


        #endregion

        #region 打印程序

        /// <summary>
        /// 打印数据是拉
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrintCode(object sender, ElapsedEventArgs e)
        {
            // Same self-disabling pattern as HttpGetData. The whole pass over the queue holds the
            // _logIds lock, including template downloads and every Print call, so polling and
            // TryPrint wait until all pending labels are sent. Exceptions from the outer steps end
            // the pass but still reach the re-enable at the bottom.
            PrintTimer.Enabled = false;
            PrintTimer.Interval = ClientSet.SlowMode ? 1000 : 100;
            try
            {
                // Set on each tick so a printer change in ClientSet applies to the next job
                // without rebuilding the document.
                PrintDocument1.PrinterSettings.PrinterName = ClientSet.PrinterName;
                // Reads Count outside the lock only as a quick skip; the lock below guards the
                // actual iteration.
                if (_logIds.Count > 0)
                {
                    lock (_logIds)
                    {
                        foreach (KeyValuePair<string, BillCaChe> kv in _logIds)
                        {
                            //未打印则执行打印
                            if (!kv.Value.HasPrint)
                            {
                                // Must be set before CheckPrintTemplate, which reads _bill rather
                                // than its bill argument, and before Print, whose handlers draw
                                // from it.
                                _bill = kv.Value.BillInfo;
                                Guid gid;
                                //检查该类型模板，然后触发取得打印模板

                                bool hastemp = CheckPrintTemplate(kv.Value.BillInfo, out gid);
                                // Without a usable template the entry stays unprinted and is
                                // retried on every later tick, including another download attempt
                                // each time.
                                if (!hastemp)
                                {
                                    continue;
                                }
                                // Marked before printing, so a job whose pages throw is logged but
                                // not retried.
                                kv.Value.HasPrint = true;
                                //按照标记打印主码
                                if (ClientSet.MainCodeCount > 0)
                                {
                                    for (int i = 0; i < ClientSet.MainCodeCount; i++)
                                    {
                                        try
                                        {
                                            PrintDocument1.DocumentName = _bill["BarCode"];
                                            // Substring(0, 10) throws for a BarCode shorter than
                                            // ten characters; that is caught just below, so the
                                            // copy is skipped before Print is called and only
                                            // logged.
                                            TxtLog("打印主码 " + _bill["BarCode"].Substring(0, 10));
                                            PrintDocument1.Print();
                                            Thread.Sleep(100);
                                        }
                                        catch (Exception ex)
                                        {
                                            TxtLog(ex, "打印主码异常");
                                        }
                                    }
                                }
                                //子码打印
                                if (ClientSet.ChildrenCount > 0)
                                {
                                    // Outside the per-copy try: a BarCode under ten characters
                                    // throws to the outer catch and ends the whole pass, leaving
                                    // later entries for the next tick.
                                    string orCode = _bill["BarCode"].Substring(0, 10);
                                    for (int i = 0; i < ClientSet.ChildrenCount; i++)
                                    {
                                        // Caps sub-code rounds at 100 however large ChildrenCount
                                        // is.
                                        if (i == 100)
                                            break;
                                        int number = 0;
                                        // Number is the piece count; if it does not parse as an
                                        // integer, no sub-codes print for that round.
                                        if (int.TryParse(_bill["Number"], out number))
                                        {
                                            for (int piece = 1; piece <= number; piece++)
                                            {
                                                // Each piece gets the first ten characters plus a
                                                // two-digit suffix: base 1234567890 with Number 3
                                                // gives 1234567890-01, -02 and -03, and piece 100
                                                // gives -100. After the loop the queued bill keeps
                                                // the last suffixed code, while the main codes above
                                                // used the original value.
                                                _bill["BarCode"] = orCode + "-" + piece.ToString().PadLeft(2, '0');
                                                try
                                                {
                                                    PrintDocument1.DocumentName = _bill["BarCode"];
                                                    TxtLog("打印子码 " + _bill["BarCode"]);
                                                    PrintDocument1.Print();
                                                    Thread.Sleep(100);
                                                }
                                                catch (Exception ex)
                                                {
                                                    TxtLog(ex, "打印子码异常");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TxtLog(ex,"定时打印异常");
            }
            // The stamp StateCheck compares against; it is written after each pass finishes, so a
            // long pass leaves an old stamp while it runs.
            PrintDateTime = DateTime.Now;
            PrintTimer.Enabled = true;
        }

        /// <summary>
        /// 检查打印模板
        /// </summary>
        /// <param name="gid"></param>
        /// <returns></returns>
        private bool CheckPrintTemplate(Dictionary<string, string> bill, out Guid gid)
        {
            // Starts from the configured template and switches to the bill's StationTemplate when
            // it parses as a GUID. It reads _bill rather than the bill parameter; both callers
            // pass or have just assigned _bill, so they refer to the same dictionary.
            gid = ClientSet.PrintTemplate;
            if (_bill == null)
                return false;

            if (_bill.ContainsKey("StationTemplate") && !string.IsNullOrEmpty(_bill["StationTemplate"]))
            {
                try
                {
                    gid = new Guid(_bill["StationTemplate"]);
                }
                catch (Exception ex)
                {
                    // A parse failure is written to a dated file directly in the base directory,
                    // not the Log folder TxtLog uses, and the configured template is used instead.
                    File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "\\log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", DateTime.Now.ToString() + "\r\n" + Helper.ToJson(ex) + "\r\n", Encoding.UTF8);
                    gid = ClientSet.PrintTemplate;
                }
            }

            // Guid.Empty and the all-F GUID select the built-in barcode and QR layouts in
            // PrintData, which need no template data, so they succeed without touching the cache.
            if (gid == Guid.Empty || gid == new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"))//则判定为条形码或二维码打印
            {
                return true;
            }

            if (_printTemplate == null || !_printTemplate.ContainsKey(gid))
            {
                //如果配置文件里有模板这先加载，没有则请求
                string path = AppDomain.CurrentDomain.BaseDirectory + gid.ToString() + ".Json";
                if (File.Exists(path))
                {
                    Dictionary<Guid, PrintTemplateDetails> _print = Helper.StrToDicsGuidKey(File.ReadAllText(path));
                    // Styles are computed from the page size in effect at load time; changing
                    // PageWidth or PageHeight later does not recompute cached templates.
                    foreach (KeyValuePair<Guid, PrintTemplateDetails> temp in _print)
                    {
                        temp.Value.GetStyles(ClientSet.PageWidth, ClientSet.PageHeight);
                    }
                    _printTemplate.Add(gid, _print);
                    TxtLog("从配置文件加载模板。");
                    return true;
                }
                else
                {
                    GetTemplate(gid);
                }
                // Reports whether the download above actually cached the template, since
                // GetTemplate swallows its own errors.
                return _printTemplate.ContainsKey(gid);
            }
            return true;
        }

        /// <summary>
        /// Runs before each page: sets a custom paper size from PageWidth and PageHeight, which
        /// PaperSize takes in hundredths of an inch, names the configured printer, and zeroes every
        /// margin so the layouts' fixed coordinates start at the paper edge.
        /// </summary>
        private void printDocument1_QueryPageSettings(object sender, QueryPageSettingsEventArgs e)
        {
            //1.设置纸张大小
            e.PageSettings.PaperSize = new PaperSize("BELTETRABarocde", ClientSet.PageWidth, ClientSet.PageHeight);
            //2.设置打印机
            e.PageSettings.PrinterSettings.PrinterName = this.ClientSet.PrinterName;
            //3.页边距
            e.PageSettings.Margins.Top = 0;
            e.PageSettings.Margins.Bottom = 0;
            e.PageSettings.Margins.Left = 0;
            e.PageSettings.Margins.Right = 0;
        }
        
        /// <summary>
        /// Picks the layout for one label from _bill. A non-empty StationTemplate in the bill wins
        /// over the configured template; in both cases the all-F GUID prints the QR layout, the
        /// empty GUID the barcode layout, and anything else the template, with mode 1 for a
        /// 10-character main code and mode 2 otherwise. For example, a sub-code such as
        /// 1234567890-01 has 13 characters and so draws mode 2 elements.
        /// </summary>
        private void PrintData(object sender, PrintPageEventArgs e)
        {
            
            e.Graphics.CompositingQuality = CompositingQuality.HighQuality;//高质量 
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Each Print call produces exactly one page.
            e.HasMorePages = false;
            #region 判断打印模式

            if (_bill.ContainsKey("StationTemplate") && !string.IsNullOrEmpty(_bill["StationTemplate"]))
            {
                // The QR value is compared after ToUpper, so lowercase spelling also matches; the
                // all-zero value is compared exactly as written.
                if (_bill["StationTemplate"].ToUpper() == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                {
                    QrPrint(e);
                    return;
                }
                else if (_bill["StationTemplate"] == "00000000-0000-0000-0000-000000000000")
                {
                    Code128APrint(e);
                    return;
                }
                else if (_bill["BarCode"].Length == 10)
                {
                    TemplatePrint(e, 1);
                    return;
                }
                else
                {
                    TemplatePrint(e, 2);
                    return;
                }
            }

            #endregion
            if (ClientSet.PrintTemplate == Guid.Empty)
            {
                Code128APrint(e);
                return;
            }
            else if (ClientSet.PrintTemplate == new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"))
            {
                QrPrint(e);
                return;
            }
            else if (_bill["BarCode"].Length == 10)
            {
                TemplatePrint(e, 1);
            }
            else
            {
                TemplatePrint(e, 2);
            }
        }

        /// <summary>
        /// 条形码格式打印
        /// </summary>
        /// <param name="e"></param>
        private void Code128APrint(PrintPageEventArgs e)
        {
            // Draws the fixed barcode layout at hard-coded pixel positions, each shifted right by
            // ClientSet.Offset. Keys read without ContainsKey, such as StationName, BarCode,
            // CustomerName, MerchantName, AgencyFund, FreightCollect, Freight, NailingFee, Number
            // and CreateTime, must exist, or the exception leaves Print and is logged by
            // PrintCode. The barcode font is loaded from code128.ttf in the base directory on
            // every page.
            Font boldFont = new Font("黑体", 14, FontStyle.Bold);
            //条码字体
            PrivateFontCollection barfonts = new PrivateFontCollection();
            //字体所在的路径 当前程序运行的路径下
            barfonts.AddFontFile(AppDomain.CurrentDomain.BaseDirectory + "code128.ttf");
            Font font_bar128 = new Font(barfonts.Families[0], 32, FontStyle.Regular);
            Font fontpic = new Font("黑体", 30, FontStyle.Regular);
            Font fontpic2 = new Font("黑体", 18, FontStyle.Regular);
            Font fontpic3 = new Font("黑体", 12, FontStyle.Regular);
            Font fontpic5 = new Font("黑体", 10, FontStyle.Regular);
            Font fontpic6 = new Font("黑体", 9, FontStyle.Regular);
            Brush bb = new SolidBrush(System.Drawing.Color.Black);
            Brush bb2 = new SolidBrush(System.Drawing.Color.White);
            Pen pen = new Pen(System.Drawing.Color.Black);
            e.Graphics.DrawString(ClientSet.AppName, boldFont, bb, new Point(16 + ClientSet.Offset, 10));
            e.Graphics.DrawString(_bill["StationName"], boldFont, bb, new Point(16 + ClientSet.Offset, 32));
            // Sub-codes are longer, so their bars start further left at 68 instead of 90, and the
            // hyphen is removed because only the characters go into the Code 128 text.
            if (_bill["BarCode"].Length > 10)
            {
                e.Graphics.DrawString(Helper.GetCode128A(_bill["BarCode"].Replace("-","")), font_bar128, bb, new Point(68 + ClientSet.Offset, 6));
                e.Graphics.DrawString(_bill["BarCode"], fontpic3, bb, new Point(38 + ClientSet.Offset, 58));
            }
            else
            {
                e.Graphics.DrawString(Helper.GetCode128A(_bill["BarCode"]), font_bar128, bb, new Point(90 + ClientSet.Offset, 6));
                e.Graphics.DrawString(_bill["BarCode"], fontpic3, bb, new Point(60 + ClientSet.Offset, 58));
            }

            // A return job, AgencyFund 5 or TypeInt 2, gets a circled mark in the top right;
            // AgencyFund 6 gets a different circled character there, and other jobs get none.
            if (_bill["AgencyFund"] == "5" || _bill["TypeInt"] == "2")
            {
                e.Graphics.DrawString("〇", fontpic, bb, new Point(256 + ClientSet.Offset, 10));//进度字
                e.Graphics.DrawString("退", fontpic2, bb, new Point(268 + ClientSet.Offset, 18));//进度字
            }
            else if (_bill["AgencyFund"] == "6")
            {
                e.Graphics.DrawString("〇", fontpic, bb, new Point(256 + ClientSet.Offset, 10));//进度字
                e.Graphics.DrawString("提", fontpic2, bb, new Point(268 + ClientSet.Offset, 18));//进度字
            }
            e.Graphics.DrawString(TimeTxt(_bill["CreateTime"]), fontpic3, bb, new Point(172 + ClientSet.Offset, 58));//时间
            
            // These glyphs build the receiver and sender tags; the single characters drawn in the
            // white brush sit on top of the black glyphs so they appear cut out.
            e.Graphics.DrawString("●", boldFont, bb, new Point(15 + ClientSet.Offset, 74));
            e.Graphics.DrawString("▼", boldFont, bb, new Point(15 + ClientSet.Offset, 84));
            e.Graphics.DrawString("收", fontpic6, bb2, new Point(20 + ClientSet.Offset, 78));
            e.Graphics.DrawString("⇡", boldFont, bb, new Point(21 + ClientSet.Offset, 96));
            e.Graphics.DrawString("┆", boldFont, bb, new Point(15 + ClientSet.Offset, 109));
            e.Graphics.DrawString("█", boldFont, bb, new Point(15 + ClientSet.Offset, 130));
            e.Graphics.DrawString("寄", fontpic6, bb2, new Point(20 + ClientSet.Offset, 133));
            Point[] points = new Point[] {
                new Point(45 + ClientSet.Offset,130),
                new Point(270+ ClientSet.Offset,130)
            };
            Point[] points2 = new Point[] {
                new Point(45 + ClientSet.Offset,148),
                new Point(270+ ClientSet.Offset,148)
            };
            e.Graphics.DrawLines(pen, points);
            e.Graphics.DrawLines(pen, points2);
            // Replace shortens names to fit ten characters, ending in a dot when cut.
            e.Graphics.DrawString(Replace(10, _bill["CustomerName"]), boldFont, bb, new Point(36 + ClientSet.Offset, 75));    
            if(_bill.ContainsKey("Contacts"))
                e.Graphics.DrawString(_bill["Contacts"] + "：" + ((_bill.ContainsKey("ContactNumber2") && !string.IsNullOrEmpty(_bill["ContactNumber2"])) ? _bill["ContactNumber2"] : (_bill.ContainsKey("ContactNumber") ? _bill["ContactNumber"] : "")), fontpic5, bb, new Point(36 + ClientSet.Offset, 96));
            if(_bill.ContainsKey("Address")) 
                e.Graphics.DrawString(_bill["Address"], fontpic5, bb, new Point(36 + ClientSet.Offset, 110));
            e.Graphics.DrawString(Replace(10, _bill["MerchantName"]), boldFont, bb, new Point(36 + ClientSet.Offset, 129));
            e.Graphics.DrawString(AgencyFundTxt(_bill["AgencyFund"]), fontpic5, bb, new Point(15 + ClientSet.Offset, 153));
            e.Graphics.DrawString(FreightCollectTxt(_bill["FreightCollect"],_bill["Freight"],_bill["NailingFee"]), fontpic5, bb, new Point(80 + ClientSet.Offset, 153));
            e.Graphics.DrawString("共 " + _bill["Number"] + " 件", fontpic5, bb, new Point(208 + ClientSet.Offset, 153));
            if (_bill.ContainsKey("Remark"))
                e.Graphics.DrawString("备注：" + _bill["Remark"], fontpic5, bb, new Point(15 + ClientSet.Offset, 170));
        }

        /// <summary>
        /// Draws the fixed QR layout: the QR image on the right, code, app and station name and
        /// time at the top, then sender, receiver with address, payment text and piece count. It
        /// reads the same required keys as the barcode layout and also re-applies the quality and
        /// single-page settings PrintData already set.
        /// </summary>
        private void QrPrint(PrintPageEventArgs e)
        {
            e.Graphics.CompositingQuality = CompositingQuality.HighQuality;//高质量 
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.HasMorePages = false;
            #region 画字体样式
            Font boldFont = new Font("黑体", 12, FontStyle.Bold);
            Font fontnor = new Font("黑体", 10, FontStyle.Regular);
            Font fontb = new Font("黑体", 10, FontStyle.Bold);

            Brush bb = new SolidBrush(System.Drawing.Color.Black);
            Brush bb2 = new SolidBrush(System.Drawing.Color.White);

            Pen pen = new Pen(System.Drawing.Color.Black);
            Point[] points = new Point[] {
                new Point(10 + ClientSet.Offset,35),
                new Point(290 + ClientSet.Offset,35)
            };
            e.Graphics.DrawLines(pen, points);
            Point[] points2 = new Point[] {
                new Point(10,148),
                new Point(290,148)
            };
            e.Graphics.DrawLines(pen, points2);
            #endregion

            // ************************************写打印对象***************************
            
            if ( _bill["BarCode"].Length > 10)
            {
                // The encoder runs in numeric mode, so hyphens are removed from sub-codes before
                // encoding while the code drawn as text below keeps them.
                e.Graphics.DrawImage(GetDimensionalCode(_bill["BarCode"].Replace("-", "")), new Point(195 + ClientSet.Offset, 40));
            }
            else
            {
                e.Graphics.DrawImage(GetDimensionalCode(_bill["BarCode"]), new Point(195 + ClientSet.Offset, 40));
            }
            e.Graphics.DrawString(_bill["BarCode"], boldFont, bb, new Point(5 + ClientSet.Offset, 40));
            e.Graphics.DrawString(ClientSet.AppName + _bill["StationName"], boldFont, bb, new Point(5 + ClientSet.Offset, 10));
            // The time is right-aligned by measuring from PageWidth, so it moves with the
            // configured paper width instead of a fixed x.
            e.Graphics.DrawString(TimeTxt(_bill["CreateTime"]), boldFont, bb, new Point(ClientSet.PageWidth - 106 + ClientSet.Offset, 10));
            e.Graphics.DrawString("█", boldFont, bb, new Point(6 + ClientSet.Offset, 63));
            e.Graphics.DrawString("寄", fontnor, bb2, new Point(8 + ClientSet.Offset, 64));
            e.Graphics.DrawString(Replace(10, _bill["MerchantName"]), boldFont, bb, new Point(26 + ClientSet.Offset, 63));
            e.Graphics.DrawString("█", boldFont, bb, new Point(6 + ClientSet.Offset, 96));
            e.Graphics.DrawString("收", fontnor, bb2, new Point(8 + ClientSet.Offset, 97));
            e.Graphics.DrawString(Replace(10, _bill["CustomerName"]), boldFont, bb, new Point(26 + ClientSet.Offset, 97));

            if (_bill.ContainsKey("Address"))
            {
                if (!string.IsNullOrEmpty(_bill["Address"]) && _bill["Address"].Length > 18)
                {
                    string s1 = _bill["Address"].Substring(0, 18);
                    string s2 = _bill["Address"].Substring(18, _bill["Address"].Length - 18);
                    e.Graphics.DrawString(s1, fontnor, bb, new Point(6 + ClientSet.Offset, 115));
                    e.Graphics.DrawString(s2, fontnor, bb, new Point(6 + ClientSet.Offset, 128));
                }
                else
                {
                    e.Graphics.DrawString(_bill["Address"], fontnor, bb, new Point(6 + ClientSet.Offset, 115));
                }
            }
            e.Graphics.DrawString(AgencyFundTxt(_bill["AgencyFund"]), fontnor, bb, new Point(6 + ClientSet.Offset, 152));
            e.Graphics.DrawString(FreightCollectTxt(_bill["FreightCollect"],_bill["Freight"],_bill["NailingFee"]), fontnor, bb, new Point(80 + ClientSet.Offset, 152));
            // The piece count is padded to two digits, so 1 shows as 01.
            e.Graphics.DrawString("共 " + _bill["Number"].PadLeft(2,'0') + " 件", fontnor, bb, new Point(ClientSet.PageWidth - 69 + ClientSet.Offset, 152));
            e.Graphics.DrawString("备注：", fontb, bb, new Point(6 + ClientSet.Offset, 167));
            if (_bill.ContainsKey("Remark"))
                e.Graphics.DrawString(_bill["Remark"], fontnor, bb, new Point(40 + ClientSet.Offset, 167));
        }

        /// <summary>
        /// Draws the cached template for the current _bill element by element. select is 1 for a
        /// main code and 2 for a sub-code, and an element prints when its StateInt is 0, for any
        /// code, or equals select. TypeInt chooses what is drawn; unknown types are skipped.
        /// Positions[0] is each element's anchor, moved by Offset on x and TopMargin on y.
        /// </summary>
        private void TemplatePrint(PrintPageEventArgs e,int select = 1)
        {
            #region 画字体样式
            SolidBrush bb = new SolidBrush(Color.Black);
            Pen pen = new Pen(Color.Black);

            #endregion

            string str = string.Empty;
            Guid gid;

            #region 在线取打印模板
            // Ensures the template is cached, loading or downloading it if needed; if that fails,
            // the page is left blank.
            bool hastemp = CheckPrintTemplate(_bill, out gid);
            if (!hastemp)
            {
                return;
            }
            #endregion


            #region 按照配置模板输出
            foreach (KeyValuePair<Guid, PrintTemplateDetails> kv in _printTemplate[gid])
            {
                //调用指定类型打印打印
                if (kv.Value.StateInt == 0 || kv.Value.StateInt == select)
                {
                    switch (kv.Value.TypeInt)
                    {
                        //文本
                        case 1:
                            // Placeholders like {Key} are filled from the bill, the text is
                            // shortened by removing ShortenKeys when too long, enum keys map codes
                            // to labels, and the bill is applied again so placeholders produced by
                            // the mapping are also filled.
                            str = TxtReplace(kv.Value.ContentTxt, _bill, kv.Value.DynamicCount);
                            if (kv.Value.ShortenKeys != null && kv.Value.ShortenLength < str.Length)
                            {
                                str = TxtShorten(str, kv.Value.ShortenKeys, kv.Value.ShortenLength);
                            }
                            if (kv.Value.EnumKeys != null && kv.Value.EnumKeys.Count > 0)
                            {
                                str = TxtReplace(str, kv.Value.EnumKeys, kv.Value.EnumMappCount);
                            }
                            str = TxtReplace(str, _bill, kv.Value.DynamicCount);
                            // Only text elements set the brush color, so later date and time
                            // elements draw in whatever color the last text element used.
                            bb.Color = kv.Value.Styles.Color;
                            // With ShortenLength 0 or short text, one line is drawn. Otherwise the
                            // text wraps every ShortenLength characters with rows Font.Size times
                            // 1.5 apart: 25 characters, ShortenLength 10 and size 10 give lines of
                            // 10, 10 and 5 at Y, Y+15 and Y+30.
                            if (kv.Value.ShortenLength == 0 || str.Length <= kv.Value.ShortenLength)
                            {
                                e.Graphics.DrawString(str, kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));//添加打印字体
                            }
                            else
                            {
                                int rows = 0;
                                while (kv.Value.ShortenLength > 0 && str.Length > kv.Value.ShortenLength)
                                {
                                    e.Graphics.DrawString(str.Substring(0, kv.Value.ShortenLength), kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y + (int)(kv.Value.Styles.Font.Size * rows * 1.5)));//添加打印字体
                                    str = str.Substring(kv.Value.ShortenLength, str.Length - kv.Value.ShortenLength);
                                    rows++;
                                }
                                if (str.Length > 0)
                                {
                                    e.Graphics.DrawString(str, kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y + (int)(kv.Value.Styles.Font.Size * rows * 1.5)));//添加打印字体
                                }
                            }

                            break;
                        //直线
                        case 2:
                            // Line elements join every position in order, each moved by Offset and
                            // TopMargin; DrawLines needs at least two points.
                            pen.Color = kv.Value.Styles.Color;
                            List<Point> points = new List<Point>();
                            foreach (Point p in kv.Value.Positions)
                            {
                                points.Add(new Point(p.X + ClientSet.Offset, p.Y + ClientSet.TopMargin));
                            }
                            e.Graphics.DrawLines(pen, points.ToArray());
                            break;
                        //图形
                        case 3:
                            // ContentTxt is a path relative to the base directory;
                            // IsInBaseDirectory rejects any that resolve outside it, such as ones
                            // climbing with .., and those are logged like a missing file.
                            str = AppDomain.CurrentDomain.BaseDirectory + kv.Value.ContentTxt;
                            if (IsInBaseDirectory(str) && File.Exists(str))
                            {
                                using (Bitmap image = new Bitmap(str))
                                {
                                    // For images, Positions[1] holds width and height rather than
                                    // a second point.
                                    e.Graphics.DrawImage(image, ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y, kv.Value.Positions[1].X, kv.Value.Positions[1].Y);//添加图片
                                }
                            }
                            else
                            {
                                TxtLog("图形文件不存在：" + str,true);
                            }
                            break;
                        //二维码
                        case 4:
                            // Same text preparation as text elements but without the second bill
                            // pass; hyphens are removed because the encoder accepts digits only.
                            str = TxtReplace(kv.Value.ContentTxt, _bill, kv.Value.DynamicCount);
                            if (kv.Value.ShortenKeys != null && kv.Value.ShortenLength < str.Length)
                            {
                                str = TxtShorten(str, kv.Value.ShortenKeys, kv.Value.ShortenLength);
                            }
                            if (kv.Value.EnumKeys != null && kv.Value.EnumKeys.Count > 0)
                            {
                                str = TxtReplace(str, kv.Value.EnumKeys, kv.Value.EnumMappCount);
                            }
                            e.Graphics.DrawImage(GetDimensionalCode(str.Replace("-","")), new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));
                            break;
                        //条形码
                        case 5:
                            str = TxtReplace(kv.Value.ContentTxt, _bill, kv.Value.DynamicCount);
                            if (kv.Value.ShortenKeys != null && kv.Value.ShortenLength < str.Length)
                            {
                                str = TxtShorten(str, kv.Value.ShortenKeys, kv.Value.ShortenLength);
                            }
                            if (kv.Value.EnumKeys != null && kv.Value.EnumKeys.Count > 0)
                            {
                                str = TxtReplace(str, kv.Value.EnumKeys, kv.Value.EnumMappCount);
                            }
                            //条码字体
                            PrivateFontCollection barfonts = new PrivateFontCollection();
                            //字体所在的路径 当前程序运行的路径下
                            barfonts.AddFontFile(AppDomain.CurrentDomain.BaseDirectory + "code128.ttf");
                            // The Code 128 font is loaded from the base directory for each barcode
                            // element; GetCode128A turns the cleaned code into the text this font
                            // renders as bars.
                            Font font_bar128 = new Font(barfonts.Families[0], 32, FontStyle.Regular);

                            e.Graphics.DrawString(Helper.GetCode128A(str.Replace("-", "")), font_bar128, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));
                            break;
                        //日期 时间格式化
                        case 6:
                            // Types 6 to 9 parse the filled text as a date and draw it in a fixed
                            // format; text that does not parse draws nothing.
                            str = TxtReplace(kv.Value.ContentTxt, _bill, kv.Value.DynamicCount);
                            DateTime t;
                            if (DateTime.TryParse(str, out t))
                            {
                                str = t.ToString("yyyy-MM-dd HH:mm:ss");
                                e.Graphics.DrawString(str, kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));//添加打印字体
                            }
                            break;
                        //日期 日期格式化
                        case 7:
                            str = TxtReplace(kv.Value.ContentTxt, _bill, kv.Value.DynamicCount);
                            if (DateTime.TryParse(str, out t))
                            {
                                str = t.ToString("yyyy-MM-dd");
                                e.Graphics.DrawString(str, kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));//添加打印字体
                            }
                            break;
                        //日期 时间格式化
                        case 8:
                            str = TxtReplace(kv.Value.ContentTxt, _bill, kv.Value.DynamicCount);
                            if (DateTime.TryParse(str, out t))
                            {
                                str = t.ToString("HH:mm:ss");
                                e.Graphics.DrawString(str, kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));//添加打印字体
                            }
                            break;
                        //日期 月日小时分钟格式化
                        case 9:
                            str = TxtReplace(kv.Value.ContentTxt, _bill, kv.Value.DynamicCount);
                            if (DateTime.TryParse(str, out t))
                            {
                                str = t.ToString("MM-dd HH:mm");
                                e.Graphics.DrawString(str, kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));//添加打印字体
                            }
                            break;
                        //系统打印时间 yyyy-MM-dd HH:mm:ss
                        case 16:
                            // Types 16 to 19 ignore ContentTxt and print the local time at the
                            // moment the page is drawn.
                            str = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            e.Graphics.DrawString(str, kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));//添加打印字体
                            break;
                        //系统打印时间 yyyy-MM-dd
                        case 17:
                            str = DateTime.Now.ToString("yyyy-MM-dd");
                            e.Graphics.DrawString(str, kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));//添加打印字体
                            break;
                        //系统打印时间 HH:mm:ss
                        case 18:
                            str = DateTime.Now.ToString("HH:mm:ss");
                            e.Graphics.DrawString(str, kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));//添加打印字体
                            break;
                        //系统打印时间 月-日 HH:mm
                        case 19:
                            str = DateTime.Now.ToString("MM-dd HH:mm");
                            e.Graphics.DrawString(str, kv.Value.Styles.Font, bb, new Point(ClientSet.Offset + kv.Value.Positions[0].X, ClientSet.TopMargin + kv.Value.Positions[0].Y));//添加打印字体
                            break;
                    }
                }
            }
            #endregion
        }
        #region 打印公用方法
        /// <summary>
        /// 文本替换
        /// </summary>
        /// <param name="str"></param>
        /// <param name="dics"></param>
        /// <returns></returns>
        public static string TxtReplace(string str, Dictionary<string, string> dics, int num = 0)
        {
            // Replaces each {Key} with its value, in the dictionary's enumeration order. A
            // non-zero num stops after that many keys were found and replaced: with A=1 and B=2
            // enumerated in that order, "{A}-{B}" with num 1 becomes "1-{B}". An empty input or
            // one emptied by a replacement stops the loop, and a null value removes its
            // placeholder.
            int count = 0;
            foreach (KeyValuePair<string, string> dic in dics)
            {
                if (string.IsNullOrEmpty(str))
                    break;
                if (str.Contains("{" + dic.Key + "}"))
                {
                    str = str.Replace("{" + dic.Key + "}", dic.Value);
                    count++;
                    if (num != 0 && count >= num)
                    {
                        break;
                    }
                }
            }
            return str;
        }
        /// <summary>
        /// 文本简写
        /// </summary>
        /// <param name="str"></param>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static string TxtShorten(string str, string[] keys, int num = 7)
        {
            // Removes the keys in order until the text fits num characters or the keys run out.
            // With keys " Ltd" and " Store" and num 7, "Alpha Store Ltd" (15) becomes "Alpha
            // Store" (11), then "Alpha" (5). A key is removed everywhere it occurs, and the result
            // can still exceed num.
            int count = 0;
            while (str.Length > num && count < keys.Length)
            {
                str = str.Replace(keys[count], "");
                count++;
            }
            return str;
        }
        /// <summary>
        /// 判断路径是否位于程序目录内
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static bool IsInBaseDirectory(string path)
        {
            // Compares fully resolved paths case-insensitively. The base path is forced to end in
            // a separator, so a sibling folder whose name merely starts with the base folder's
            // name does not match. Paths that cannot be resolved count as outside.
            try
            {
                string basePath = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 取得二维码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static Bitmap GetDimensionalCode(string str)
        {
            // Builds a QR bitmap with numeric mode, version 1, error correction H and 3 pixels per
            // module. Under the QR standard, version 1 at level H is 21 by 21 modules and holds at
            // most 17 digits, so input must be digits only and short; a ten-digit code plus a
            // two-digit suffix fits.
            QRCodeEncoder qrCodeEncoder = new QRCodeEncoder();
            qrCodeEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.NUMERIC;
            qrCodeEncoder.QRCodeScale = 3;
            qrCodeEncoder.QRCodeVersion = 1;
            qrCodeEncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.H;
            return qrCodeEncoder.Encode(str);
        }

        /// <summary>
        /// 告之付款方式
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static string AgencyFundTxt(string str)
        {
            // Maps the payment code to its label text; unknown or null codes give an empty string,
            // so nothing visible is drawn.
            switch (str)
            {
                case "1":
                    return "给货";
                case "2":
                    return "挂账";
                case "3":
                    return "代收货款";
                case "4":
                    return "换货";
                case "5":
                    return "退货";
                case "6":
                    return "提货";
                case "7":
                    return "返程货";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// 运费付款方式
        /// </summary>
        /// <param name="str"></param>
        /// <param name="freight"></param>
        /// <param name="dxf"></param>
        /// <returns></returns>
        private static string FreightCollectTxt(string str,string freight,string dxf)
        {
            // Sender-pays and receiver-pays codes print the freight amount and add the box fee
            // when it is non-empty and not "0": code 1 with freight 18 and fee 30 gives
            // 寄付18,钉箱费30, and with fee 0 just 寄付18. Codes 3 to 5 are fixed labels; others are
            // empty.
            string txt = string.Empty;
            switch (str)
            {
                case "1"://寄,
                    txt = "寄付"+ freight;
                    if (dxf != null && dxf != "0" && dxf != "")
                    {
                        txt += ",钉箱费" + dxf ;
                    }
                    return txt;
                case "2"://到,
                    txt = "到付" + freight;
                    if (dxf != null && dxf != "0" && dxf != "")
                    {
                        txt += ",钉箱费" + dxf;
                    }
                    return txt;
                case "3":
                    return "会员结算";
                case "4":
                    return "从货款扣";
                case "5":
                    return "到付月结";
                default:
                    return string.Empty;
            }

        }

        /// <summary>
        /// 照顾原版兼容处理时间显示问题
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string TimeTxt(string str)
        {
            // Uses the bill's own time only when BillTime is on and the text parses; otherwise the
            // label shows the current print time, both as MM-dd HH:mm.
            DateTime t;
            if (ClientSet.BillTime && DateTime.TryParse(str, out t))
            {
                return t.ToString("MM-dd HH:mm");
            }
            else
            {
                return DateTime.Now.ToString("MM-dd HH:mm");
            }
        }

        /// <summary>
        /// 替换
        /// </summary>
        /// <param name="length"></param>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Replace(int length, string str)
        {
            // Strips the listed fragments in order, stopping as soon as the text is no longer than
            // length, then cuts anything still at length or more down to length minus one
            // characters plus a dot. With length 10, a 10-character name with no fragments becomes
            // its first 9 characters followed by ".", and a 9-character name is left as it is.
            string[] strs = new string[] { "有限公司", "公司", "东莞市", "东莞", "寮步镇", "寮步", "广州市", "广州", "pelvilia", "成都市", "成都", "河源市", "河源" };
            foreach (string s in strs)
            {
                if (string.IsNullOrEmpty(str) || str.Length <= length)
                    break;
                str = str.Replace(s, "");
            }
            if (!string.IsNullOrEmpty(str) && str.Length > length - 1)
            {
                str = str.Substring(0, length - 1) + ".";
            }
            return str;
        }
        #endregion

        #endregion
    }
}
