/*
 * Saves, deletes and reads user template rows, returning an OperationMsg instead of throwing from
 * the database work. Save and delete open a transaction on cmd before their try blocks, commit at
 * the end and roll back in the catch, so each relies on cmd.Transaction set by BeginTransAction.
 * The two reads run without a transaction.
 */
using Focus.Entity;
using Focus.Plugins;
using System;
using System.Threading.Tasks;
using Focus.Common;

namespace Focus.DataService
{
    public class bs_usertmpsrv:DataSrv
    {
        public async Task<OperationMsg> SaveUserTmp(bs_usertmp data)
        {
            OperationMsg msg = new OperationMsg();
            msg.bsuc = true;
            // The transaction is opened outside the try, so a failure here propagates to the
            // caller rather than landing in msg.
            this.cmd.BeginTransAction();
            try
            {
                bool bedit = false;
                // Any id that is not null or empty is treated as an edit.
                if (!string.IsNullOrEmpty(data.id))
                {
                    bedit = true;
                }
                if (bedit)
                {
                    // Edits go through UpdateAsync1 with "ccontent", unlike the plain UpdateAsync
                    // used elsewhere.
                    await cmd.UpdateAsync1(data, "ccontent", cmd.Transaction);
                }
                else
                {
                    await cmd.InsertAsync(data, cmd.Transaction);
                }
                // The commit runs only after the write succeeds. An exception skips it, and the
                // catch rolls back.
                this.cmd.Transaction.Commit();
            }
            catch (Exception ex)
            {
                msg.msg = ex.Message;
                msg.bsuc = false;
                this.cmd.Transaction.Rollback();
            }
            return msg;
        }

        public async Task<OperationMsg> DeleteUserTmp(string keyid)
        {
            OperationMsg msg = new OperationMsg();
            msg.bsuc = true;
            this.cmd.BeginTransAction();
            try
            {
                // The lookup runs without cmd.Transaction, while the delete below uses it.
                var data = await cmd.QueryFirstAsync<bs_usertmp>("id=@key", new { key = keyid });
                if (data != null)
                {
                    await cmd.DeleteAsync(data, cmd.Transaction);
                }
                // A missing row still commits and reports success.
                this.cmd.Transaction.Commit();
            }
            catch (Exception ex)
            {
                msg.msg = ex.Message;
                msg.bsuc = false;
                this.cmd.Transaction.Rollback();
            }
            return msg;
        }

        public async Task<OperationMsg> GetUserTmp(string keyid)
        {
            OperationMsg msg = new OperationMsg();
            msg.bsuc = true;
            try
            {
                var data = await cmd.QueryFirstAsync<bs_usertmp>("id=@key", new { key = keyid });
                if (data != null)
                {
                    // When no row matches, result stays unset and bsuc remains true, so callers
                    // must check result as well.
                    msg.result = data;
                }
            }
            catch (Exception ex)
            {
                msg.msg = ex.Message;
                msg.bsuc = false;
            }
            return msg;
        }

        public async Task<OperationMsg> GetUserTmpList()
        {
            OperationMsg msg = new OperationMsg();
            msg.bsuc = true;
            try
            {
                // Uses an empty filter with no parameters, so the rows returned are whatever cmd
                // yields for that filter.
                var data = await cmd.QueryAsync<bs_usertmp>("", new { });
                if (data != null)
                {
                    msg.result = data;
                }
            }
            catch (Exception ex)
            {
                msg.msg = ex.Message;
                msg.bsuc = false;
            }
            return msg;
        }

    }
}
