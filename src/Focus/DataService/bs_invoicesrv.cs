/*
 * Saves an invoice only when no stored invoice has the same two number fields. The duplicate check
 * and the insert both run under cmd.Transaction, so they share one transaction.
 */
using Focus.Entity;
using Focus.Plugins;
using System;
using System.Threading.Tasks;
using Focus.Common;

namespace Focus.DataService
{
    public class bs_invoicesrv:DataSrv
    {
        /// <summary>
        /// save invoice data
        /// </summary>
        /// <param name="inv"></param>
        /// <returns></returns>
        public async Task<int> SaveInvoice(bs_invoice inv)
        {
            // isnull maps stored NULLs to '', so a NULL column matches an empty-string argument.
            var arr = await cmd.QueryAsync<bs_invoice>(" isnull(cinvoice_daima,'')=@num and isnull(cinvoice_haoma,'')=@code", new { num = inv.cinvoice_daima, code = inv.cinvoice_haoma},this.cmd.Transaction);
            if (arr.Count > 0)
            {
                // Any match aborts the save by throwing, and nothing is inserted.
                throw new Exception("发票有重复");
            }
            return await cmd.InsertAsync(inv, this.cmd.Transaction);
        }
    }
}
