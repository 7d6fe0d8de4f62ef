// Stand-in for the waybill server (srv1.example ... srv5.example), which these machines don't have.
// It keeps in memory, per device code or template id, what is posted to it, and answers the
// client's GETs as PrintClient reads them. The client reaches it through a proxy setting
// (http_proxy=http://127.0.0.1:8080), so it answers requests for any host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebPrintTool.PrintServer
{
    /// <summary>
    /// 运单服务替身
    /// </summary>
    public static class Program
    {
        private static readonly Dictionary<string, JArray> Bills = new Dictionary<string, JArray>();
        private static readonly Dictionary<string, JToken> Templates = new Dictionary<string, JToken>();
        private static readonly Dictionary<string, JToken> Users = new Dictionary<string, JToken>();

        /// <summary>
        /// 启动服务：参数为端口，默认 8080
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            HttpListener listener = new HttpListener();
            // Mono binds a wildcard prefix on every address of this machine; a 127.0.0.1 prefix
            // would answer only requests whose Host is 127.0.0.1.
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            Console.WriteLine("PrintServer listening on port " + port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            Console.WriteLine(request.HttpMethod + " " + request.Url.Host + request.Url.PathAndQuery);
            bool isBill = request.Url.AbsolutePath.Equals("/PrintByCode.ashx", StringComparison.OrdinalIgnoreCase);
            string act = request.QueryString["act"];
            Dictionary<string, JToken> store = act == "Waybill.PrintTemplate" ? Templates : act == "Waybill.PrintUserInfo" ? Users : null;
            string id = isBill ? request.QueryString["cc"] : request.QueryString["id"];
            if ((!isBill && store == null) || id == null)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            JObject reply = new JObject { ["retMessage"] = "成功" };
            lock (Bills)
            {
                if (request.HttpMethod == "POST")
                {
                    string text;
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        text = reader.ReadToEnd();
                    }
                    JToken posted = JToken.Parse(text);
                    if (isBill)
                    {
                        if (!Bills.ContainsKey(id))
                        {
                            Bills[id] = new JArray();
                        }
                        foreach (JToken bill in (JArray)posted)
                        {
                            Bills[id].Add(bill);
                        }
                    }
                    else
                    {
                        store[id] = posted;
                    }
                }
                else if (isBill && Bills.ContainsKey(id))
                {
                    reply["body"] = Bills[id];
                    Bills.Remove(id);
                }
                else if (!isBill && store.ContainsKey(id))
                {
                    reply["body"] = store[id];
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
