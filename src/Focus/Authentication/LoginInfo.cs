/*
 * Tracks which session of each user counts as signed in, and builds the current user's record.
 * AddUser and RemoveUser maintain bs_loginuser rows keyed by user code and session id, so that a
 * successful login or refresh leaves one row per user. CheckAvalible instead reads a cached list
 * of current users to see whether a session was flagged out. GetUserInfo and GetUserInfo1 load a
 * user through LoginSrv and stamp a login date. CurrentLoginInfo rebuilds a user from the "login"
 * claim and overlays the corporation code and name from the cache.
 */
using Focus.Cache;
using Focus.DataService;
using Focus.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Focus.Authentication
{
    public class LoginInfo
    {

        /// <summary>
        /// Returns "1" only when the cached list under "focus_currentuser" holds an entry with the
        /// same user code and session id whose IsOut is "1". A missing list, no match or any other
        /// IsOut value gives "".
        /// </summary>
        public static async Task<string> CheckAvalible(UserInfo user)
        {
            RedisCacheHelper cache = RedisCacheHelper.Instance;
            var currentUsers = await cache.GetAsync<List<UserInfo>>("focus_currentuser");
            if (currentUsers != null)
            {
                var checkuser = currentUsers.Find(item => item.UserCode == user.UserCode && item.SessionID == user.SessionID);
                if (checkuser != null)
                {
                    if (checkuser.IsOut == "1")
                    {
                        return "1";
                    }
                }

            }
            return "";
        }
        static object obj = new object();
        /// <summary>
        /// 加入在线人员列表
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task<string> AddUser(DBFactory.FocusDBCommand cmd, UserInfo user, string strip = "", bool brefresh = false)
        {
            // All rows for this user code are loaded. Every successful branch below leaves a
            // single row, the one for the given session.
            var arr = await cmd.QueryAsync<bs_loginuser>("cusercode=@usercode", new { usercode = user.UserCode });
            if (arr.Count > 0)
            {
                // Refresh path: the session must already have a row. Its ddate is renewed and the
                // rows of every other session are deleted. A result of "1" means the session is no
                // longer registered, for example because a later fresh login removed it.
                if (brefresh)
                {
                    var tmpuser = arr.Find(a => a.csessionid == user.SessionID);
                    if (tmpuser == null) {

                        return "1";
                    }
                    tmpuser.ddate = DateTime.Now.ToString(DBFactory.FocusDBCommand.DateFormat);
                    await cmd.UpdateAsync(tmpuser);
                    var arrother = arr.FindAll(a => a.csessionid != user.SessionID);
                    foreach (var oper in arrother)
                    {
                        await cmd.DeleteAsync(oper);
                    }
                }
                else
                {
                    // A fresh login deletes all earlier sessions before inserting its own row, so
                    // an older session's next refresh finds no row and gets "1".
                    foreach (var oper in arr)
                    {
                        await cmd.DeleteAsync(oper);
                    }
                    var loginuser = new bs_loginuser { cusercode = user.UserCode, csessionid = user.SessionID, ddate = DateTime.Now.ToString(DBFactory.FocusDBCommand.DateFormat), id = Guid.NewGuid().ToString(), cip = strip };
                    await cmd.InsertAsync(loginuser);
                }
            }
            else
            {
                // A refresh with no rows at all also yields "1"; the caller's session is not
                // recreated.
                if (brefresh) { return "1"; }
                var loginuser = new bs_loginuser { cusercode = user.UserCode, csessionid = user.SessionID, ddate = DateTime.Now.ToString(DBFactory.FocusDBCommand.DateFormat), id = Guid.NewGuid().ToString(), cip = strip };
                await cmd.InsertAsync(loginuser);
            }
            return "";
        }
        /// <summary>
        /// 删除单点登录users
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task RemoveUser(DBFactory.FocusDBCommand cmd, UserInfo user)
        {
            // A null user is ignored. Only the row matching both user code and session id is
            // deleted, so other sessions keep their rows.
            if (user == null) { return; }
            var arr = await cmd.QueryAsync<bs_loginuser>("cusercode=@usercode", new { usercode = user.UserCode });
            var tmpuser = arr.Find(a => a.csessionid == user.SessionID);
            if (tmpuser != null) { await cmd.DeleteAsync(tmpuser); }
        }
        /// <summary>
        /// 通过操作员编码获取操作员信息
        /// </summary>
        /// <param name="usercode"></param>
        /// <returns></returns>
        public async Task<UserInfo> GetUserInfo(string usercode, string logindate, DBFactory.FocusDBCommand cmd = null)
        {
            // When a command is passed in, the service reuses it and the caller keeps ownership.
            // Without one, the service's own connection is closed in finally.
            var srv = new LoginSrv();
            if (cmd != null) { srv.cmd = cmd; }
            try
            {
                var info = await srv.GetUserInfoAsync(" copercode=@opercode", new { opercode = usercode });
                // A null or empty logindate means now. Any other text is parsed by
                // Convert.ToDateTime, which throws FormatException on unparsable input.
                if (logindate != null && logindate != "")
                {
                    info.LoginDate = Convert.ToDateTime(logindate);
                }
                else
                {
                    info.LoginDate = System.DateTime.Now;
                }
                return info;
            }
            finally
            {
                if (cmd == null) { srv.Close(); }


            }
        }
        /// <summary>
        /// Synchronous variant that always uses its own service. Here logindate is parsed
        /// unconditionally: null gives DateTime.MinValue and "" throws FormatException.
        /// </summary>
        public UserInfo GetUserInfo1(string usercode, string logindate)
        {
            var srv = new LoginSrv();
            try
            {
                var info = srv.GetUserInfo(" copercode=@opercode1", new { opercode1 = usercode });
                info.LoginDate = Convert.ToDateTime(logindate);
                return info;
            }
            finally
            {
                srv.Close();
            }
        }


        /// <summary>
        /// 获取当前登录人员信息
        /// </summary>
        /// <returns></returns>
        public static async Task<UserInfo> CurrentLoginInfo(System.Security.Claims.ClaimsPrincipal Claims)
        {
            // Only the first claim of type "login" is used, and its value must be UserInfo JSON.
            // With no such claim the result is null.
            var arr = Claims.Claims.ToList();
            var login = arr.Where(item => item.Type == "login").FirstOrDefault();
            if (login != null)
            {
                var user = Newtonsoft.Json.JsonConvert.DeserializeObject<UserInfo>(login.Value);
                // The keys carry the user code, so user "U01" reads "mycorpcode_U01". Only a
                // non-empty cached value replaces the value from the claim.
                var corpcode = await RedisCacheHelper.Instance.GetAsync<string>("mycorpcode_" + user.UserCode);
                var corpname = await RedisCacheHelper.Instance.GetAsync<string>("mycorpname_" + user.UserCode);
                if (corpcode != null && corpcode != "")
                {
                    user.CorpCode = corpcode;
                }
                if (corpname != null && corpname != "")
                {
                    user.CorpName = corpname;
                }
                return user;

            }
            return null;


        }
    }
}
