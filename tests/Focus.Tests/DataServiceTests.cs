/*
 * Integration tests that run the data-service classes against the test database set up by
 * TestHost. Each test first removes its own rows with Clear, then drives one service through its
 * insert, search, update, delete or save methods and checks the rows that come back. It then
 * removes the rows again and closes the service. Every service used here exposes its command as
 * cmd, which the tests also use for raw SQL and to start or inspect a transaction. Most keys carry
 * a ds_ prefix, so the cleanup deletes match only rows these tests create. The mail tests also
 * build a temporary folder in the layout the mail service reads and writes, and delete it at the
 * end.
 */
using Focus.DataService;
using Focus.DBFactory;
using Focus.Entity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Focus.Tests
{
    public class DataServiceTests
    {
        /// <summary>
        /// Deletes every row of table whose field is one of values, with the array passed as the
        /// single parameter v of the in list. Table and field are joined into the SQL text as they
        /// are, so callers pass fixed identifiers. An empty values array still sends the statement.
        /// </summary>
        static async Task Clear(DataSrv srv, string table, string field, params string[] values)
        {
            // The value read from TestHost.App is never used here; only the read itself happens
            // before the delete.
            var app = TestHost.App;
            await srv.cmd.ExecuteSqlAsync("delete from " + table + " where " + field + " in @v", new { v = values });
        }

        [Fact]
        public async Task SystemParametersAreReadCachedAndCleared()
        {
            // Reads the host url of parameter row id '1' so that the finally block can put it back
            // whatever the asserts do.
            var app = TestHost.App;
            var cmd = new FocusDBCommand();
            string url = cmd.QueryFirst<bs_syspara>("id='1'", new { }).chosturl;
            try
            {
                // Stores the url with a slash and a space appended. The next assert expects
                // ParaData to return the url without that tail, while a tail such as /r further
                // down is kept as written.
                await cmd.ExecuteSqlAsync("update bs_syspara set chosturl=@u where id='1'", new { u = url + "/ " });
                bs_sysparasrv.ClearPara();
                Assert.Equal(url, bs_sysparasrv.ParaData.chosturl);
                // Assert.Same shows that the property and the async method return one cached
                // object until ClearPara or RefreshPara replaces it.
                Assert.Same(bs_sysparasrv.ParaData, await bs_sysparasrv.ParaDataAsync());
                bs_sysparasrv.ClearPara();
                Assert.Equal(url, (await bs_sysparasrv.ParaDataAsync()).chosturl);
                await cmd.ExecuteSqlAsync("update bs_syspara set chosturl=@u where id='1'", new { u = url + "/r" });
                // RefreshPara reloads from the table without a ClearPara first, so the /r value
                // written just before is seen at once.
                await bs_sysparasrv.RefreshPara();
                Assert.Equal(url + "/r", bs_sysparasrv.ParaData.chosturl);
                await cmd.ExecuteSqlAsync("update bs_syspara set chosturl=@u where id='1'", new { u = url + "/s" });
                await bs_sysparasrv.RefreshPara();
                Assert.Equal(url + "/s", (await bs_sysparasrv.ParaDataAsync()).chosturl);
            }
            finally
            {
                // Restores the row and drops the cache even when an assert failed, so later tests
                // read the original parameters.
                await cmd.ExecuteSqlAsync("update bs_syspara set chosturl=@u where id='1'", new { u = url });
                bs_sysparasrv.ClearPara();
                cmd.Close();
            }
        }

        [Fact]
        public async Task OperatorsAreInsertedSearchedUpdatedAndDeleted()
        {
            var srv = new pb_operatorsrv();
            await Clear(srv, "pb_operator", "id", "ds_op1", "ds_op2");
            // InsertAsync returns the count of rows written, 1 here.
            Assert.Equal(1, await srv.InsertAsync(new PB_Operator { id = "ds_op1", copercode = "ds_op1", cadcode = "ds_ad" }));
            await srv.InsertAsync(new PB_Operator { id = "ds_op2", copercode = "ds_op2" });
            // The or condition matches ds_op1 only through its cadcode, and Single fails if ds_op2
            // also matched.
            var op = (await srv.SearchAsync("(copercode = @c or cadcode = @c)", new { c = "ds_ad" })).Single();
            op.bislock = "1";
            Assert.Equal(1, await srv.UpdateAsync(op));
            // The sync Search returns an indexable list, which here shows that the bislock change
            // from UpdateAsync reached the table.
            Assert.Equal("1", srv.Search("copercode=@c", new { c = "ds_op1" })[0].bislock);
            Assert.Equal(1, await srv.DeleteAsync(op));
            // DeleteAsync also takes the list found by the like search. Only ds_op2 is left by
            // then, so the count is 1.
            Assert.Equal(1, await srv.DeleteAsync(srv.Search("copercode like 'ds_op%'", new { })));
            Assert.Empty(srv.Search("copercode like 'ds_op%'", new { }));
            srv.Close();
        }

        [Fact]
        public async Task FlowDataIsInsertedOncePerVoucherThenUpdated()
        {
            var srv = new bs_flowdatasrv();
            await Clear(srv, "bs_flowdata", "cvoucherno", "ds_v1");
            // The first save of voucher ds_v1 inserts a row with id ds_f1.
            await srv.SaveAnsync(new bs_flowdata { id = "ds_f1", cvoucherno = "ds_v1", cflowdata = "a", cflowdata1 = "a1" });
            var again = new bs_flowdata { id = "ds_f2", cvoucherno = "ds_v1", cflowdata = "b", cflowdata1 = "b1" };
            // A second save for the same voucher, under another id, returns 1 and adds no row, as
            // the Single below requires.
            Assert.Equal(1, await srv.SaveAnsync(again));
            var row = (await srv.GetAnsync("ds_v1")).Single();
            // The row keeps the first id and the first cflowdata1 while cflowdata takes the new
            // value, giving ds_f1:b:a1.
            Assert.Equal("ds_f1:b:a1", row.id + ":" + row.cflowdata + ":" + row.cflowdata1);
            row.cflowdata1 = "c1";
            Assert.Equal(1, await srv.UpdateAnsync(row));
            Assert.Equal("c1", (await srv.GetAnsync("ds_v1"))[0].cflowdata1);
            Assert.Equal(1, await srv.DeleteAnsync(row));
            Assert.Empty(await srv.GetAnsync("ds_v1"));
            srv.Close();
        }

        [Fact]
        public async Task InvoiceIsSavedInATransactionAndADuplicateRefused()
        {
            var srv = new bs_invoicesrv();
            await Clear(srv, "bs_invoice", "cinvoice_daima", "ds_dm");
            // Starts a transaction on the service's own command, so the three saves below share it
            // until the commit.
            srv.cmd.BeginTransAction();
            Assert.Equal(1, await srv.SaveInvoice(new bs_invoice { id = "ds_i1", cinvoice_daima = "ds_dm", cinvoice_haoma = "001" }));
            var dup = new bs_invoice { id = "ds_i2", cinvoice_daima = "ds_dm", cinvoice_haoma = "001" };
            // The duplicate check finds the first invoice before it is committed, because the
            // check runs inside the same transaction. The exception's message is compared as text.
            Assert.Equal("发票有重复", (await Assert.ThrowsAsync<Exception>(() => srv.SaveInvoice(dup))).Message);
            Assert.Equal(1, await srv.SaveInvoice(new bs_invoice { id = "ds_i3", cinvoice_daima = "ds_dm", cinvoice_haoma = "002" }));
            srv.cmd.Transaction.Commit();
            // A second service has its own command, so this check after the commit reads only
            // committed rows.
            var other = new bs_invoicesrv();
            await Assert.ThrowsAsync<Exception>(() => other.SaveInvoice(dup));
            // Two rows are present: code ds_dm with numbers 001 and 002. The refused duplicate
            // added nothing.
            Assert.Equal(2, (await other.cmd.QueryAsync<bs_invoice>("cinvoice_daima='ds_dm'", new { })).Count);
            await Clear(other, "bs_invoice", "cinvoice_daima", "ds_dm");
            srv.Close();
            other.Close();
        }

        [Fact]
        public async Task MailAccountsAreOnePerOperatorAndAddress()
        {
            var srv = new bs_mailaccountsrv();
            await Clear(srv, "bs_mailaccount", "copercode", "ds_ma");
            var acc = new bs_mailaccount { opercode = "ds_ma", email = "a@x" };
            await srv.SaveData(acc);
            // Saving the same object twice and then a new object with the same operator and
            // address still leaves one row for that address, as the two-element list below shows.
            await srv.SaveData(acc);
            var same = new bs_mailaccount { opercode = "ds_ma", email = "a@x" };
            await srv.SaveData(same);
            await srv.SaveData(new bs_mailaccount { opercode = "ds_ma", email = "b@x" });
            Assert.Equal(new[] { "a@x", "b@x" }, (await srv.GetAccountByUser("ds_ma")).Select(a => a.email).OrderBy(a => a).ToArray());
            // Deleting by same.id removes the stored row for that address, so saving it gave same
            // the id of that row.
            await srv.DeleteData(same.id);
            // Deleting an id that has no row completes without an exception.
            await srv.DeleteData("ds_missing");
            Assert.Equal("b@x", (await srv.GetAccountByUser("ds_ma")).Single().email);
            await Clear(srv, "bs_mailaccount", "copercode", "ds_ma");
            srv.Close();
        }

        [Fact]
        public async Task MailContactsAreSavedByIdAndListed()
        {
            var srv = new bs_mailcontactsrv();
            await Clear(srv, "oa_mailcontact", "copercode", "ds_mc");
            var c = new oa_mailcontact { copercode = "ds_mc" };
            // Both saves of c report result 1.
            Assert.Equal(1, (await srv.SaveContact(c)).result);
            Assert.Equal(1, (await srv.SaveContact(c)).result);
            // The one listed contact carries c.id, so the second save went to the row made by the
            // first.
            Assert.Equal(c.id, (await srv.GetContactByUser("ds_mc")).Single().id);
            await Clear(srv, "oa_mailcontact", "copercode", "ds_mc");
            srv.Close();
        }

        [Fact]
        public async Task ObjectTagsAreDeletedListedAndItemsRead()
        {
            var srv = new bs_objtagsrv();
            await Clear(srv, "bs_tagdata", "ctagccode", "ds_cls");
            // A fresh key per run keeps tags left by earlier runs out of the lists read below.
            string key = Guid.NewGuid().ToString();
            await srv.DoSave(new bs_objtag { ctarget = "ds_t", ckeyid = key, ctagcode = "a" });
            await srv.DoSave(new bs_objtag { ctarget = "ds_t", ckeyid = key, ctagcode = "b" });
            Assert.True((await srv.DoDelete(key, "ds_t", "a")).bsuc);
            // Deleting a tag code that is not attached to the key still reports success.
            Assert.True((await srv.DoDelete(key, "ds_t", "none")).bsuc);
            Assert.Equal("b", (await srv.GetTagData(key, "ds_t")).Single().ctagcode);
            await srv.DoDelete(key, "ds_t", "b");
            // The tag item is inserted straight through cmd, so GetTagItems is checked against a
            // known row of class ds_cls.
            await srv.cmd.InsertAsync(new bs_tagdata { id = "ds_td1", ctagccode = "ds_cls" });
            Assert.Equal("ds_td1", (await srv.GetTagItems("ds_cls")).Single().id);
            srv.Close();
        }

        [Fact]
        public async Task UserTemplatesAreSavedInATransactionAndEditedByContent()
        {
            var srv = new bs_usertmpsrv();
            // Empties the whole template table, because GetUserTmpList returns every row and the
            // counts below depend on it.
            TestHost.Sql("delete from bs_usertmp", srv.cmd);
            // An empty id and, on the next save, a null id both insert a new row, each given its
            // own id, as the NotEqual below checks.
            Assert.True((await srv.SaveUserTmp(new bs_usertmp { id = "", ccontent = "a" })).bsuc);
            // The save leaves no open transaction on the shared command.
            Assert.Null(srv.cmd.Transaction);
            Assert.True((await srv.SaveUserTmp(new bs_usertmp { id = null, ccontent = "b" })).bsuc);
            var list = (List<bs_usertmp>)(await srv.GetUserTmpList()).result;
            Assert.Equal(new[] { "a", "b" }, list.Select(a => a.ccontent).OrderBy(a => a).ToArray());
            string first = list.Single(a => a.ccontent == "a").id, second = list.Single(a => a.ccontent == "b").id;
            Assert.NotEqual(first, second);
            Assert.True((await srv.SaveUserTmp(new bs_usertmp { id = first, ccontent = "y" })).bsuc);
            // Saving with an id that matches no row still reports success but adds no row, since
            // the list still counts 2.
            Assert.True((await srv.SaveUserTmp(new bs_usertmp { id = "999999", ccontent = "z" })).bsuc);
            Assert.Equal("y", ((bs_usertmp)(await srv.GetUserTmp(first)).result).ccontent);
            Assert.Equal(2, ((List<bs_usertmp>)(await srv.GetUserTmpList()).result).Count);
            // A 70000-character content fails the save. The transaction is cleared afterwards, as
            // the next assert checks.
            var tooLong = await srv.SaveUserTmp(new bs_usertmp { id = "", ccontent = new string('x', 70000) });
            Assert.False(tooLong.bsuc);
            Assert.Null(srv.cmd.Transaction);
            Assert.True((await srv.DeleteUserTmp(first)).bsuc);
            // After deletion, GetUserTmp returns a null result rather than failing.
            Assert.Null((await srv.GetUserTmp(first)).result);
            Assert.Equal("b", ((bs_usertmp)(await srv.GetUserTmp(second)).result).ccontent);
            srv.Close();
        }

        [Fact]
        public async Task MailTemplateIsOnePerOperatorAndListedWhenInUse()
        {
            var srv = new oa_mailtemplatesrv();
            await Clear(srv, "oa_mailtemplate", "copercode", "ds_mt");
            var first = new oa_mailtemplate { copercode = "ds_mt", buse = "0" };
            Assert.True((await srv.SaveTemplate(first)).bsuc);
            // The saved template has buse "0", and GetTemplate lists only templates in use, so the
            // list is empty.
            Assert.Empty(await srv.GetTemplate("ds_mt"));
            await srv.SaveTemplate(new oa_mailtemplate { id = "ds_other", copercode = "ds_mt", buse = "1" });
            // The second save for the same operator, under its own id ds_other, ends as one listed
            // template that carries first.id, so each operator has one template row.
            Assert.Equal(first.id, (await srv.GetTemplate("ds_mt")).Single().id);
            await Clear(srv, "oa_mailtemplate", "copercode", "ds_mt");
            srv.Close();
        }

        /// <summary>
        /// Makes a unique temporary base folder and, under it, the sysplat/dataget/mail folder. The
        /// mail service is given the base path, and the test deletes the whole tree at the end.
        /// </summary>
        static string MailFolder(out string basepath)
        {
            basepath = Path.Combine(Path.GetTempPath(), "ds_mail_" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(basepath, "sysplat", "dataget", "mail");
            Directory.CreateDirectory(dir);
            return dir;
        }

        static async Task ClearMail(oa_mymailsrv srv, params string[] users)
        {
            await Clear(srv, "oa_mymail", "copercode", users);
            // Attachment rows are keyed by received-mail id, so they are looked up and deleted
            // before oa_myrecmail is cleared. With no received mail the id list is empty and the
            // delete matches nothing.
            await Clear(srv, "oa_mailfiles", "cmailid", (await srv.cmd.QueryAsync<oa_myrecmail>("copercode in @u", new { u = users })).Select(a => a.id).ToArray());
            await Clear(srv, "oa_myrecmail", "copercode", users);
        }

        [Fact]
        public async Task InnerMailIsSentToEachRecipientWithItsFiles()
        {
            string dir = MailFolder(out string basepath);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
            // Writes a file one level above the mail folder, reachable only through a name that
            // climbs out with "..".
            File.WriteAllText(Path.Combine(dir, "..", "secret.txt"), "no");
            var srv = new oa_mymailsrv();
            await ClearMail(srv, "ds_mfrom", "ds_mto1", "ds_mto2", "ds_mto3");
            // mailto lists recipients as [code]Name pairs separated by commas, here ds_mto1 and
            // ds_mto2. bsent "0" makes the mail a draft.
            var mail = new oa_mymail { copercode = "ds_mfrom", title = "t", content = "c", mailto = "[ds_mto1]One,[ds_mto2]Two", bsent = "0", bdel = "0", ddate = "2024-01-01 10:00:00" };
            Assert.True((await srv.SaveMail(mail, "")).bsuc);
            Assert.Equal(mail.id, (await srv.GetMyDraftMail("ds_mfrom")).Single().id);
            await srv.cmd.InsertAsync(new bs_vouchfiles { id = Guid.NewGuid().ToString(), cvoucherid = mail.id, cfilename = "a.txt", ctitle = "a.txt" });
            // This attachment names the file outside the mail folder. The Single asserts below
            // expect each recipient to receive only a.txt.
            await srv.cmd.InsertAsync(new bs_vouchfiles { id = Guid.NewGuid().ToString(), cvoucherid = mail.id, cfilename = "../secret.txt", ctitle = "secret.txt" });
            // Sending reads the attachment files under basepath and creates one received mail per
            // recipient. The draft then moves to the sent list.
            var sent = await srv.SendInnerMail(mail, basepath);
            Assert.True(sent.bsuc, sent.msg);
            Assert.Null(srv.cmd.Transaction);
            Assert.Empty(await srv.GetMyDraftMail("ds_mfrom"));
            Assert.Equal(mail.id, (await srv.GetMySendMail("ds_mfrom")).Single().id);
            foreach (var to in new[] { "ds_mto1", "ds_mto2" })
            {
                var rec = (await srv.GetMyRecMail(to)).Single();
                // The received copy records the sender's code as cfrom and starts unread.
                Assert.Equal("ds_mfrom:t:0", rec.cfrom + ":" + rec.ctitle + ":" + rec.bread);
                var read = await srv.GetMyRecMailData(rec.id);
                // Opening the mail through GetMyRecMailData marks it read and returns its
                // attachments in result1, here one.
                Assert.Equal("1", ((oa_myrecmail)read.result).bread);
                Assert.Single((List<object>)read.result1);
                Assert.Equal("1", (await srv.GetMyRecMail(to))[0].bread);
                var file = (await srv.cmd.QueryAsync<oa_mailfiles>("cmailid=@m", new { m = rec.id })).Single();
                // The attachment is stored with the bytes read from disk, so its data decodes to
                // the text written at the start.
                Assert.Equal("a.txt:hello", file.cfilename + ":" + Encoding.UTF8.GetString(file.cfiledata));
            }
            // A sent copy that can't be saved sends nothing.
            var bad = new oa_mymail { copercode = "ds_mfrom", title = "t", content = "c", mailto = "[ds_mto3]Three", bsent = "0", bdel = "0", ddate = new string('9', 201) };
            Assert.False((await srv.SendInnerMail(bad, basepath)).bsuc);
            Assert.Empty(await srv.GetMyRecMail("ds_mto3"));
            await ClearMail(srv, "ds_mfrom", "ds_mto1", "ds_mto2", "ds_mto3");
            await Clear(srv, "bs_vouchfiles", "cvoucherid", mail.id);
            srv.Close();
            Directory.Delete(basepath, true);
        }

        [Fact]
        public async Task MailIsRecycledAndDeleted()
        {
            string dir = MailFolder(out string basepath);
            var srv = new oa_mymailsrv();
            await ClearMail(srv, "ds_mdel");
            var recs = new List<oa_myrecmail> { new oa_myrecmail { id = "ds_r1", copercode = "ds_mdel", bdel = "0", ddate = "2024-01-01" }, new oa_myrecmail { id = "ds_r2", copercode = "ds_mdel", bdel = "0", ddate = "2024-01-02" } };
            var files = new List<oa_mailfiles> { new oa_mailfiles { id = Guid.NewGuid(), cmailid = "ds_r2", cfilename = "r2.txt", cfiledata = Encoding.UTF8.GetBytes("r2") } };
            Assert.True((await srv.SaveRecMail(recs, files)).bsuc);
            // Received mail lists newest first, so ds_r2 comes before ds_r1.
            Assert.Equal(new[] { "ds_r2", "ds_r1" }, (await srv.GetMyRecMail("ds_mdel")).Select(a => a.id).ToArray());
            // The comma-separated id list may include an id with no row. The call still succeeds
            // and moves ds_r1 to the deleted list.
            Assert.True((await srv.DemelteRecMailData("ds_r1,ds_none")).bsuc);
            Assert.Equal("ds_r1", (await srv.GetMyDelMail("ds_mdel")).Single().id);
            Assert.Null((await srv.GetMyRecMailData("ds_none")).result);
            // Puts a longer stale file in place of the attachment before it is written back from
            // the stored bytes.
            File.WriteAllText(Path.Combine(dir, "r2.txt"), "old longer");
            await srv.GetMailByKey1("ds_r2", basepath);
            // The file holds exactly "r2". Written over the 10-character "old longer" without
            // truncation, it would read "r2d longer".
            Assert.Equal("r2", File.ReadAllText(Path.Combine(dir, "r2.txt")));
            // The second deletion removes the attachment file and the received mail itself,
            // leaving the received list empty.
            await srv.DemelteRecMailData1("ds_r2", basepath);
            Assert.False(File.Exists(Path.Combine(dir, "r2.txt")));
            Assert.Empty(await srv.GetMyRecMail("ds_mdel"));
            // bsent "1" saves the mail straight into the sent list.
            var mail = new oa_mymail { copercode = "ds_mdel", bsent = "1", bdel = "0", ddate = "2024-01-01" };
            await srv.SaveMail(mail, "");
            // DeleteMySendMail takes the mail out of the sent list, and DeleteMail then removes
            // the row, so GetMailByKey returns null.
            Assert.True((await srv.DeleteMySendMail(mail.id)).bsuc);
            Assert.Empty(await srv.GetMySendMail("ds_mdel"));
            Assert.True((await srv.DeleteMail(mail)).bsuc);
            Assert.Null(await srv.GetMailByKey(mail.id));
            await ClearMail(srv, "ds_mdel");
            await Clear(srv, "bs_vouchfiles", "cvoucherid", "ds_r2");
            await Clear(srv, "oa_mailfiles", "cmailid", "ds_r2");
            srv.Close();
            Directory.Delete(basepath, true);
        }

        [Fact]
        public async Task LoginUserInfoCarriesDepartmentAndCorpIds()
        {
            var srv = new LoginSrv();
            await Clear(srv, "pb_operator", "id", "ds_lu");
            await Clear(srv, "oa_department", "id", "ds_dep");
            await Clear(srv, "oa_corp", "id", "ds_corp");
            // The operator refers to department and corp by code, and each of those rows has a
            // different id.
            await srv.cmd.InsertAsync(new PB_Operator { id = "ds_lu", copercode = "ds_lu", copername = "Lu", cdepcode = "ds_d", ccorpcode = "ds_c" });
            await srv.cmd.InsertAsync(new oa_department { id = "ds_dep", cdepcode = "ds_d" });
            await srv.cmd.InsertAsync(new oa_corp { id = "ds_corp", ccorpcode = "ds_c" });
            var u = await srv.GetUserInfoAsync(" copercode=@opercode", new { opercode = "ds_lu" });
            // The async lookup resolves the department and corp codes into the ids of their rows.
            Assert.Equal("ds_lu:Lu:ds_dep:ds_corp", u.UserCode + ":" + u.UserName + ":" + u.DepId + ":" + u.CorpId);
            var u1 = srv.GetUserInfo(" copercode=@opercode1", new { opercode1 = "ds_lu" });
            // The sync lookup, under another parameter name, returns the codes while DepId stays
            // empty or null.
            Assert.Equal("ds_d:ds_c:", u1.DepCode + ":" + u1.CorpCode + ":" + u1.DepId);
            // An operator with no row gives null rather than an empty user.
            Assert.Null(await srv.GetUserInfoAsync("copercode=@c", new { c = "ds_nobody" }));
            await Clear(srv, "pb_operator", "id", "ds_lu");
            srv.Close();
        }
    }
}
