/*
 * Inserts, deletes and searches whitelist-token rows through cmd. The bulk delete removes the
 * tokens of one operator with a raw statement whose parameter marker depends on the database type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Focus.Entity;
using Focus.Plugins;
using Focus.Common;

namespace Focus.DataService
{
    public class bs_whitetokensrv : DataSrv
    {
        public async Task<int> InsertAsync(bs_whitetoken entity)
        {
            int icount = await this.cmd.InsertAsync(entity);
            return icount;
        }
        public async Task<int> DeleteAsync(bs_whitetoken entity)
        {
            int icount = await this.cmd.DeleteAsync(entity);
            return icount;
        }
        public async Task<int> BatchDeleteAsync(string opercode)
        {
            // Only the marker is concatenated into the SQL; the operator code itself is bound as a
            // parameter. For example, TablePre t_ on Oracle gives "delete from t_bs_whitetoken
            // where copercode=:opercode".
            string strflag = "@";
            if (cmd.DbModel == Focus.Options.DbType.Oracle)
            {
                strflag = ":";
            }
            var icount =await this.cmd.ExecuteSqlAsync("delete from " + cmd.TablePre + "bs_whitetoken where copercode=" + strflag + "opercode", new { opercode = opercode });
            return icount;
        }
        /// <summary>
        /// filter and para pass through unchanged, so the caller must use the parameter marker
        /// syntax of the current database.
        /// </summary>
        public async Task<List<bs_whitetoken>> SearchAsync(string filter, object para)
        {
            return await this.cmd.QueryAsync<bs_whitetoken>(filter, para);
        }
        public List<bs_whitetoken> Search(string filter, object para)
        {
            return this.cmd.Query<bs_whitetoken>(filter, para);
        }
        public async Task<int> DeleteAsync(List<bs_whitetoken> items)
        {
            return await cmd.DeleteAsync(items);
        }

    }
}
