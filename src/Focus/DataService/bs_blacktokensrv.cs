/*
 * Stores, removes and queries blacklisted-token rows through the shared cmd object inherited from
 * DataSrv. Single and list inserts and deletes go straight to cmd. The two date purges build raw
 * delete statements whose table name carries cmd.TablePre and whose parameter marker depends on
 * the database type. The searches pass a caller-built filter and parameter object through
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Focus.Entity;
using Focus.Plugins;
using Focus.Common;

namespace Focus.DataService
{
    public class bs_blacktokensrv : DataSrv
    {
        public async Task<int> InsertAsync(bs_blacktoken entity)
        {
            int icount = await this.cmd.InsertAsync(entity);
            return icount;
        }
        public async Task<int> BatchInsertAsync(List<bs_blacktoken> entity)
        {
            // The list goes to the same cmd.InsertAsync name as a single entity, and the returned
            // count is whatever cmd reports.
            int icount = await this.cmd.InsertAsync(entity);
            return icount;
        }
        public async Task<int> DeleteAsync(bs_blacktoken entity)
        {
            int icount = await this.cmd.DeleteAsync(entity);
            return icount;
        }
        public async Task<int> BatchDeleteAsync(string begindate)
        {
            var icount = 0;
            // Oracle binds parameters with a colon prefix and other databases with @. Only that
            // marker and the date formatting differ between the branches.
            if (cmd.DbModel == Focus.Options.DbType.Oracle)
            {
                // begindate is parsed and re-rendered as eight digits in yyyyMMdd form. A string
                // Convert.ToDateTime cannot parse throws FormatException before any SQL runs. Only
                // rows strictly older than the cutoff are removed.
                icount = await this.cmd.ExecuteSqlAsync("delete from " + cmd.TablePre + "bs_blacktoken where ddate<:date", new { date = Convert.ToDateTime(begindate).ToString("yyyyMMdd") });
            }
            else
            {
                // begindate is bound unchanged here, so it must already be in the stored ddate
                // form for the comparison to match.
                icount = await this.cmd.ExecuteSqlAsync("delete from " + cmd.TablePre + "bs_blacktoken where ddate<@date", new { date = begindate });
            }
            return icount;
        }
        public async Task DeleteHistoryAsync()
        {
            if (cmd.DbModel == Focus.Options.DbType.Oracle)
            {
                // The cutoff is local yesterday and is inclusive through <=, so yesterday's and
                // older rows are removed and today's stay.
                await this.cmd.ExecuteSqlAsync("delete from " + cmd.TablePre + "bs_blacktoken where ddate<= :date1", new { date1 = DateTime.Now.AddDays(-1).ToString("yyyyMMdd") });
            }
            else
            {
                // Same cutoff as the Oracle branch, in the yyyyMMdd form that ddate is stored in.
                await this.cmd.ExecuteSqlAsync("delete from " + cmd.TablePre + "bs_blacktoken where ddate<=@date", new { date = DateTime.Now.AddDays(-1).ToString("yyyyMMdd") });
            }
        }
        /// <summary>
        /// filter and para are passed through unchanged, so the caller must use the parameter
        /// marker syntax of the current database.
        /// </summary>
        public async Task<List<bs_blacktoken>> SearchAsync(string filter, object para)
        {
            return await this.cmd.QueryAsync<bs_blacktoken>(filter, para);
        }
        public List<bs_blacktoken> Search(string filter, object para)
        {
            return this.cmd.Query<bs_blacktoken>(filter, para);
        }
        public async Task<int> DeleteAsync(List<bs_blacktoken> items)
        {
            return await cmd.DeleteAsync(items);
        }
    }
}
