/*
 * Authenticates operators and issues AES-encrypted JWTs. Login and Login1 both hand the credential
 * check to CheckLogin, which works through its gates in a set order. That order is: license and
 * MAC, optional plug-in login, operator lookup, lock flag, optional LDAP bind, group and inner-IP
 * rules, password expiry, then the password or jwtpwd comparison and an optional SMS step. On
 * success, CreateToken moves the user's white-listed tokens to the black list that TokenValidator
 * consults, signs a new JWT carrying the serialized UserInfo, encrypts it and records it. Failures
 * are counted in Redis under loginerror_ (Login1) and login_count_ (CheckLogin), and either count
 * can lock the operator row.
 */
using Focus.Cache;
using Focus.Common;
using Focus.DataService;
using Focus.DBFactory;
using Focus.Entity;
using Focus.Logger;
using Focus.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.Data;

using System;

using System.Security.Claims;
using System.Text;
using System.IdentityModel.Tokens.Jwt;


using System.Collections.Generic;

using System.Net.NetworkInformation;
using System.IO;
using Focus.SMS;
using System.Security.Cryptography;

using System.Threading.Tasks;

using System.DirectoryServices;

namespace Focus.Authentication
{
    /// <summary>
    /// Returned by Login and CreateToken. On failure ErrorCode holds -1001 or a ResultMsgCode
    /// number as text; on success ErrorCode and Msg are empty strings and Token holds the encrypted
    /// JWT.
    /// </summary>
    public class TokenResult
    {
        /// <summary>
        /// 授权token
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// 编码
        /// </summary>
        public string ErrorCode { get; set; }
        /// <summary>
        /// 消息提示
        /// </summary>
        public string Msg { get; set; }
    }

    public class Token
    {
        /// <summary>
        /// Supplies Secret, Issuer, Audience and AccessExpiration to CreateToken.
        /// </summary>
        private IOptions<AuthOptions> _options;

        private ILogger<Token> _logger;

        /// <summary>
        /// Read by CheckLogin for the License and CorpName settings.
        /// </summary>
        private IConfiguration _configuration;

        public Token(
            IOptions<AuthOptions> options, ILogger<Token> logger, IConfiguration configuration)
        {
            _options = options;
            _logger = logger;
            _configuration = configuration;
        }
        /// <summary>
        /// 获取token
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="logindate"></param>
        /// <param name="strip"></param>
        /// <returns></returns>
        public async Task<TokenResult> Login(string userName, string password, string logindate, string strip)
        {
            // Rejects a null or empty name before any cache or database work; Token is left unset
            // here, unlike the CheckLogin failure path below, which sets it to an empty string.
            if (string.IsNullOrEmpty(userName))
            {
                return new TokenResult()
                {
                    ErrorCode = "-1001",
                    Msg = "userName is empty"
                };
            }

            // The password is also passed as jwtpwd, so either the normal password or the
            // operator's stored cjwtpwd is accepted. Unlike Login1, this path neither reads nor
            // writes the loginerror_ counter.
            ResultMsg ret = await CheckLogin(userName, password, strip, jwtpwd: password);
            if (!ret.bsuc)
            {
                // The enum is cast to int so ErrorCode carries its number as text; branches that
                // never set code, such as the license failures, give "0".
                return new TokenResult()
                {
                    ErrorCode = ((int)ret.code).ToString(),
                    Msg = ret.msg,
                    Token = ""
                };
            }

            // logindate is passed through to LoginInfo.GetUserInfo, whose result is embedded in
            // the token's login claim.
            return await CreateToken(userName, logindate);
        }

        /// <summary>
        /// 获取token
        /// </summary>
        /// <param name="istoken"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="logindate"></param>
        /// <param name="strip"></param>
        /// <param name="loginmobile"></param>
        /// <param name="validatecode"></param>
        /// <param name="openid"></param>
        /// <param name="usrtype"></param>
        /// <param name="cid"></param>
        /// <param name="logo"></param>
        /// <param name="jwtpwd"></param>
        /// <returns></returns>
        public async Task<ResultMsg> Login1(bool istoken, string userName, string password, string logindate, string strip, string loginmobile = "0", string validatecode = "", string openid = "", string usrtype = "", string cid = "", string logo = "", string jwtpwd = "")
        {
            if (string.IsNullOrEmpty(userName))
            {
                return new ResultMsg()
                {
                    bsuc = false,
                    msg = "userName is empty"
                };
            }


            // Holds the failure count written below after failed attempts, each write carrying a
            // 10-minute TimeSpan; null means no recorded failure.
            string logincount = await RedisCacheHelper.Instance.GetAsync<string>("loginerror_" + userName);
            if (logincount != null)
            {
                // Strict greater-than against ipwdcount. Example with ipwdcount 5: after six
                // recorded failures the next attempt is refused here and the operator is locked.
                // This test does not look at bpwdcheck.
                if (Convert.ToInt32(logincount) > Convert.ToInt32(bs_sysparasrv.ParaData.ipwdcount))
                {
                    pb_operatorsrv opersrv = new pb_operatorsrv();
                    // Uses the same code-or-AD-code match as CheckLogin's first search and writes
                    // bislock only when it is not already "1", so repeated refused attempts do not
                    // rewrite the row.
                    List<PB_Operator> arroper = await opersrv.SearchAsync("(copercode = @opercode or cadcode = @opercode)", new { opercode = userName });
                    if (arroper.Count > 0 && arroper[0].bislock != "1")
                    {
                        arroper[0].bislock = "1";
                        await opersrv.UpdateAsync(arroper[0]);
                    }

                    // Returns before CheckLogin runs, so even a correct password is refused while
                    // the counter stays above the limit; code is left at its default.
                    return new ResultMsg()
                    {
                        bsuc = false,
                        msg = "登陆失败，用户被锁定"
                    };
                }
            }
            ResultMsg ret = await CheckLogin(userName, password, strip, loginmobile, validatecode, openid, usrtype, cid, logo, jwtpwd);
            if (ret.bsuc)
            {
                // Clears this user's cached corporation code and name on every successful login.
                await RedisCacheHelper.Instance.SetAsync<string>("mycorpcode_" + userName, "");
                await RedisCacheHelper.Instance.SetAsync<string>("mycorpname_" + userName, "");
                // With istoken false only the check result is returned; with true the encrypted
                // token string goes into data and CreateToken's ErrorCode is not inspected.
                if (istoken)
                {
                    TokenResult token = await CreateToken(userName, logindate);
                    ret.data = token.Token;
                }
            }
            else
            {
                
                // Failures are counted only when the bpwdcheck system parameter is "1".
                if (bs_sysparasrv.ParaData.bpwdcheck == "1")
                {
                    if (logincount==null || logincount=="")
                    {
                        await RedisCacheHelper.Instance.SetAsync<string>("loginerror_" + userName, "1", new TimeSpan(0, 10, 0));
                    }
                    else
                    {
                        // Example: after the first failure the key holds 1; the next failure reads
                        // it back and writes 2, again with a 10-minute span.
                        await RedisCacheHelper.Instance.SetAsync<int>("loginerror_" + userName, Convert.ToInt32(logincount) + 1, new TimeSpan(0, 10, 0));
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// 创建令牌
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="loginDate"></param>
        /// <returns></returns>
        public async Task<TokenResult> CreateToken(string userName, string loginDate)
        {
            // Both services are closed in finally even when a step throws. srv.cmd is also lent to
            // GetUserInfo, so srv must stay open until the new token is inserted.
            bs_whitetokensrv srv = new bs_whitetokensrv();
            bs_blacktokensrv blacksrv = new bs_blacktokensrv();
            try
            {
                // DeleteHistoryAsync runs first on each token creation, before this user's tokens
                // are added to the black list.
                await blacksrv.DeleteHistoryAsync();
                // Every white-listed token of this user is read before BatchDeleteAsync removes
                // them, then copied into the black list with fresh ids. As a result, each new
                // token revokes the user's earlier ones.
                var tokenlist = await srv.SearchAsync("copercode=@username", new { username = userName });
                await srv.BatchDeleteAsync(userName);
                List<bs_blacktoken> list = new List<bs_blacktoken>();
                for (int i = 0; i < tokenlist.Count; i++)
                {
                    bs_whitetoken item = tokenlist[i];
                    bs_blacktoken tk = new bs_blacktoken();
                    // cflag is copied unchanged because TokenValidator looks up the black list by
                    // the MD5 of the incoming encrypted token, which is exactly this flag.
                    tk.cflag = item.cflag;
                    tk.copercode = item.copercode;
                    tk.ctoken = item.ctoken;
                    tk.ddate = item.ddate;
                    tk.id = Guid.NewGuid().ToString();
                    list.Add(tk);
                }

                await blacksrv.BatchInsertAsync(list);
                AuthOptions authOptions = _options.Value;
                string token = string.Empty;

                //全局用户信息
                LoginInfo login = new LoginInfo();
                // GetUserInfo runs on the white-list service's command. Its UserName and UserCode
                // become the name claims, and the whole object is serialized into the login claim.
                UserInfo userInfo = await login.GetUserInfo(userName, loginDate, srv.cmd);
                //用户标识
                var claims = new[] {
               new Claim(ClaimTypes.Name, userInfo.UserName),
               new Claim(ClaimTypes.NameIdentifier, userInfo.UserCode),
               new Claim("login", Newtonsoft.Json.JsonConvert.SerializeObject(userInfo)),
            };
                var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(authOptions.Secret));
                var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
                // Expiry is now plus AccessExpiration minutes; for example, 30 makes the token
                // valid for half an hour from creation.
                var jwtToken = new JwtSecurityToken(authOptions.Issuer, authOptions.Audience, claims, expires: DateTime.Now.AddMinutes(authOptions.AccessExpiration), signingCredentials: credentials);
                // Clients receive only the AES-encrypted compact JWT; TokenValidator decrypts it
                // before the standard validation.
                token = AESCryptoHelper.Encrypt(new JwtSecurityTokenHandler().WriteToken(jwtToken));
                //写token日志
                bs_whitetoken entity = new bs_whitetoken();
                entity.id = Guid.NewGuid().ToString();
                entity.ctoken = token;
                // The flag is the MD5 of the encrypted token, the value TokenValidator hashes and
                // searches for.
                entity.cflag = Md5Helper.CreateMd5Str(entity.ctoken);
                entity.ddate = DateTime.Now.ToString("yyyyMMdd"); //客户端yyyyMMdd格式
                entity.copercode = userName;
                await srv.InsertAsync(entity);
                return new TokenResult()
                {
                    ErrorCode = "",
                    Msg = "",
                    Token = token
                };
            }
            finally
            {
                srv.Close();
                blacksrv.Close();
            }
        }

        /// <summary>
        /// 刷新token
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public string RereshToken(string username)
        {
            // Blocks on the async CreateToken through Task.Run(...).Result, using today's short
            // date in the current culture as the login date. Any failure surfaces as an
            // AggregateException from Result.
            return Task.Run(() => CreateToken(username, DateTime.Now.ToShortDateString())).Result.Token;
        }

        /// <summary>
        /// 检查登录
        /// </summary>
        /// <param name="opercode"></param>
        /// <param name="password"></param>
        /// <param name="strip"></param>
        /// <param name="loginmobile"></param>
        /// <param name="validatecode"></param>
        /// <param name="openid"></param>
        /// <param name="usrtype"></param>
        /// <param name="cid"></param>
        /// <param name="logo"></param>
        /// <param name="jwtpwd"></param>
        /// <returns></returns>
        public async Task<ResultMsg> CheckLogin(string opercode, string password, string strip, string loginmobile = "0", string validatecode = "", string openid = "", string usrtype = "", string cid = "", string logo = "", string jwtpwd = "")
        {
            var result = new ResultMsg();
            // Defaults to "0". Later branches set "1" for logged in, "2" for an expired password
            // (with bsuc true) and "3" when an SMS code has been sent.
            result.result = "0";
            RedisCacheHelper cache = RedisCacheHelper.Instance;
            // Closed in the outer finally. Its cmd is reused for the user count, group, IP and
            // operator queries and is passed on to MobileVlidate.
            var opersrv = new pb_operatorsrv();
            try
            {
                //1.检测mAC地址
                try
                {
                    RegManager cm = new RegManager();

                    string license = _configuration.GetSection("License").Value;

                    string corpname = _configuration.GetSection("CorpName").Value;

                    // getRegInfo runs before license and corpname are checked for null; any
                    // exception it raises becomes an ExceptionError result in the catch below.
                    string[] arrinfo = cm.getRegInfo(AppHttpContext.AppRootPath, license, corpname);
                    if (license == null || corpname == null)
                    {
                        result.bsuc = false;
                        result.msg = "软件未授权";
                        return result;
                    }

                    // Positions used below: 0 is the registered MAC, 3 the end date, and the
                    // optional 4 and 5 are the user limit and the path hash. Fewer than four parts
                    // are rejected.
                    if (arrinfo.Length < 4)
                    {
                        result.bsuc = false;
                        result.msg = "授权无效";
                        return result;
                    }
                    string strmac = arrinfo[0];
                    string strregdate = arrinfo[2];
                    string strenddate = arrinfo[3];
                    string strregpath = "";
                    //站点md5

                    if (arrinfo.Length > 5)
                    {
                        strregpath = arrinfo[5];
                    }

                    List<string> arrmac = RegManager.GetActiveMacAddress();
                    bool bregpath = true;
                    // The registered path value must equal the MD5 of the app root path
                    // concatenated with the MD5 of LicenseOptionManager.Version. When position 5
                    // is absent, strregpath stays empty for this comparison.
                    bregpath = strregpath == Md5Helper.CreateMd5Str(AppHttpContext.AppRootPath) + Md5Helper.CreateMd5Str(LicenseOptionManager.Version);

                    bool bsuc = false;
                    if (bregpath)
                    {
                        // Active MACs are compared after dashes become colons, so AA-BB-… matches
                        // a registered AA:BB:…. The string comparison is case-sensitive.
                        string strMac1 = arrmac.Find(a => a.Replace("-", ":") == strmac);
                        if (strMac1 != null)
                        {
                            bsuc = true;
                        }
                    }
                    if (!bsuc)
                    {
                        // Logs the machine's MAC list next to the registered MAC so a mismatch can
                        // be diagnosed.
                        log4net.ILog log = LoggerManager.GetLogger<Token>();
                        log.Error("MAC地址" + Newtonsoft.Json.JsonConvert.SerializeObject(arrmac) + ",注册地址" + strmac);
                        result.bsuc = false;
                        result.msg = "软件未授权";
                        return result;
                    }
                    // 1000 is reported in days when the license has no end date.
                    int idays = 1000;
                    if (strenddate != "")
                    {
                        DateTime dedate = Convert.ToDateTime(strenddate);
                        // Days left are counted from today's midnight, but the expiry test
                        // compares with the current time. An end date of today therefore gives
                        // idays 0 and is refused as soon as the day has begun.
                        idays = (dedate - Convert.ToDateTime(DateTime.Now.ToShortDateString())).Days;
                        if (dedate < DateTime.Now)
                        {
                            result.bsuc = false;
                            result.msg = "超过软件试用期";
                            return result;
                        }
                    }

                    // When position 4 is missing the limit stays 0, so a count of one or more
                    // inner users is refused.
                    string strMax = "0";
                    if (arrinfo.Length > 4)
                    {
                        strMax = arrinfo[4];
                    }
                    // Counts operators whose bisout is not 是, with null taken as 否, and compares
                    // that count with the licensed maximum.
                    opersrv.cmd.CommandText = "select count(1) as icount from " + opersrv.cmd.TablePre + "pb_operator where isnull(bisout,'否')!='是'";
                    DataTable dtusers = opersrv.cmd.ReturnDataSet().Tables[0];

                    if (Convert.ToInt32(strMax) < Convert.ToInt32(dtusers.Rows[0]["icount"]))
                    {
                        result.msg = "注册数已饱和";
                        result.bsuc = false;
                        return result;
                    }
                    FocusOptions.CorpName = corpname;//授权的时候写死了corpname
                    result.days = idays.ToString();
                    //判断是否有单点登陆的dll
                    string logininfo = await RedisCacheHelper.Instance.GetAsync<string>("sys_loginplug");
                    if (!string.IsNullOrEmpty(logininfo))
                    {
                        string[] arrtmp = logininfo.Split(',');
                        if (arrtmp.Length == 2)
                        {
                            string dllpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arrtmp[1].Trim());
                            System.Type type = FocusTypeFactory.GetType(dllpath, arrtmp[0].Trim());
                            ILogin loginobj = (ILogin)Activator.CreateInstance(type);
                            bool isSuccess = loginobj.DoLogin(opercode, password);
                            if (!isSuccess)
                            {
                                result.bsuc = false;

                                result.msg = "用户或密码不正确";

                                result.code = ResultMsgCode.NoUser;
                                return result;
                            }
                            else
                            {
                                result.bsuc = true;
                                result.code = ResultMsgCode.OK;
                                result.result = "1";
                                // Info here is the AES of the lowercase MD5 of the raw password,
                                // whereas the normal path uses SHA-1 of the normalized stored
                                // password.
                                result.Info = AESCryptoHelper.Encrypt(Md5Helper.CreateMd5Str(password).ToLower());
                                result.msg = "";
                                await RedisCacheHelper.Instance.DeleteAsync("loginerror_" + opercode);
                                return result;

                            }
                        }
                    }

                    int ipwddays = 2000;
                    var authtype = LicenseOptionManager.AuthType;
                    //检测登陆频率
                    var key = "login_count_" + opercode;
                    // login_count_ counts attempts that reach this point. It is raised before the
                    // password is checked and deleted only on success, so the lockout test further
                    // down effectively counts wrong passwords since the last success. A read of 0
                    // starts it at 1.
                    if (await cache.GetAsync<int>(key) == 0)
                    {
                        await cache.SetAsync<int>(key, 1);
                    }
                    else
                    {
                        var itmp = await cache.GetAsync<int>(key);
                        await cache.SetAsync<int>(key, itmp + 1);
                    }

                    // Used only for the admin comparison below; the searches themselves pass
                    // opercode as a parameter.
                    string strOperCode = opercode.Replace("'", "''");
                    // usrtype "outer" keeps only operators with bisout 是, an empty usrtype (the
                    // default) removes the filter, and any other value keeps only the rest.
                    string strWhere = " and isnull(bisout,'否')!='是'";
                    if (usrtype == "outer")
                    {
                        strWhere = " and isnull(bisout,'否')='是'";
                    }
                    else if (usrtype == "")
                    {
                        strWhere = "";
                    }
                    // Lookup order is operator or AD code, then mobile, then email; the first row
                    // of the first non-empty search is used.
                    List<PB_Operator> arroper = await opersrv.SearchAsync("(copercode = @opercode or cadcode = @opercode) " + strWhere, new { opercode = opercode });
                    if (arroper.Count == 0)
                    {
                        //邮箱和手机号也能登录
                        arroper = await opersrv.SearchAsync(" cmobile = @opercode  " + strWhere, new { opercode = opercode });
                        if (arroper.Count == 0)
                        {
                            //邮箱和手机号也能登录
                            arroper = await opersrv.SearchAsync(" cemail = @opercode  " + strWhere, new { opercode = opercode });
                            
                        }
                    }
                    if (arroper.Count == 0)
                    {
                        result.bsuc = false;
                        result.msg = "用户或密码不正确";
                        result.code = ResultMsgCode.NoUser;
                        return result;
                    }
                    var operentiry = arroper[0];
                    // A null stored password becomes empty so the length checks below do not
                    // throw.
                    operentiry.cOperPwd = (operentiry.cOperPwd == null) ? "" : operentiry.cOperPwd;
                    string strAdCode = operentiry.cadcode;

                    if (operentiry.bislock == "1")
                    {
                        result.bsuc = false;
                        result.code = ResultMsgCode.AccountLock;
                        result.msg = "账户被锁定";
                        return result;
                    }
                    // Under ad auth, every user except admin is checked by binding to LDAP with
                    // the AD code and the AES-decrypted password. A found entry returns at once
                    // with result still "0", skipping the group, IP, expiry and SMS steps.
                    // Exceptions from the bind or search go to the catch below.
                    if(strOperCode!="admin" && authtype == "ad")
                    {
                        string userAccount = strAdCode;
                        string Password = AESCryptoHelper.Decrypt(password);
                        string domainIP = LicenseOptionManager.DomainIP;
                        using (DirectoryEntry deUser = new DirectoryEntry("LDAP://" + domainIP, userAccount, Password))
                        {
                            DirectorySearcher searchAD = new DirectorySearcher(deUser);
                            searchAD.Filter = "(&(&(objectCategory=person)(objectClass=user))(sAMAccountName=" + userAccount + "))";
                            searchAD.PropertiesToLoad.Add("cn");
                            searchAD.SearchRoot = deUser;
                            searchAD.SearchScope = SearchScope.Subtree;
                            SearchResult rlt = searchAD.FindOne();
                            if (rlt != null)
                            {
                                result.bsuc = true;
                                result.code = ResultMsgCode.OK;
                                return result;
                            }
                            else
                            {
                                result.bsuc = false;
                                result.code = ResultMsgCode.LoginInvalid;
                                result.msg = "用户名或密码错误";
                                return result;
                            }
                        }
                    }

                    // Incoming values shorter than 32 characters are taken as plain text and
                    // MD5-hashed; longer ones are used as sent.
                    if (password.Length < 32)
                    {
                        password = Md5Helper.CreateMd5Str(password);
                    }
                    FocusDBCommand cmd = opersrv.cmd;

             
                  
                    // Loads the user's groups. Their bpublic and bloginmobile columns drive the IP
                    // and SMS rules below, and no group at all fails with UnsetUserGroup.
                    cmd.CommandText = "select c.*,bloginmobile from " + cmd.TablePre + "oa_groupuser m left join " + cmd.TablePre + "oa_usergroup c on m.oa_groupuser_id = c.cgroupcode where cusercode='" + operentiry.copercode.Replace("'", "''") + "'";
                    string cachekey = Md5Helper.CreateMd5Str(cmd.CommandText);
                    DataTable dtpublic = (await cmd.ReturnDataSetAsync()).Tables[0];
                    if (dtpublic.Rows.Count == 0)
                    {
                        result.bsuc = false;
                        result.code = ResultMsgCode.UnsetUserGroup;
                        result.msg = "未指定用户组";
                        return result;
                    }
                    DataRow[] arrpublic = dtpublic.Select("isnull(bpublic,'0')='1'");
                    if (arrpublic.Length == 0)
                    {
                        //内网模式 
                        cmd.CommandText = "select * from " + cmd.TablePre + "bs_innerip where '" + (strip ?? "").Replace("'", "''") + "' like cip+'%' ";
                        DataTable dtip = (await cmd.ReturnDataSetAsync()).Tables[0];
                        if (dtip.Rows.Count == 0)
                        {
                            result.bsuc = false;
                            result.code = ResultMsgCode.UnAllowIP;
                            result.msg = "您的账号不允许从外网登录";
                            return result;
                        }

                    }
                    // loginpwd is set to "1" when the bloginpwd system parameter is "true" in any
                    // case and the operator's own bloginpwd is not "1".
                    if (bs_sysparasrv.ParaData.bloginpwd.ToLower() == "true")
                    {
                        if (arroper[0].bloginpwd != "1")
                        {
                            result.loginpwd = "1";
                        }
                    }
                    //检测密码有效期
                    if (authtype != "ad")
                    {
                        // dchangedate is compared as an expiry moment, and pwddays is the whole
                        // days left, negative once it has passed. This runs before the password
                        // comparison; once the date is past, the call returns bsuc true with
                        // result "2" and DateExpired.
                        if (!string.IsNullOrEmpty(arroper[0].dchangedate))
                        {
                            DateTime dPwdDate = Convert.ToDateTime(arroper[0].dchangedate);
                            ipwddays = (dPwdDate - DateTime.Now).Days;
                            result.pwddays = ipwddays.ToString();
                            if (dPwdDate < DateTime.Now)
                            {
                                result.bsuc = true;
                                result.result = "2";
                                result.code = ResultMsgCode.DateExpired;
                                result.msg = "密码已过时效";
                                return result;
                            }
                        }
                    }

                    // The stored password is brought to AES form. Under 32 characters it is taken
                    // as plain text and gets MD5 then AES, exactly 32 is taken as an MD5 and gets
                    // AES of its lowercase, and longer is kept as stored. The match relies on
                    // Encrypt giving the same output for the same input, since the incoming value
                    // is encrypted the same way.
                    string pwd = operentiry.cOperPwd;
                   
                    if (pwd.Length < 32)
                    {
                        pwd = AESCryptoHelper.Encrypt(Md5Helper.CreateMd5Str(operentiry.cOperPwd).ToLower());
                    }
                    else if (pwd.Length == 32)
                    {
                        pwd = AESCryptoHelper.Encrypt(pwd.ToLower());
                    }
                    if (pwd.ToLower() == AESCryptoHelper.Encrypt(password.ToLower()).ToLower())
                    {
                        // A stored plain or MD5 password (32 characters or fewer) is rewritten in
                        // its AES form on a match, so later logins take the longer-than-32 branch.
                        if (operentiry.cOperPwd.Length <= 32)
                        {
                            operentiry.cOperPwd = pwd;
                            await opersrv.UpdateAsync(operentiry);
                        }

                        result.bsuc = true;
                        result.code = ResultMsgCode.OK;
                        result.result = "1";
                        result.Info = EncryptHelper.Sha1(pwd);
                        result.msg = "";
                        await RedisCacheHelper.Instance.DeleteAsync("loginerror_" + opercode);
                        await cache.DeleteAsync(key);
                        bool bmobile = false;
                        // The SMS second factor applies when any of the user's groups has
                        // bloginmobile equal to 'true'.
                        DataRow[] arrmobile = dtpublic.Select("isnull(bloginmobile,'0')='true'");
                        if (arrmobile.Length != 0)
                        {
                            bmobile = true;
                        }
                        if (bmobile)
                        {
                            // The first call, without loginmobile "1", sends a code through
                            // MobileVlidate, which stores it under login_<opercode>; the call
                            // returns result "3" and the phone so the client can ask for the code.
                            // SendValidateCode's returned text is not inspected. The failure
                            // counters were already cleared above.
                            if (loginmobile != "1")
                            {
                                result.result = "3";
                                result.phone = operentiry.cmobile;
                                result.loginmobile = "1";

                                MobileVlidate mobileValidate = new MobileVlidate();
                                await mobileValidate.SendValidateCode(cmd, opercode, operentiry.cmobile);
                            }
                            else
                            {
                                string myvalidate = await cache.GetAsync<string>("login_" + opercode);
                                if (myvalidate == null)
                                {
                                    result.bsuc = false;
                                    result.msg = "登陆失败，验证码丢失";
                                    return result;
                                }

                                // Compared case-insensitively; a match deletes the cached code so
                                // it works only once.
                                if (myvalidate.ToLower() != validatecode.ToLower())
                                {
                                    result.bsuc = false;
                                    result.msg = "登陆失败，验证码错误";
                                    return result;
                                }
                                else
                                {
                                    await cache.DeleteAsync("login_" + opercode);
                                }
                            }
                        }
                        //处理app登陆
                        if (cid != null && cid != "" || (openid != null && openid != ""))
                        {
                            PB_Operator oper = await  cmd.QueryFirstAsync<PB_Operator>("copercode=@oper", new { oper = operentiry.copercode }, null, false);
                            if (openid != null && openid != "")
                            {
                                if (oper != null)
                                {
                                    if (oper.copenid != openid)
                                    {
                                        oper.copenid = openid;
                                        await cmd.UpdateAsync<PB_Operator>(oper, null, "");
                                    }
                                }
                            }
                            if (cid != null && cid != "")
                            {
                                if (oper != null)
                                {
                                    if (oper.cdeviceid != cid)
                                    {
                                        oper.cdeviceid = cid;
                                        oper.cdevlogo = logo;
                                        await cmd.UpdateAsync<PB_Operator>(oper, null, "");
                                    }
                                }

                            }

                        }
                        return result;


                    }
                    else if (!string.IsNullOrEmpty(jwtpwd) && operentiry.cjwtpwd == jwtpwd)
                    {
                        result.bsuc = true;
                        result.code = ResultMsgCode.OK;
                        result.result = "1";
                        result.Info = EncryptHelper.Sha1(pwd);
                        result.msg = "";
                        await RedisCacheHelper.Instance.DeleteAsync("loginerror_" + opercode);
                        await cache.DeleteAsync(key);
                        return result;
                    }
                    else
                    {
                        // Parameters are reloaded here. With bpwdcheck "1" and ipwdcount 3, the
                        // fourth wrong attempt since the last success raises login_count_ to 4,
                        // which is greater than 3, and locks the row.
                        bs_syspara para = await bs_sysparasrv.ParaDataAsync();
                        if (para.bpwdcheck == "1" && await cache.GetAsync<int>(key) > para.ipwdcount)
                        {
                            operentiry.bislock = "1";
                            await opersrv.UpdateAsync(operentiry);
                            result.bsuc = false;
                            result.code = ResultMsgCode.LoginTryError;
                            result.msg = "密码输入错误次数太多，账号被锁定";
                            return result;
                        }

                        result.bsuc = false;
                        result.code = ResultMsgCode.LoginInvalid;
                        result.msg = "用户名或密码错误";

                      

                        return result;
                    }

                  
                }
                catch (Exception ex)
                {
                    // Any exception in the steps above, from the database, LDAP or the plug-in,
                    // becomes an ExceptionError result carrying its message; nothing is rethrown.
                    result.bsuc = false;
                    result.code = ResultMsgCode.ExceptionError;
                    result.msg = ex.Message;
                    return result;
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, closing the
                // operator service.
                opersrv.Close();
            }
        }
    }
}
