/*
 * Loads one user row using a filter and parameters supplied by the caller. The async path then
 * turns the user's department and corporation codes into ids with two more lookups on the same
 * shared cmd.
 */
using Focus.Entity;
using System.Threading.Tasks;

namespace Focus.DataService
{
    public class LoginSrv:DataSrv
    {
        public async Task<UserInfo> GetUserInfoAsync(string filter,object para)
        {
            UserInfo u = await cmd.QueryFirstAsync<UserInfo>(filter, para);
            if (u == null)
            {
                return u;
            }
            // An empty code skips its lookup. If no department or corporation matches, DepId or
            // CorpId keeps the value it was loaded with.
            if(u.DepCode!="")
            {
                oa_department dep=await cmd.QueryFirstAsync<oa_department>("cdepcode=@depcode", new {depcode=u.DepCode});
                if(dep!=null)
                {
                    u.DepId = dep.id;
                }
            }
            if(u.CorpCode!="")
            {
                oa_corp corp= await cmd.QueryFirstAsync<oa_corp>("ccorpcode=@corpcode", new {corpcode=u.CorpCode});
                if(corp!=null)
                {
                    u.CorpId = corp.id;
                }
            }
            return u;
        }
        /// <summary>
        /// The synchronous variant returns the row as loaded, without filling DepId or CorpId.
        /// </summary>
        public UserInfo GetUserInfo(string filter, object para)
        {
            return cmd.QueryFirst<UserInfo>(filter, para);
        }
    }
}
