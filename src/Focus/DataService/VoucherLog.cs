/*
 * Writes one bs_volog row per call, using the command the caller passes in, so the insert runs on
 * that command rather than on a new one.
 */
using Focus.Entity;
using System.Threading.Tasks;
using Focus.DBFactory;
using System;

namespace Focus.DataService
{
    public class VoucherLog
    {
        public async Task SaveLogAsync(FocusDBCommand cmd,string keyid,string optype, string strmemo, UserInfo login,string formid,string voucherno)
        {
            // With no logged-in user, the operator is recorded as "guest".
            string stropercode = "guest";
            if(login!=null)
            {
                stropercode = login.UserCode;
            }
            // Each call inserts a new row with a fresh GUID id and the current local time,
            // formatted with DateFormat1.
            bs_volog log = new bs_volog
            {
                id = Guid.NewGuid().ToString(),
                copercode = stropercode,
                ctype = optype,
                cvoucherid = keyid,
                ddate = DateTime.Now.ToString(FocusDBCommand.DateFormat1),
                cmemo = strmemo,
                cformid = formid,
                cvoucherno=voucherno
            };
            await cmd.InsertAsync<bs_volog>(log);
        }
    }
}
