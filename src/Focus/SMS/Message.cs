/*
 * Sends SMS text and queries the account balance through one of two gateway routes, chosen on each
 * call by the csmstype setting. When csmstype is "encode", a signed HTTP GET is sent; any other
 * value goes through a SOAP client. The SOAP client is created once per Message instance and
 * reused after that. The batch overloads load unsent rows from bs_smssend, send each row, and then
 * mark it sent with the gateway's reply. Settings are read from bs_sysparasrv.ParaData on each
 * call.
 */
using System;
using Focus.Entity;
using Focus.DataService;
using System.Data;
using System.Threading.Tasks;
using Focus.DBFactory;
using System.ServiceModel;
using Focus.Common;


using smsservice;

namespace Focus.SMS
{
    public class Message
    {

        /// <summary>
        /// The client is built on first access and cached in _client, so a later change to csmsurl
        /// does not reach an instance that already has a client.
        /// </summary>
        private wmgwSoapClient sms
        {
            get
            {
                if (_client == null)
                {
                    BasicHttpBinding binding = new BasicHttpBinding();
                    string url = "http://203.0.113.29:9006/MWGate/wmgw.asmx";
                    // An empty csmsurl keeps the built-in address. SendMsg1 also uses csmsurl as
                    // its HTTP base, so this one setting must work for both routes.
                    if (bs_sysparasrv.ParaData.csmsurl != "")
                    {
                        url = bs_sysparasrv.ParaData.csmsurl;
                    }
                    EndpointAddress address = new EndpointAddress(url);
                    _client = new wmgwSoapClient(binding, address);
                }
                return _client;
            }
        }

        /// <summary>
        /// Builds a send_single GET query with the user, signed password, mobile, content and
        /// timestamp, then returns the raw response body unparsed.
        /// </summary>
        public String SendMsg1(string strmobiles, string strmsg, int icount)
        {
            HttpHelper http = new HttpHelper();
            bs_syspara model = bs_sysparasrv.ParaData;
            string user = model.csmsuser;
            string pwd = model.csmspwd;
            // The timestamp has ten digits (month, day, hour, minute, second, local time). The
            // same string goes into both the signature and the query, so the two always match.
            string timestamp = DateTime.Now.ToString("MMddHHmmss");
            // Plain concatenation: for user "u1" and password "p", this gives "u1" + "00000000" +
            // "p" + timestamp, which is then hashed and lowercased.
            string signstr = user + "00000000" + pwd + timestamp;
            string content = strmsg;

            string pwdmd5 = Md5Helper.CreateMd5Str(signstr).ToLower();
            string url = model.csmsurl;
            // Ensures a trailing slash, so a base ending in "gw" becomes "gw/" and the route path
            // joins correctly.
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            // Mobile and content are URL-encoded, so characters such as & or spaces in the text
            // stay inside their values.
            string url2 = url + "sms/v2/std/send_single?userid=" + user + "&pwd=" + pwdmd5 + "&mobile="
                        + Uri.EscapeDataString(strmobiles) + "&content=" + Uri.EscapeDataString(content) + "&timestamp=" + timestamp;
            string data = http.GetData(url2);

            return data;
        }

        /// <summary>
        /// 发送短信
        /// </summary>
        /// <param name="strmobiles">以，号分割的号码</param>
        /// <param name="strmsg">短信文本</param>
        /// <param name="icount">短信号码个数</param>
        /// <returns></returns>
        public async Task<String> SendMessage(string strmobiles, string strmsg, int icount)
        {
            bs_syspara model = bs_sysparasrv.ParaData;

            // The encode route always sends with a count of 1 and runs synchronously inside this
            // async method. The SOAP route passes icount through.
            if (model.csmstype == "encode")
            {
                return SendMsg1(strmobiles, strmsg, 1);
            }

            // "*" and "123456" are passed unchanged as the sub-port and MsgId arguments.
            MongateSendSubmitResponse resp = await sms.MongateSendSubmitAsync(model.csmsuser, model.csmspwd, strmobiles, strmsg, icount, "*", "123456");
            return resp.Body.MongateSendSubmitResult;
        }


        /// <summary>
        /// 获取账户余额
        /// </summary>
        /// <returns></returns>
        public async Task<String> GetSMSCount()
        {
            bs_syspara model = bs_sysparasrv.ParaData;

            // The balance query has no encode branch; it always uses SOAP.
            MongateQueryBalanceResponse data = await sms.MongateQueryBalanceAsync(model.csmsuser, model.csmspwd);

            return data.Body.MongateQueryBalanceResult;
        }

        /// <summary>
        /// 批量发送短信
        /// </summary>
        /// <returns></returns>
        public async Task<String> BatchSendMessage(FocusDBCommand cmd)
        {

            bs_syspara model = bs_sysparasrv.ParaData;

            // The caller owns cmd. The same command object runs the select and then each update,
            // so its CommandText is overwritten for every row.
            cmd.CommandText = "select * from bs_smssend where bsend='0'";
            // All unsent rows are loaded before the loop, so the updates inside the loop do not
            // disturb the iteration.
            DataTable dtsms = cmd.ReturnDataSet().Tables[0];
            foreach (DataRow r in dtsms.Rows)
            {
                string result = "";
                if (model.csmstype == "encode")
                {
                    result = SendMsg1(r["cmobile"].ToString(), r["cmsg"].ToString(),1);
                }
                else
                {
                    MongateSendSubmitResponse resp = await sms.MongateSendSubmitAsync(model.csmsuser, model.csmspwd, r["cmobile"].ToString(), r["cmsg"].ToString(), 1, "*", "123456");
                    result = resp.Body.MongateSendSubmitResult;
                }
                // Single quotes in the reply are doubled. If a send throws, the loop stops: rows
                // already handled stay marked, and the rest keep bsend='0' for the next run.
                cmd.CommandText = " update bs_smssend set bsend='1',cresult='" + result.Replace("'", "''") + "' where guid = '" + r["guid"].ToString() + "' ";
                cmd.ExeNonQuery();
            }

            // Always returns an empty string; per-row results exist only in the cresult column.
            return "";
        }

        /// <summary>
        /// 批量发送短信
        /// </summary>
        /// <returns></returns>
        public async Task<String> BatchSendMessage()
        {

            bs_syspara model = bs_sysparasrv.ParaData;

            FocusDBCommand cmd = new FocusDBCommand();

            try
            {
                cmd.CommandText = "select * from bs_smssend where bsend='0'";
                DataTable dtsms = cmd.ReturnDataSet().Tables[0];
                foreach (DataRow r in dtsms.Rows)
                {
                    string result = "";
                    if (model.csmstype == "encode")
                    {
                        result = SendMsg1(r["cmobile"].ToString(), r["cmsg"].ToString(), 1);
                    }
                    else
                    {
                        MongateSendSubmitResponse resp = await sms.MongateSendSubmitAsync(model.csmsuser, model.csmspwd, r["cmobile"].ToString(), r["cmsg"].ToString(), 1, "*", "123456");
                        result = resp.Body.MongateSendSubmitResult;
                    }
                    cmd.CommandText = " update bs_smssend set bsend='1',cresult='" + result.Replace("'", "''") + "' where guid = '" + r["guid"].ToString() + "' ";
                    cmd.ExeNonQuery();
                }
            }
            finally
            {
                // This overload owns its command and closes it, also when a send fails; the overload
                // taking a command leaves closing to the caller.
                cmd.Close();
            }
            return "";
        }

        /// <summary>
        /// Backing field for sms; it stays null until the first SOAP call.
        /// </summary>
        private wmgwSoapClient _client = null;
    }
}
