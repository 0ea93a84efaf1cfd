/*
 * Upserts mail contacts by id and lists the contacts of one operator. The save wraps its affected
 * row count in an OperationMsg.
 */
using Focus.Common;
using Focus.Entity;
using Focus.Plugins;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Focus.DataService
{
    public class bs_mailcontactsrv:DataSrv
    {
        /// <summary>
        /// save contact data
        /// </summary>
        /// <param name="contact">contact data</param>
        /// <returns>save result</returns>
        public async Task<OperationMsg> SaveContact(oa_mailcontact contact)
        {
            OperationMsg ret = new OperationMsg();
            // bsuc is set before any database work. With no try/catch, a failure throws instead of
            // returning bsuc false.
            ret.bsuc = true;
            if (string.IsNullOrEmpty(contact.id))
            {
                contact.id = Guid.NewGuid().ToString();
            }
            // A freshly generated id will not be found, so new contacts always reach the insert
            // branch.
            var existing = await cmd.QueryFirstAsync<oa_mailcontact>("id=@key", new { key = contact.id });
            int irows = 0;
            if (existing == null)
            {
                irows = await cmd.InsertAsync(contact);
            }
            else
            {
                irows = await cmd.UpdateAsync(contact);
            }
            // result carries the affected row count from the insert or update.
            ret.result = irows;
            return ret;
        }

        public async Task<List<oa_mailcontact>> GetContactByUser(string opercode)
        {
            var contacts = await cmd.QueryAsync<oa_mailcontact>("copercode=@oper", new { oper = opercode });
            return contacts;
        }
    }
}
