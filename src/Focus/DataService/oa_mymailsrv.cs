/*
 * Handles internal mail between operators. Drafts and sent mail live in oa_mymail, each
 * recipient's copy lives in oa_myrecmail, and attachment bytes live in oa_mailfiles. Files on disk
 * under basepath/sysplat/dataget/mail are tracked by bs_vouchfiles rows whose cvoucherid is the
 * mail id. Sending saves the sender's mail, then adds one received row per recipient and copies
 * each attached file's bytes into the database. Opening a received mail writes the stored bytes
 * back to disk and registers them. Every method runs on the inherited cmd, so a transaction begun
 * on it covers all later calls on it.
 */
using System;
using System.Collections.Generic;
using Focus.DataService;
using Focus.DBFactory;
using Focus.Entity;
using Focus.Common;
using System.Threading.Tasks;
using System.IO;
namespace Focus.DataService
{
    public class oa_mymailsrv:DataSrv
    {
        /// <summary>
        /// Returns the full path of filename inside the mail folder, or null when the normalized
        /// path falls outside it. For example, "..\x.txt" resolves into the parent folder and is
        /// rejected. An empty name resolves to the folder itself, which has no trailing separator
        /// and is rejected too.
        /// </summary>
        private static string GetMailFilePath(string basepath, string filename)
        {
            string folder = Path.GetFullPath(Path.Combine(basepath, "sysplat", "dataget", "mail"));
            string path = Path.GetFullPath(Path.Combine(folder, filename));
            // Appending the separator and comparing ordinally keeps a sibling folder such as
            // "mail2" from passing as inside "mail".
            if (!path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return null;
            }
            return path;
        }
     
        public async Task<OperationMsg> DeleteMail(oa_mymail mail)
        {
            OperationMsg msg = new OperationMsg();
            // Hard delete of the oa_mymail row; its bs_vouchfiles rows and disk files are left as
            // they are.
            await cmd.DeleteAsync<oa_mymail>(mail);            
            msg.bsuc = true;
            return msg;
        }

        public async Task<List<oa_mymail>> GetMySendMail(string opercode)
        {
            // Sent mail has bsent '1' and is not soft-deleted; isnull counts a NULL bdel as '0'.
            // Results come newest first by ddate.
            List<oa_mymail> mails = await cmd.QueryAsync<oa_mymail>("copercode=@oper and bsent='1' and isnull(bdel,'0')='0' ", new { oper = opercode }, null, false, "ddate desc");
            return mails;
        }
        /// <summary>
        /// Soft-deletes each comma-separated id by setting bdel to "1" and updating only that
        /// column. Ids with no row are skipped. The first exception ends the loop and its message
        /// is returned, and ids already marked stay marked.
        /// </summary>
        public async Task<OperationMsg> DeleteMySendMail(string keys)
        {
            OperationMsg msg= new OperationMsg();
            msg.bsuc = true;
            try
            {
                string[] arr = keys.Split(',');
                foreach (var key in arr)
                {
                    oa_mymail mail = await cmd.QueryFirstAsync<oa_mymail>("id=@key", new { key=key });
                    if (mail != null)
                    {
                        mail.bdel = "1";
                        await cmd.UpdateAsync1<oa_mymail>(mail,"bdel");
                    }
                }
            }
            catch(Exception ex)
            {
                msg.bsuc = false;
                msg.msg = ex.Message;
            }
            return msg;
        }
        public async Task<List<oa_mymail>> GetMyDraftMail(string opercode)
        {
            // Drafts need bdel to be exactly '0', so unlike the sent query, a row whose bdel is
            // NULL is not listed here.
            List<oa_mymail> mails = await cmd.QueryAsync<oa_mymail>("copercode=@oper and bsent='0' and bdel='0'", new { oper = opercode }, null, false, "ddate desc");
            return mails;
        }
        /// <summary>
        /// 获取已删除邮件信息
        /// </summary>
        public async Task<List<oa_myrecmail>> GetMyDelMail(string opercode)
        {
            // The deleted list comes from received mail (oa_myrecmail), so soft-deleted sent mail
            // does not appear here.
            List<oa_myrecmail> mails = await cmd.QueryAsync<oa_myrecmail>("copercode=@oper and bdel='1'", new { oper = opercode }, null, false, "ddate desc");
            return mails;
        }
        
        public async Task<List<oa_myrecmail>> GetMyRecMail(string opercode)
        {
            // The inbox is the received rows for the operator that are not soft-deleted, newest
            // first.
            List<oa_myrecmail> arr = await cmd.QueryAsync<oa_myrecmail>("copercode=@oper and bdel='0'", new { oper = opercode }, null, false, "ddate desc");
            return arr;
        }
        /// <summary>
        /// Soft delete of received mail. The bdel='0' filter makes repeated ids and unknown ids
        /// no-ops. Exceptions are not caught here, so they reach the caller.
        /// </summary>
        public async Task<OperationMsg> DemelteRecMailData(string mailids)
        {
            OperationMsg msg= new OperationMsg();
            msg.bsuc = true;
            var arr =mailids.Split(',');
            foreach(var item in arr)
            {
                oa_myrecmail mail = await cmd.QueryFirstAsync<oa_myrecmail>("id=@key and bdel='0'", new { key = item });
                if (mail == null)
                {
                    continue;
                }
                mail.bdel = "1";
                await cmd.UpdateAsync1<oa_myrecmail>(mail, "bdel");
            }
            return msg;
        }
        /// <summary>
        /// Hard delete of received mail. For each id, it first deletes from disk every file
        /// registered in bs_vouchfiles under that mail id, then deletes the received row within
        /// cmd's current transaction.
        /// </summary>
        public async Task<OperationMsg> DemelteRecMailData1(string mailids,string basepath)
        {
            OperationMsg msg = new OperationMsg();
            msg.bsuc = true;
            string[] arr = mailids.Split(',');
            foreach (var item in arr)
            {
                oa_myrecmail mail = await cmd.QueryFirstAsync<oa_myrecmail>("id=@key", new { key = item });
                var arrf= await cmd.QueryAsync<bs_vouchfiles>("cvoucherid=@key", new { key =item });
                foreach(var f in arrf)
                {
                    string path = GetMailFilePath(basepath, f.cfilename);
                    // A null path, meaning the name escaped the mail folder, or a missing file is
                    // skipped without error.
                    if (path != null && System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                    }
                }
                await cmd.DeleteAsync<oa_myrecmail>(mail,cmd.Transaction);
            }
            return msg;
        }
        /// <summary>
        /// Returns the received mail in result and a list of attachment entries (id, name, mail id)
        /// in result1. The mail is marked read on first open.
        /// </summary>
        public async Task<OperationMsg> GetMyRecMailData(string mailid)
        {
            OperationMsg msg = new OperationMsg();
            msg.bsuc = true;
            oa_myrecmail mail = await cmd.QueryFirstAsync<oa_myrecmail>("id=@key", new { key = mailid });
            // Only three columns are selected, so the cfiledata bytes are not loaded. This is raw
            // SQL, so TablePre is put in front of the table name here.
            var arrf=await cmd.QuerySqlAsync<oa_mailfiles>("select id,cfilename,cmailid from " + cmd.TablePre + "oa_mailfiles where cmailid=@key", new { key = mailid });
            // The update runs only when bread is not already "1", so opening the mail again writes
            // nothing.
            if(mail!=null && mail.bread!="1")
            {
                mail.bread = "1";
                await cmd.UpdateAsync1<oa_myrecmail>(mail, "bread");
            }
            // The anonymous objects carry only the three selected fields.
            var mfile = new List<object>();
            arrf.ForEach(a =>
            {
                object fileitem = new { a.id, a.cfilename, a.cmailid };
                mfile.Add(fileitem);
            });
            msg.result = mail;
            msg.result1 = mfile;
            return msg;
        }
        public async Task<oa_mymail> GetMailByKey(string key)
        {
            oa_mymail mail = await cmd.QueryFirstAsync<oa_mymail>("id=@key", new { key = key });
            return mail;
        }
        /// <summary>
        /// When a received mail has no bs_vouchfiles rows yet, its oa_mailfiles bytes are written
        /// as files into the mail folder and each file is registered in bs_vouchfiles under the
        /// mail id. Later calls find those rows and skip the writes. It then returns an anonymous
        /// object with selected fields of the mail.
        /// </summary>
        public async Task<object> GetMailByKey1(string key, string basepath)
        {
            oa_myrecmail ret = await cmd.QueryFirstAsync<oa_myrecmail>("id=@key", new { key = key });
            var vouchfiles=await cmd.QueryAsync<bs_vouchfiles>("cvoucherid=@key", new { key =key});
            if (vouchfiles.Count == 0)
            {
                var arr = await cmd.QueryAsync<oa_mailfiles>("cmailid=@key", new { key = key });
                foreach (var item in arr)
                {
                    string strpath = GetMailFilePath(basepath, item.cfilename);
                    if (strpath == null)
                    {
                        continue;
                    }
                    // FileMode.Create overwrites any file of the same name already in the mail
                    // folder.
                    using (FileStream stream = new FileStream(strpath, FileMode.Create))
                    {
                        stream.Write(item.cfiledata, 0, item.cfiledata.Length);
                    }
                    // cclass "01" and cvoucherno "mail" mark these rows as mail attachments, and
                    // ctitle keeps the original file name.
                    bs_vouchfiles f = new bs_vouchfiles
                    {
                        cfileid = Guid.NewGuid().ToString(),
                        cclass = "01",
                        cfilename = item.cfilename,
                        cvoucherid = key,
                        ctitle = item.cfilename,
                        cvoucherno = "mail",
                        ddate =DateTime.Now.ToString(FocusDBCommand.DateFormat),
                        id=Guid.NewGuid().ToString()
                    };
                    await cmd.InsertAsync<bs_vouchfiles>(f);
                }
            }
            var mail = new { ret.cemail, ret.ccontent,ret.id,ret.copercode,ret.cfrom,ret.cto,ret.ccc,ret.binnermail,ret.ctitle };
            return mail;
        }
        /// <summary>
        /// Inserts each received mail followed by the files whose cmailid equals its id. It begins
        /// and commits its own transaction only when cmd has none. When an outer transaction
        /// exists, commit and rollback stay with the caller, and an error is only reported in msg.
        /// </summary>
        public async Task<OperationMsg> SaveRecMail(List<oa_myrecmail> mail, List<oa_mailfiles> files)
        {
            OperationMsg msg = new OperationMsg();
            bool btrans = false;
            if (cmd.Transaction == null) btrans=true;
            if (btrans)
            {
                cmd.BeginTransAction();
            }
            try
            {
                foreach (var item in mail)
                {
                    await cmd.InsertAsync<oa_myrecmail>(item);
                    var arr = files.FindAll(a => a.cmailid == item.id);
                    foreach (var f in arr)
                    {
                        await cmd.InsertAsync<oa_mailfiles>(f);
                    }
                }
                msg.bsuc = true;
                if (btrans)
                {
                    cmd.Transaction.Commit();
                }
                return msg;
            }
            catch (Exception ex)
            {
                // Rollback happens only when this method started the transaction.
                if (btrans && cmd.Transaction != null)
                {
                    cmd.Transaction.Rollback();
                }
                msg.bsuc = false;
                msg.msg = ex.Message;
                return msg;
            }

        }
        /// <summary>
        /// Begins a transaction on cmd, saves the sender's copy marked as sent, then for each
        /// recipient inserts a received copy plus a database copy of every attachment file. Any
        /// exception rolls all of this back and returns its message with bsuc false.
        /// </summary>
        public async Task<OperationMsg> SendInnerMail(oa_mymail mail,string basepath)
        {
            OperationMsg msg = new OperationMsg();
            msg.bsuc = true;
            cmd.BeginTransAction();
            try
            {
                mail.bsent = "1";
                // An empty savetype keeps the mail's existing id, so the bs_vouchfiles rows
                // queried next are this mail's own attachments.
                OperationMsg smsg = await SaveMail(mail,"");
                if (!smsg.bsuc)
                {
                    throw new Exception(smsg.msg);
                }
                var arrfile= await cmd.QueryAsync<bs_vouchfiles>("cvoucherid=@key", new { key = mail.id });
                // Recipients are the to list plus the cc list, joined by commas, and cc recipients
                // get their own received copy.
                string strto = mail.mailto;
                if(!string.IsNullOrEmpty(mail.mailcc))
                {
                    strto = strto + "," + mail.mailcc;
                }
                string[] arr = strto.Split(',');
                foreach(var str in arr)
                {
                    // The recipient code is the text before "]" with "[" removed. For example,
                    // "[u01]x" splits into "[u01" and "x" and gives "u01", and a plain "u01" stays
                    // "u01".
                    var arrtmp = str.Split(']');
                    string strtmp = arrtmp[0].Replace("[", "");
                    string strid = Guid.NewGuid().ToString();
                   oa_myrecmail rec=new oa_myrecmail { bdel="0", binnermail="1", bread="0", cattachment=mail.attachment, ccc=mail.mailcc, ccontent=mail.content, cfrom=mail.copercode, copercode=strtmp, ctitle=mail.title, cto=mail.mailto, ddate=DateTime.Now.ToString(FocusDBCommand.DateFormat),id=strid };
                    await cmd.InsertAsync<oa_myrecmail>(rec);
                    foreach (var item in arrfile)
                    {
                        string strpath = GetMailFilePath(basepath, item.cfilename);
                        if (strpath == null)
                        {
                            continue;
                        }
                        oa_mailfiles f = new oa_mailfiles();
                        // OpenOrCreate creates a missing file empty, so that attachment is stored
                        // with zero bytes.
                        using (FileStream stream = new FileStream(strpath, FileMode.OpenOrCreate))
                        {
                            byte[] bytes = new byte[stream.Length];
                            stream.Read(bytes,0,(int)stream.Length);
                            f.cfiledata = bytes;
                        }
                        f.id = Guid.NewGuid();
                        f.cmailid = strid;
                        // The stored name is the attachment's title, while the disk file was found
                        // by cfilename.
                        f.cfilename = item.ctitle;
                        f.dreatedatetime = DateTime.Now.ToString(FocusDBCommand.DateFormat);
                        await cmd.InsertAsync<oa_mailfiles>(f);
                    }
                }
                // Commit comes only after every recipient and file has been inserted, so a partial
                // send is not kept.
                cmd.Transaction.Commit();
            }
            catch (Exception ex)
            {
                msg.bsuc = false;
                msg.msg = ex.Message;
                if (cmd.Transaction != null)
                {
                    cmd.Transaction.Rollback();
                }
            }
            return msg;
        }
        /// <summary>
        /// Inserts or updates the sender's mail and returns its id in result. With savetype "1",
        /// the mail is saved as a new copy: the source mail's attachment rows are duplicated under
        /// a fresh id and the attachment list is rebuilt from their file names. Otherwise, a given
        /// id is updated if its row exists and inserted if not. Errors come back in msg rather than
        /// being thrown.
        /// </summary>
        public async Task<OperationMsg> SaveMail(oa_mymail mail,string savetype)
        {
            OperationMsg msg = new OperationMsg();
            try
            {
                bool bnew = false;
                string strguid = Guid.NewGuid().ToString();
                if (savetype=="1")
                {
                    //从原附件把附件复制一份
                    var arr = await cmd.QueryAsync<bs_vouchfiles>("cvoucherid=@keyid", new { keyid = mail.id });
                    List<string> filenames = new List<string>();
                    foreach(var item in arr)
                    {
                        filenames.Add(item.cfilename);//文件名所有文件list
                        // Each copied attachment row points at the new mail id and gets its own
                        // new id. The file on disk is shared, not copied.
                        item.cvoucherid = strguid;
                        item.id = Guid.NewGuid().ToString();
                        await cmd.InsertAsync<bs_vouchfiles>(item);
                    }
                    mail.attachment = string.Join(",",filenames.ToArray());
                }
                if(!string.IsNullOrEmpty(mail.attachment))
                { 
                    string[] arr = mail.attachment.Split(',');
                    List<string> filenames = new List<string>();
                    foreach (var item in arr)
                    {
                        if(item.Trim()!="")
                        {
                            FileInfo f = new FileInfo(item);
                            filenames.Add(f.Name);
                        }
                    }
                }
                // A missing id or a copy save always inserts under the new GUID.
                if (string.IsNullOrEmpty(mail.id) ||savetype=="1")
                {
                    mail.id = strguid;
                    bnew = true;
                }
                else
                {
                    // An id that is set but has no row is inserted under that same id instead of
                    // being updated.
                    var arr = await cmd.QueryAsync<oa_mymail>("id=@key", new { key=mail.id });
                    if(arr.Count==0)
                    {
                        bnew = true;
                    }
                }
                if (bnew)
                {
                    await cmd.InsertAsync<oa_mymail>(mail);
                }
                else
                {
                    await cmd.UpdateAsync<oa_mymail>(mail);
                }
                msg.result = mail.id;
                msg.bsuc = true;
                return msg;
            }
            catch(Exception ex)
            {
                msg.bsuc = false;
                msg.msg = ex.Message;
                return msg;
            }
           
        }
    }
}
