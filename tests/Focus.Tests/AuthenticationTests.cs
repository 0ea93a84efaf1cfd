/*
 * Runs the login, token and online-session code against the real database and Redis. Each test
 * first resets its own operator code with Operator, then drives Token or LoginInfo and checks the
 * rows and cache keys they leave behind. Token instances come from a DI scope that lives for one
 * test. Validate passes a token through the TokenValidator registered in the host's JwtBearer
 * options, so it checks the same whitelist and blacklist rows the host would. Tests that change
 * bs_syspara or the shared focus_currentuser key put them back in finally blocks, because other
 * tests read the same values.
 */
using Focus.Authentication;
using Focus.Cache;
using Focus.Common;
using Focus.DataService;
using Focus.DBFactory;
using Focus.Entity;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Focus.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the scope field below belongs to a single
    /// test, and Dispose ends it when that test finishes.
    /// </summary>
    public class AuthenticationTests : IDisposable
    {
        readonly IServiceScope _scope = TestHost.Services.CreateScope();

        /// <summary>
        /// Token is resolved from the container rather than constructed, so it receives whatever
        /// services the host registered for it.
        /// </summary>
        Token NewToken()
        {
            return _scope.ServiceProvider.GetRequiredService<Token>();
        }

        public void Dispose()
        {
            _scope.Dispose();
        }

        /// <summary>A fresh operator row (department and corp rows beside it) with no tokens, sessions or Redis counts.</summary>
        static async Task<FocusDBCommand> Operator(string code)
        {
            // The command is handed back open. Callers either keep it for their own queries or
            // Close it at once.
            var cmd = new FocusDBCommand();
            // Clears every row keyed by this code: the operator, its tokens, its online sessions
            // and its department and corp rows. A rerun of the test therefore starts from nothing.
            // The department and corp rows reuse the operator code as their id.
            await cmd.ExecuteSqlAsync("delete from pb_operator where copercode=@c; delete from bs_whitetoken where copercode=@c; delete from bs_blacktoken where copercode=@c; delete from bs_loginuser where cusercode=@c; delete from oa_department where id=@c; delete from oa_corp where id=@c", new { c = code });
            // Codes are derived from the operator code with fixed prefixes. For "auth_tok" the
            // name is "N auth_tok", the department code is "Dauth_tok" and the corp code is
            // "Cauth_tok". Later assertions on UserInfo fields depend on these prefixes.
            await cmd.InsertAsync(new PB_Operator { id = code, copercode = code, copername = "N " + code, cdepcode = "D" + code, ccorpcode = "C" + code });
            await cmd.InsertAsync(new oa_department { id = code, cdepcode = "D" + code });
            await cmd.InsertAsync(new oa_corp { id = code, ccorpcode = "C" + code });
            // Removes the Redis failed-login counter for this operator, so lockout counting starts
            // from zero.
            await RedisCacheHelper.Instance.DeleteAsync("loginerror_" + code);
            return cmd;
        }

        ClaimsPrincipal Validate(string token)
        {
            // Takes the options configured for the JwtBearer scheme, including the
            // TokenValidationParameters the validator needs.
            var options = TestHost.Services.GetRequiredService<IOptionsMonitor<JwtBearerOptions>>().Get(JwtBearerDefaults.AuthenticationScheme);
#pragma warning disable CS0618
            // SecurityTokenValidators is marked obsolete, which is why the warning is suppressed
            // around it. Single makes the test fail unless exactly one TokenValidator is
            // registered.
            var validator = options.SecurityTokenValidators.OfType<TokenValidator>().Single();
#pragma warning restore CS0618
            // Only the returned principal, or the exception thrown, is used. The validated token
            // itself is discarded.
            return validator.ValidateToken(token, options.TokenValidationParameters, out SecurityToken validated);
        }

        [Fact]
        public async Task LoginRefusesAnEmptyNameAndStopsAtTheLicence()
        {
            (await Operator("auth_login")).Close();
            var token = NewToken();
            // An empty user name is refused before any lookup. Login reports it as code -1001, and
            // Login1 reports the same case as a message.
            Assert.Equal("-1001", (await token.Login("", "pwd", "", "127.0.0.1")).ErrorCode);
            Assert.Equal("userName is empty", (await token.Login1(true, "", "pwd", "", "127.0.0.1")).msg);
            // A real operator name gets past the name check and stops at the licence check. The
            // result carries the licence message, the ExceptionError code and an empty token.
            var ret = await token.Login("auth_login", "pwd", "", "127.0.0.1");
            Assert.Equal("软件未注册", ret.Msg);
            Assert.Equal(((int)ResultMsgCode.ExceptionError).ToString(), ret.ErrorCode);
            Assert.Equal("", ret.Token);
            // A refused login must not leave a whitelist token behind.
            Assert.Empty(new bs_whitetokensrv().Search("copercode=@c", new { c = "auth_login" }));
        }

        [Fact]
        public async Task FailedLoginsCountInRedisAndLockTheOperatorPastTheLimit()
        {
            var cmd = await Operator("auth_lock");
            var token = NewToken();
            var cache = RedisCacheHelper.Instance;
            // An empty where clause reads the single bs_syspara row. It is kept so the finally
            // block can restore both settings.
            var saved = await cmd.QueryFirstAsync<bs_syspara>("", new { });
            try
            {
                // With bpwdcheck "0", a failed login leaves no loginerror_ counter in Redis at
                // all.
                await cmd.ExecuteSqlAsync("update bs_syspara set bpwdcheck=@b, ipwdcount=@n", new { b = "0", n = 2 });
                // ClearPara drops the cached parameters so that the update just made is actually
                // read.
                bs_sysparasrv.ClearPara();
                Assert.Equal("软件未注册", (await token.Login1(false, "auth_lock", "pwd", "", "127.0.0.1")).msg);
                Assert.Null(await cache.GetAsync<string>("loginerror_auth_lock"));

                await cmd.ExecuteSqlAsync("update bs_syspara set bpwdcheck=@b, ipwdcount=@n", new { b = "1", n = 2 });
                bs_sysparasrv.ClearPara();
                // With checking on and ipwdcount 2, the counter reads 1, 2 and 3 after three
                // failures, yet the operator is still unlocked. The fourth attempt reports the
                // lock message and sets bislock to "1".
                for (int i = 1; i <= 3; i++)
                {
                    Assert.Equal("软件未注册", (await token.Login1(false, "auth_lock", "pwd", "", "127.0.0.1")).msg);
                    Assert.Equal(i.ToString(), await cache.GetAsync<string>("loginerror_auth_lock"));
                }
                Assert.NotEqual("1", (await cmd.QueryFirstAsync<PB_Operator>("copercode=@c", new { c = "auth_lock" })).bislock);
                var ret = await token.Login1(false, "auth_lock", "pwd", "", "127.0.0.1");
                Assert.False(ret.bsuc);
                Assert.Equal("登陆失败，用户被锁定", ret.msg);
                Assert.Equal("1", (await cmd.QueryFirstAsync<PB_Operator>("copercode=@c", new { c = "auth_lock" })).bislock);
            }
            finally
            {
                // Restores the saved settings, then clears the parameter cache again so later
                // tests see the original values.
                await cmd.ExecuteSqlAsync("update bs_syspara set bpwdcheck=@b, ipwdcount=@n", new { b = saved.bpwdcheck, n = saved.ipwdcount });
                bs_sysparasrv.ClearPara();
                cmd.Close();
            }
        }

        [Fact]
        public async Task CreateTokenBlacklistsTheEarlierTokensAndStoresTheNewOne()
        {
            var cmd = await Operator("auth_tok");
            var token = NewToken();
            // The two tokens are issued one after the other for the same operator. The second call
            // must move the first into the blacklist.
            string first = (await token.CreateToken("auth_tok", "2024-05-01")).Token;
            string second = (await token.CreateToken("auth_tok", "2024-05-01")).Token;

            var black = await cmd.QueryAsync<bs_blacktoken>("copercode=@c", new { c = "auth_tok" });
            Assert.Equal(new[] { first }, black.Select(a => a.ctoken).ToArray());
            // Both lists store cflag as the MD5 of the token text.
            Assert.Equal(Md5Helper.CreateMd5Str(first), black[0].cflag);
            var white = await cmd.QueryAsync<bs_whitetoken>("copercode=@c", new { c = "auth_tok" });
            Assert.Equal(new[] { second }, white.Select(a => a.ctoken).ToArray());
            Assert.Equal(Md5Helper.CreateMd5Str(second), white[0].cflag);
            // The whitelist date is stored as yyyyMMdd for the current day, not as the login date
            // passed in.
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), white[0].ddate);

            // The token string is an AES-encrypted JWT. Decrypting it yields a JWT whose "login"
            // claim holds the UserInfo as JSON.
            var jwt = new JwtSecurityTokenHandler().ReadJwtToken(AESCryptoHelper.Decrypt(second));
            var user = Newtonsoft.Json.JsonConvert.DeserializeObject<UserInfo>(jwt.Claims.First(a => a.Type == "login").Value);
            // UserCode, the name, DepCode and CorpCode follow Operator's prefixes. DepId and
            // CorpId are the row ids, which equal the operator code.
            Assert.Equal(new[] { "auth_tok", "N auth_tok", "Dauth_tok", "auth_tok", "Cauth_tok", "auth_tok" }, new[] { user.UserCode, user.UserName, user.DepCode, user.DepId, user.CorpCode, user.CorpId });
            Assert.Equal(new DateTime(2024, 5, 1), user.LoginDate);
            cmd.Close();
        }

        [Fact]
        public async Task ValidatorAcceptsAFreshTokenAndRefusesABlacklistedOne()
        {
            (await Operator("auth_val")).Close();
            var token = NewToken();
            // An empty login date is accepted here. The older token exists only so it can be
            // blacklisted by the next call.
            string old = (await token.CreateToken("auth_val", "")).Token;
            string fresh = (await token.CreateToken("auth_val", "")).Token;
            var principal = Validate(fresh);
            // Identity.Name comes from the operator name, and the NameIdentifier claim comes from
            // the operator code.
            Assert.Equal("N auth_val", principal.Identity.Name);
            Assert.Equal("auth_val", principal.FindFirst(ClaimTypes.NameIdentifier).Value);
            // A blacklisted token is refused with a plain Exception whose message is "401", not
            // with a SecurityTokenException.
            Assert.Equal("401", Assert.Throws<Exception>(() => Validate(old)).Message);
            // More requests through the host's own authentication than the connection pool holds.
            for (int i = 0; i < 120; i++)
            {
                // Each pass builds its own scope and HttpContext, as a server request would, and
                // sends the fresh token as a Bearer header through the scheme's handler.
                using var request = TestHost.Services.CreateScope();
                var http = new DefaultHttpContext { RequestServices = request.ServiceProvider };
                http.Request.Headers.Authorization = "Bearer " + fresh;
                Assert.True((await http.AuthenticateAsync(JwtBearerDefaults.AuthenticationScheme)).Succeeded);
            }
        }

        [Fact]
        public async Task BlacklistPurgesByTheStoredDateFormAndCountsTheDeletedRows()
        {
            var cmd = await Operator("auth_purge");
            // Four dates in yyyyMMdd form: two fixed old ones, one from two days ago, and today.
            string earlier = DateTime.Now.AddDays(-2).ToString("yyyyMMdd"), today = DateTime.Now.ToString("yyyyMMdd");
            foreach (string d in new[] { "19990101", "19990102", earlier, today })
            {
                await cmd.InsertAsync(new bs_blacktoken { id = Guid.NewGuid().ToString(), copercode = "auth_purge", ctoken = d, cflag = d, ddate = d });
            }
            var srv = new bs_blacktokensrv();
            // BatchDeleteAsync returns the number of rows it deleted. Here the two dates that sort
            // before the cutoff string are removed, so the count is 2.
            Assert.Equal(2, await srv.BatchDeleteAsync("19990103"));
            // DeleteHistoryAsync then removes the row from two days ago but keeps today's, so its
            // cut falls between those two dates.
            await srv.DeleteHistoryAsync();
            srv.Close();
            Assert.Equal(new[] { today }, (await cmd.QueryAsync<bs_blacktoken>("copercode=@c", new { c = "auth_purge" })).Select(a => a.ddate).ToArray());
            cmd.Close();
        }

        [Fact]
        public async Task RefreshTokenGivesANewValidTokenAndRetiresTheOld()
        {
            (await Operator("auth_ref")).Close();
            var token = NewToken();
            string old = (await token.CreateToken("auth_ref", "")).Token;
            // RereshToken (sic) is synchronous and returns the new token string. An empty string
            // would mean no token was issued.
            string renewed = token.RereshToken("auth_ref");
            Assert.NotEqual("", renewed);
            Assert.Equal("auth_ref", Validate(renewed).FindFirst(ClaimTypes.NameIdentifier).Value);
            // Renewing the token also blacklists the one issued before it.
            Assert.Equal("401", Assert.Throws<Exception>(() => Validate(old)).Message);
        }

        [Fact]
        public async Task CurrentUserTakesTheCorpOverridesAndTheOutFlagFromRedis()
        {
            (await Operator("auth_cur")).Close();
            var cache = RedisCacheHelper.Instance;
            var principal = Validate((await NewToken().CreateToken("auth_cur", "")).Token);
            // Empty Redis overrides are ignored. CorpCode falls back to the token's "Cauth_cur",
            // and CorpName stays null.
            await cache.SetAsync<string>("mycorpcode_auth_cur", "");
            await cache.SetAsync<string>("mycorpname_auth_cur", "");
            var user = await LoginInfo.CurrentLoginInfo(principal);
            Assert.Equal("Cauth_cur", user.CorpCode);
            Assert.Null(user.CorpName);
            // Non-empty values under the mycorpcode_ and mycorpname_ keys replace the corp fields
            // taken from the token.
            await cache.SetAsync<string>("mycorpcode_auth_cur", "C2");
            await cache.SetAsync<string>("mycorpname_auth_cur", "Corp 2");
            user = await LoginInfo.CurrentLoginInfo(principal);
            Assert.Equal(new[] { "auth_cur", "C2", "Corp 2" }, new[] { user.UserCode, user.CorpCode, user.CorpName });
            // A principal with no claims yields null rather than throwing.
            Assert.Null(await LoginInfo.CurrentLoginInfo(new ClaimsPrincipal(new ClaimsIdentity())));

            user.SessionID = "s1";
            // focus_currentuser holds the list of online sessions. CheckAvalible returns the IsOut
            // flag of the entry whose user code and session match.
            await cache.SetAsync("focus_currentuser", new List<UserInfo> { new UserInfo { UserCode = "auth_cur", SessionID = "s1", IsOut = "1" }, new UserInfo { UserCode = "auth_cur", SessionID = "s2" } });
            try
            {
                // s1 carries IsOut "1". s2 has the flag unset and s3 is not in the list, and both
                // of those give "".
                Assert.Equal("1", await LoginInfo.CheckAvalible(user));
                user.SessionID = "s2";
                Assert.Equal("", await LoginInfo.CheckAvalible(user));
                user.SessionID = "s3";
                Assert.Equal("", await LoginInfo.CheckAvalible(user));
            }
            finally
            {
                // The key is shared by every user, so it is removed even when an assertion fails.
                await cache.DeleteAsync("focus_currentuser");
            }
        }

        [Fact]
        public async Task OnlineUserIsAddedAndRemoved()
        {
            var cmd = await Operator("auth_on");
            var info = new LoginInfo();
            var user = new UserInfo { UserCode = "auth_on", SessionID = "s1" };
            // AddUser returns "" on success. It writes one bs_loginuser row carrying the session
            // id and the IP.
            Assert.Equal("", await info.AddUser(cmd, user, "127.0.0.1"));
            var rows = await cmd.QueryAsync<bs_loginuser>("cusercode=@c", new { c = "auth_on" });
            Assert.Equal(new[] { "s1:127.0.0.1" }, rows.Select(a => a.csessionid + ":" + a.cip).ToArray());
            await info.RemoveUser(cmd, user);
            // Removing a null user must not throw or touch the operator's row.
            await info.RemoveUser(cmd, null);
            Assert.Empty(await cmd.QueryAsync<bs_loginuser>("cusercode=@c", new { c = "auth_on" }));
            cmd.Close();
        }

        [Fact]
        public async Task AddUserKeepsOneSessionAndRefreshesOnlyAKnownOne()
        {
            var cmd = await Operator("auth_ses");
            var info = new LoginInfo();
            Func<string, UserInfo> session = s => new UserInfo { UserCode = "auth_ses", SessionID = s };
            // Joins the operator's session ids, ordered by csessionid, so the assertions can
            // compare a single string.
            Func<Task<string>> sessions = async () => string.Join(",", (await cmd.QueryAsync<bs_loginuser>("cusercode=@c", new { c = "auth_ses" }, null, false, "csessionid")).Select(a => a.csessionid));
            // With the last argument true, an unknown session is not added. AddUser returns "1"
            // and writes nothing.
            Assert.Equal("1", await info.AddUser(cmd, session("s1"), "", true));
            Assert.Equal("", await sessions());
            await info.AddUser(cmd, session("s1"));
            // Adding s2 after s1 leaves only s2, so one operator keeps a single session row.
            await info.AddUser(cmd, session("s2"));
            Assert.Equal("s2", await sessions());
            Assert.Equal("1", await info.AddUser(cmd, session("s1"), "", true));
            // Inserts s3 directly, then ages every row of this operator to an old timestamp.
            await cmd.InsertAsync(new bs_loginuser { id = Guid.NewGuid().ToString(), cusercode = "auth_ses", csessionid = "s3", ddate = "2000-01-01 00:00:00" });
            await cmd.ExecuteSqlAsync("update bs_loginuser set ddate=@d where cusercode=@c", new { d = "2000-01-01 00:00:00", c = "auth_ses" });
            Assert.Equal("s2,s3", await sessions());
            // Refreshing the known session s2 returns "". Afterwards only the s2 row remains, and
            // its ddate is rewritten to today in yyyy-MM-dd form.
            Assert.Equal("", await info.AddUser(cmd, session("s2"), "", true));
            var rows = await cmd.QueryAsync<bs_loginuser>("cusercode=@c", new { c = "auth_ses" });
            Assert.Equal("s2", rows.Single().csessionid);
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), rows[0].ddate.Substring(0, 10));
            cmd.Close();
        }

        [Fact]
        public async Task UserInfoIsReadFromTheOperatorWithIdsOnlyInTheAsyncForm()
        {
            (await Operator("auth_info")).Close();
            var info = new LoginInfo();
            // The async form fills DepId and CorpId from the department and corp rows and parses
            // the login date given.
            var user = await info.GetUserInfo("auth_info", "2024-05-01");
            Assert.Equal(new[] { "N auth_info", "auth_info", "auth_info" }, new[] { user.UserName, user.DepId, user.CorpId });
            Assert.Equal(new DateTime(2024, 5, 1), user.LoginDate);
            // An empty date string falls back to today.
            Assert.Equal(DateTime.Today, (await info.GetUserInfo("auth_info", "")).LoginDate.Date);
            // The synchronous form fills the department and corp codes but leaves DepId and CorpId
            // null.
            var user1 = info.GetUserInfo1("auth_info", "2024-05-01");
            Assert.Equal(new[] { "N auth_info", "Dauth_info", "Cauth_info", null, null }, new[] { user1.UserName, user1.DepCode, user1.CorpCode, user1.DepId, user1.CorpId });
            Assert.Equal(new DateTime(2024, 5, 1), user1.LoginDate);
        }

        [Fact]
        public void RsaDecryptsWhatItsKeyPairEncrypted()
        {
            // Both key sizes are tried. The key is passed as a base64 PKCS#1 private key, and the
            // text is encrypted with PKCS#1 padding, including non-ASCII characters.
            foreach (int bits in new[] { 1024, 2048 })
            {
                using (var rsa = RSA.Create(bits))
                {
                    string key = Convert.ToBase64String(rsa.ExportRSAPrivateKey());
                    string cipher = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("机密 text"), RSAEncryptionPadding.Pkcs1));
                    Assert.Equal("机密 text", new RSACryptoService(key).Decrypt(cipher));
                }
            }
            // With an empty key no provider is built, and Decrypt throws an Exception with this
            // exact message.
            Assert.Equal("_privateKeyRsaProvider is null", Assert.Throws<Exception>(() => new RSACryptoService("").Decrypt("AA==")).Message);
        }
    }
}
