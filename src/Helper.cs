/*
 * Static helpers for a JSON-based web print client: a Unix timestamp, Newtonsoft.Json conversions
 * between strings and the app's types, and three builders that turn plain text into a Code 128
 * barcode string. The Ret* methods expect a response object whose "body" property holds the
 * payload and return null when it is missing. Only ToJson and RetToListDic swallow errors, so bad
 * input to the other converters throws to the caller. The barcode builders compute the mod-103
 * check value and wrap the data with leading and trailing characters.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace WebPrintTool
{
    public static class Helper
    {
        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <returns></returns>
        public static long GetTimeStamp()
        {
            // Whole seconds since 1970-01-01 UTC; Convert.ToInt64 rounds the fractional
            // TotalSeconds to the nearest integer rather than truncating.
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
        }
        public static string ToJson(object o)
        {
            try
            {
                // Any serialization exception gives an empty string, so callers cannot tell a
                // failure from an object that serialized to nothing.
                return JsonConvert.SerializeObject(o);
            }
            catch
            {
                return String.Empty;
            }
        }
        public static Dictionary<string,string> StrToDics(string str)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(str);
        }
        public static List<Dictionary<string, string>> RetToListDic(string str)
        {
            try
            {
                // Any parse or conversion error falls through the empty catch, so both malformed
                // JSON and a missing "body" give null.
                JObject temp = JObject.Parse(str);
                if (temp["body"]!=null)
                {
                    return JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(temp["body"].ToString());
                }
            }
            catch { }
            return null;
        }
        public static List<UserInfo> RetToUserInfos(string str)
        {
            
                // No try/catch here, unlike RetToListDic: malformed JSON or a body that does not
                // match List<UserInfo> throws to the caller.
                JObject temp = JObject.Parse(str);
                if (temp["body"] != null)
                {
                    return JsonConvert.DeserializeObject<List<UserInfo>>(temp["body"].ToString());
                }
            
         return null;
        }
        public static Dictionary<Guid, PrintTemplateDetails> RetToTemplates(string str)
        {

            // Body must be a JSON object whose keys parse as Guids; each value becomes a
            // PrintTemplateDetails whose parsed fields stay empty until GetStyles runs.
            JObject temp = JObject.Parse(str);
            if (temp["body"] != null)
            {
                return
                  JsonConvert.DeserializeObject<Dictionary<Guid, PrintTemplateDetails>>(temp["body"].ToString());
            }

            return null;
        }
        public static Dictionary<Guid, PrintTemplateDetails> StrToDicsGuidKey(string str)
        {
            return JsonConvert.DeserializeObject<Dictionary<Guid, PrintTemplateDetails>>(str);
        }

        public static ClientSet StrToClientSet(string json)
        {
            return JsonConvert.DeserializeObject<ClientSet>(json);
        }
       

        /// <summary>
        /// Code128A编码(ASCII字符 00-95 0-9AZ.-空格,*$/+% 及 FNC1-4， CODE A)
        /// </summary>
        /// <param name="inputData"></param>
        /// <returns></returns>
        public static string GetCode128A(string inputData)
        {
            // Checksum starts at 103 and adds each character's value times its 1-based position;
            // characters 32 and above count as c-32, control characters as c+64.
            Int32 encode = 103; // 128A的变值
            for (int i = 0; i < inputData.Length; i++)
            {
                if (inputData[i] >= 32)
                {
                    encode = encode + ((inputData[i] - 32) * (i + 1));
                }
                else
                {
                    encode = encode + ((inputData[i] + 64) * (i + 1));
                }
            }
            // Folds the weighted sum into 0..102 and maps it to a character: values below 95 add
            // 32, others add 100.
            encode = encode % 103;
            if (encode < 95)
            {
                encode = encode + 32;
            }
            else
            {
                encode = encode + 100;
            }
            return System.Convert.ToChar(203).ToString() + inputData + System.Convert.ToChar(encode).ToString() + System.Convert.ToChar(206).ToString();
        }
        /// <summary>
        /// Code128B编码(ASCII字符 32-127 0-9AZaz及!"#$%&amp;'()*+,-./:;&lt;=&gt;?@[]^_`{|}~、DEL键， CODE B)
        /// </summary>
        /// <param name="inputData"></param>
        /// <returns></returns>
        public static String GetCode128B(String inputData)
        {
            // Same checksum as GetCode128A, but starting at 104, with leading character 204
            // instead of 203. Example for "AB": 104 + (65-32)*1 + (66-32)*2 = 205; 205 % 103 =
            // 102, which is not below 95, so the check character is 202.
            Int32 encode = 104;
            for (int i = 0; i < inputData.Length; i++)
            {
                if (inputData[i] >= 32)
                {
                    encode = encode + ((inputData[i] - 32) * (i + 1));
                }
                else
                {
                    encode = encode + ((inputData[i] + 64) * (i + 1));
                }
            }
            encode = encode % 103;
            if (encode < 95)
            {
                encode = encode + 32;
            }
            else
            {
                encode = encode + 100;
            }
            return System.Convert.ToChar(204).ToString() + inputData + System.Convert.ToChar(encode).ToString() + System.Convert.ToChar(206).ToString();
        }
        /// <summary>
        /// Code128C编码(ASCII字符 00-99 (0-9)，CODE C)
        /// </summary>
        /// <param name="inputData"></param>
        /// <returns></returns>
        public static String GetCode128C(String inputData)
        {
            String temp = "";
            Int32 encode = 105;
            int weight = 1;
            // Advances two characters per pass, so i is always even and the i % 2 test always
            // holds; the input must be an even-length string of digits for Substring(i, 2) and
            // ToInt32 to succeed.
            for (int i = 0; i < inputData.Length; i++, i++)
            {
                if (i % 2 == 0)
                {
                    // Each two-digit pair is one symbol, weighted by its pair position. Example
                    // for "1234": 105 + 12*1 + 34*2 = 185, and 185 % 103 = 82 gives check
                    // character 114; the pairs become characters 44 and 66.
                    encode = encode + (System.Convert.ToInt32(inputData.Substring(i, 2)) * weight);
                    if (System.Convert.ToInt32(inputData.Substring(i, 2)) < 95)
                    {
                        temp = temp + System.Convert.ToChar(System.Convert.ToInt32(inputData.Substring(i, 2)) + 32).ToString();
                    }
                    else
                    {
                        temp = temp + System.Convert.ToChar(System.Convert.ToInt32(inputData.Substring(i, 2)) + 100).ToString();
                    }
                    weight++;
                }
            }
            encode = encode % 103;
            if (encode < 95)
            {
                encode = encode + 32;
            }
            else
            {
                encode = encode + 100;
            }
            inputData = System.Convert.ToChar(205).ToString() + temp + System.Convert.ToChar(encode).ToString() + System.Convert.ToChar(206).ToString();
            return inputData;
        }
    }
}
