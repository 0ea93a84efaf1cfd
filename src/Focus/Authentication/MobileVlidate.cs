/*
 * Sends a one-time login code by SMS and limits how often each user may request one.
 * SendValidateCode checks a Redis counter and confirms that the given mobile number matches the
 * operator row. It then stores the code under login_<usercode>, where CheckLogin later compares
 * it, raises the counter and hands the text to SendMobilMsg. Results come back as object-literal
 * style text with bsuc and msg.
 */
using Focus.Cache;
using Focus.Common;
using Focus.DBFactory;
using Focus.SMS;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Security.Cryptography;


namespace Focus.Authentication
{
    public class MobileVlidate
    {
        public async Task<string> SendValidateCode(FocusDBCommand cmd, string usercode, string mobile)
        {
            bool bexit = await RedisCacheHelper.Instance.ExistsAsync("mobilecount_" + usercode);
            if (bexit)
            {
                MobileLoginMsg msg = await RedisCacheHelper.Instance.GetAsync<MobileLoginMsg>("mobilecount_" + usercode);
                TimeSpan span = DateTime.Now - msg.loginDate;
                // Blocking is measured from loginDate, which is set only when the counter is
                // created or reset, not at the last send. Example: sends at minutes 0, 1, 2 and 3
                // raise the count to 4. A request at minute 10 is refused, while one at minute 16
                // resets the count to 0 and is then counted as 1.
                if (msg.msgCount > 3)
                {
                    if (span.TotalMinutes < 15)
                    {
                        return "{bsuc:false,msg:'" + Lang.GetLangDes("连续获取验证码超过3次，请15分钟以后再试！") + "'}";
                    }
                    else
                    {
                        msg.msgCount = 0;
                        msg.loginDate = DateTime.Now;
                        await RedisCacheHelper.Instance.SetAsync<MobileLoginMsg>("mobilecount_" + usercode, msg);
                    }
                }

            }
            cmd.CommandText = "select * from " + cmd.TablePre + "pb_operator where copercode='" + (usercode ?? "").Replace("'", "''") + "'";
            DataTable dt = (await cmd.ReturnDataSetAsync()).Tables[0];
            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["cmobile"].ToString() != mobile)
                {
                    return "{bsuc:false,msg:'" + Lang.GetLangDes("当前手机号不存在") + "'}";
                }
                string strcode = Utility.GenerateRandomNumber(6);
                await RedisCacheHelper.Instance.SetAsync<string>("login_" + usercode, strcode);
                await RedisCacheHelper.Instance.SetAsync<string>("validatdate_" + usercode, DateTime.Now.ToString());
                // The count is checked again because the first lookup may have found no key. It is
                // raised before the SMS goes out, so a failed send still counts toward the limit.
                bexit = await RedisCacheHelper.Instance.ExistsAsync("mobilecount_" + usercode);
                if (!bexit)
                {
                    MobileLoginMsg msg = new MobileLoginMsg();
                    msg.loginDate = DateTime.Now;
                    msg.loginCode = usercode;
                    msg.msgCount++;
                    await RedisCacheHelper.Instance.SetAsync<MobileLoginMsg>("mobilecount_" + usercode, msg);
                }
                else
                {
                    MobileLoginMsg msg = await RedisCacheHelper.Instance.GetAsync<MobileLoginMsg>("mobilecount_" + usercode);
                    msg.msgCount++;
                    await RedisCacheHelper.Instance.SetAsync<MobileLoginMsg>("mobilecount_" + usercode, msg);
                }
                string str = await SendMobilMsg(mobile, Lang.GetLangDes("您好，你本次登陆的验证码是") + "：" + strcode);
                if (str == "")
                {
                    return "{bsuc:true,msg:''}";
                }
                else
                {
                    return "{bsuc:false,msg:'" + Lang.GetLangDes("错误码") + str + "'}";
                }

            }
            else
            {
                return "{bsuc:false,msg:'" + Lang.GetLangDes("当前用户不存在") + "'}";
            }
        }

        private async Task<string> SendMobilMsg(string cmobile, string msg)
        {
            Message sms = new Message();

            string str = await sms.SendMessage(cmobile, msg, 1);
            // A reply 15 to 25 characters long is treated as success and becomes an empty string.
            // Any other length, for example a 3-character reply, is passed back and shown after
            // the error-code label.
            if (str.Length < 15 || str.Length > 25)
            {
                return str;
            }
            return "";
        }

    }
}
