/*
 * Saves, updates, deletes and reads workflow data rows keyed by voucher number. The save looks up
 * existing rows by cvoucherno and either inserts or updates the first match, keeping that row's
 * stored id and cflowdata1. The other methods hand the entity or voucher number straight to cmd.
 */
using Focus.Entity;
using Focus.Plugins;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Focus.Common;

namespace Focus.DataService
{
    public class bs_flowdatasrv:DataSrv
    {
        /// <summary>
        /// 保存流程数据
        /// </summary>
        /// <param name="data">流程数据</param>
        /// <returns></returns>
        public async Task<int> SaveAnsync(bs_flowdata data)
        {
            // Any row with the same voucher number counts as existing. If several rows match, only
            // the first is used below.
            var list = await cmd.QueryAsync<bs_flowdata>("cvoucherno=@vo", new { vo = data.cvoucherno });
            if (list.Count == 0)
            {
                int icount = await cmd.InsertAsync(data);
                return icount;
            }
            // The update is aimed at the stored row by copying its id over whatever id the caller
            // supplied.
            data.id = list[0].id;
            // The caller's cflowdata1 is replaced by the stored value, so this save never changes
            // that field of an existing row.
            data.cflowdata1 = list[0].cflowdata1;
            {
                int icount = await cmd.UpdateAsync(data);
                return icount;
            }
        }

        //update流程数据
        public async Task<int> UpdateAnsync(bs_flowdata data)
        {
            int icount = await cmd.UpdateAsync(data);
            return icount;
        }
        //delete流程数据
        public async Task<int> DeleteAnsync(bs_flowdata data)
        {
            int icount = await cmd.DeleteAsync(data);
            return icount;
        }
        /// <summary>
        /// 获取流程数据
        /// </summary>
        /// <param name="voucherno">单据号</param>
        /// <returns></returns>
        public async Task<List<bs_flowdata>> GetAnsync(string voucherno)
        {
            var list = await cmd.QueryAsync<bs_flowdata>("cvoucherno=@vo", new { vo = voucherno });
            return list;
        }


    }
}
