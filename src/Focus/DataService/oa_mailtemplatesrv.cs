/*
 * Saves and reads mail templates keyed by operator code. Saving inserts a new row or updates an
 * existing one for that operator, and reading returns that operator's templates where buse is '1'.
 */
using System;
using System.Collections.Generic;
using Focus.DataService;
using Focus.Common;
using Focus.Entity;
using System.Threading.Tasks;
namespace Focus.DataService
{
    public class oa_mailtemplatesrv:DataSrv
    {
        public async Task<OperationMsg> SaveTemplate(oa_mailtemplate data)
        {
            OperationMsg msg = new OperationMsg();
            // The generated id is kept only when the row is inserted, because an existing match
            // overwrites it.
            if(string.IsNullOrEmpty(data.id))
            {
                data.id = Guid.NewGuid().ToString();
            }
            // The match is on copercode, not id, so saving again for the same operator updates the
            // first row found for that operator instead of adding another.
            var existing = await cmd.QueryFirstAsync<oa_mailtemplate>("copercode=@key", new { key =data.copercode });
            if (existing == null)
            {
                await cmd.InsertAsync<oa_mailtemplate>(data);
            }
            else
            {
                data.id = existing.id;
                await cmd.UpdateAsync<oa_mailtemplate>(data);
            }
            // Success is always reported, and database exceptions propagate to the caller.
            msg.bsuc = true;
            return msg;
        }
        public async Task<List<oa_mailtemplate>> GetTemplate(string opercode)
        {
            var arr = await cmd.QueryAsync<oa_mailtemplate>("buse='1' and copercode=@key", new { key = opercode });
            return arr;
        }
    }
}
