/*
 * Maintains per-operator mail account rows. Saving upserts by operator code plus email address,
 * deleting looks the row up by id first, and listing returns the accounts of one operator.
 */
using Focus.Entity;
using Focus.Plugins;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Focus.DataService
{
    public class bs_mailaccountsrv:DataSrv
    {
        public async Task SaveData(bs_mailaccount datas)
        {
            if (string.IsNullOrEmpty(datas.id))
            {
                // This fresh id is kept only on insert; an update overwrites it with the stored
                // row's id.
                datas.id = Guid.NewGuid().ToString();
            }
            // Existence is decided by operator and address, not by id, so the update takes the id
            // of the stored row.
            var rd = await cmd.QueryFirstAsync<bs_mailaccount>("copercode=@oper and cemail=@mail", new { oper = datas.opercode, mail = datas.email});
            if (rd==null)
            {
                await cmd.InsertAsync(datas);
            }
            else
            {
                datas.id = rd.id;
                await cmd.UpdateAsync(datas);
            }
        }

        public async Task DeleteData(string mailid)
        {
            var rd = await cmd.QueryFirstAsync<bs_mailaccount>("id=@key", new { key = mailid});
            // An id that matches no row is ignored without raising an error.
            if (rd!=null)
            {
                await cmd.DeleteAsync(rd);
            }
        }

        public async Task<List<bs_mailaccount>> GetAccountByUser(string opercode)
        {
            var list = await cmd.QueryAsync<bs_mailaccount>("copercode=@oper", new { oper = opercode });
            return list;
        }
    }
}
