/*
 * Tests for SMS sending through Message and for login codes through MobileVlidate, run against a
 * gateway and the bs_smssend, bs_syspara and pb_operator tables. The system parameters are cached
 * by bs_sysparasrv, so every change to bs_syspara is followed by ClearPara before the next send
 * reads them. Encoded switches the send to the 'encode' HTTP path for one action and restores the
 * old values afterwards. Login-code tests seed Redis keys named mobilecount_ and login_ plus the
 * operator code, and these keys carry the rate-limit state between calls.
 */
using Focus.Authentication;
using Focus.Cache;
using Focus.DataService;
using Focus.DBFactory;
using Focus.SMS;
using System;
using System.Data;
using System.Threading.Tasks;
using Xunit;

namespace Focus.Tests
{
    public class SmsTests
    {
        static FocusDBCommand Run(string sql, params object[] values)
        {
            var app = TestHost.App;
            var cmd = new FocusDBCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++) { cmd.AddParameter("p" + i, values[i]); }
            cmd.ExeNonQuery();
            return cmd;
        }

        /// <summary>
        /// Inserts an unsent row (bsend '0') under a fresh sms_ guid so the batch send has
        /// something to pick up, and returns that guid.
        /// </summary>
        static string Queue(string mobile, string msg)
        {
            string guid = "sms_" + Guid.NewGuid();
            Run("insert into bs_smssend (guid,cmobile,cmsg,bsend) values (@p0,@p1,@p2,'0')", guid, mobile, msg).Close();
            return guid;
        }

        static DataRow Sent(string guid)
        {
            // Runs a no-op query only to get a command object, then reuses it for the lookup;
            // Rows[0] throws if the guid has no row.
            var cmd = Run("select 1");
            cmd.CommandText = "select * from bs_smssend where guid=@g";
            cmd.AddParameter("g", guid);
            DataRow r = cmd.ReturnDataSet().Tables[0].Rows[0];
            cmd.Close();
            return r;
        }

        // Points csmstype/csmsurl at the signed HTTP send for the action, then puts the row back.
        static async Task Encoded(Func<Task> action)
        {
            // Clearing before reading ParaData makes the snapshot come from the table rather than
            // an older cached copy, so the finally block restores the real values.
            bs_sysparasrv.ClearPara();
            var was = bs_sysparasrv.ParaData;
            Run("update bs_syspara set csmstype='encode', csmsurl=@p0", "http://127.0.0.1:5099").Close();
            // Without this second clear, the cached old csmstype would still be used inside the
            // action.
            bs_sysparasrv.ClearPara();
            try { await action(); }
            finally
            {
                Run("update bs_syspara set csmstype=@p0, csmsurl=@p1", was.csmstype, was.csmsurl).Close();
                bs_sysparasrv.ClearPara();
            }
        }

        static void AssertMessageId(string result)
        {
            // A successful send returns 15 to 25 digits, so gateway error codes such as "-2" fail
            // this check.
            Assert.Matches("^[0-9]{15,25}$", result);
        }

        [Fact]
        public async Task SendGoesThroughTheSoapGateway()
        {
            var app = TestHost.App;
            bs_sysparasrv.ClearPara();
            // The same two-number list is expected to send with a third argument of 2 and to be
            // answered "-2" with 1.
            AssertMessageId(await new Message().SendMessage("13800000001,13800000002", "你好 sms", 2));
            Assert.Equal("-2", await new Message().SendMessage("13800000001,13800000002", "你好", 1));
        }

        [Fact]
        public async Task SendWithEncodeGoesThroughTheSignedHttpSend()
        {
            var app = TestHost.App;
            await Encoded(async () =>
            {
                AssertMessageId(await new Message().SendMessage("13800000003", "你好", 5));
                // The '#', '&' and '=' characters must survive the signed HTTP send intact.
                AssertMessageId(await new Message().SendMessage("13800000003", "单号 #12 & 数量=5", 1));
                // In encode mode the two-number list with argument 2 is refused, unlike the SOAP
                // gateway above.
                Assert.Equal("-2", await new Message().SendMessage("13800000003,13800000004", "你好", 2));
            });
        }

        [Fact]
        public async Task BalanceIsWhatTheGatewayHasLeft()
        {
            var app = TestHost.App;
            bs_sysparasrv.ClearPara();
            var sms = new Message();
            // GetSMSCount returns the balance as a numeric string, and one accepted send must
            // lower it.
            long before = long.Parse(await sms.GetSMSCount());
            AssertMessageId(await sms.SendMessage("13800000004", "balance", 1));
            Assert.True(long.Parse(await sms.GetSMSCount()) < before);
        }

        // Queues a row that sends and one the gateway refuses, runs the batch send, and reads the marks.
        static async Task AssertBatch(Func<Task<string>> send)
        {
            // The bad row holds two numbers in one cmobile, which the gateway answers with "-2".
            string ok = Queue("13800000005", "batch"), bad = Queue("13800000005,13800000006", "batch");
            // The batch send returns an empty string, and both rows end with bsend '1': the
            // refused row is marked as handled too, with the error code kept in cresult.
            Assert.Equal("", await send());
            Assert.Equal("1", Sent(ok)["bsend"]);
            AssertMessageId(Sent(ok)["cresult"].ToString());
            Assert.Equal("1", Sent(bad)["bsend"]);
            Assert.Equal("-2", Sent(bad)["cresult"]);
        }

        [Fact]
        public async Task BatchSendMarksEveryQueuedRowWithItsResult()
        {
            bs_sysparasrv.ClearPara();
            // One open command is shared by both batch runs, in default and then encoded mode, and
            // is closed only at the end.
            var cmd = Run("select 1");
            await AssertBatch(() => new Message().BatchSendMessage(cmd));
            await Encoded(() => AssertBatch(() => new Message().BatchSendMessage(cmd)));
            cmd.Close();
        }

        [Fact]
        public async Task BatchSendWithoutACommandUsesTheSignedSendWhenEncoded()
        {
            var app = TestHost.App;
            await Encoded(() => AssertBatch(() => new Message().BatchSendMessage()));
        }

        static async Task<FocusDBCommand> Operator(string code, string mobile)
        {
            // The row is deleted and reinserted with id equal to copercode so each run starts from
            // a known mobile, and the Redis keys are removed so code counts start from zero.
            var cmd = Run("delete from pb_operator where copercode=@p0; insert into pb_operator (id,copercode,cmobile) values (@p0,@p0,@p1)", code, mobile);
            await RedisCacheHelper.Instance.DeleteAsync("mobilecount_" + code);
            await RedisCacheHelper.Instance.DeleteAsync("login_" + code);
            bs_sysparasrv.ClearPara();
            return cmd;
        }

        [Fact]
        public async Task LoginCodeIsStoredAndSent()
        {
            var cmd = await Operator("sms_op1", "13900000001");
            Assert.Equal("{bsuc:true,msg:''}", await new MobileVlidate().SendValidateCode(cmd, "sms_op1", "13900000001"));
            // The code kept under login_<code> is six digits, and one send leaves msgCount at 1.
            Assert.Matches("^[0-9]{6}$", await RedisCacheHelper.Instance.GetAsync<string>("login_sms_op1"));
            Assert.Equal(1, (await RedisCacheHelper.Instance.GetAsync<MobileLoginMsg>("mobilecount_sms_op1")).msgCount);
            await Encoded(async () => Assert.Equal("{bsuc:true,msg:''}", await new MobileVlidate().SendValidateCode(cmd, "sms_op1", "13900000001")));
            cmd.Close();
        }

        [Fact]
        public async Task LoginCodeRefusesAnotherMobileAnUnknownUserAndReportsGatewayErrors()
        {
            // The stored mobile is a two-number list, which is used below to make the gateway
            // fail.
            var cmd = await Operator("sms_op2", "13900000002,13900000003");
            var v = new MobileVlidate();
            Assert.Equal("{bsuc:false,msg:'当前手机号不存在'}", await v.SendValidateCode(cmd, "sms_op2", "13900000009"));
            Assert.Equal("{bsuc:false,msg:'当前用户不存在'}", await v.SendValidateCode(cmd, "sms_nobody", "13900000002"));
            // When the mobile matches but the gateway answers "-2", the error code is passed back
            // inside the message.
            Assert.Equal("{bsuc:false,msg:'错误码-2'}", await v.SendValidateCode(cmd, "sms_op2", "13900000002,13900000003"));
            cmd.Close();
        }

        [Fact]
        public async Task LoginCodeRefusesMoreThanThreeCodesWithinFifteenMinutes()
        {
            var cmd = await Operator("sms_op3", "13900000004");
            var v = new MobileVlidate();
            // A count of 3 still allows one more code, which raises the count to 4, so the next
            // request is refused.
            await RedisCacheHelper.Instance.SetAsync("mobilecount_sms_op3", new MobileLoginMsg { msgCount = 3 });
            Assert.Equal("{bsuc:true,msg:''}", await v.SendValidateCode(cmd, "sms_op3", "13900000004"));
            Assert.Equal("{bsuc:false,msg:'连续获取验证码超过3次，请15分钟以后再试！'}", await v.SendValidateCode(cmd, "sms_op3", "13900000004"));
            // With loginDate 16 minutes old the 15-minute window has passed, so the send is
            // allowed and the count starts again at 1.
            await RedisCacheHelper.Instance.SetAsync("mobilecount_sms_op3", new MobileLoginMsg { msgCount = 4, loginDate = DateTime.Now.AddMinutes(-16) });
            Assert.Equal("{bsuc:true,msg:''}", await v.SendValidateCode(cmd, "sms_op3", "13900000004"));
            Assert.Equal(1, (await RedisCacheHelper.Instance.GetAsync<MobileLoginMsg>("mobilecount_sms_op3")).msgCount);
            cmd.Close();
        }
    }
}
