/*
 * Saves, numbers and deletes vouchers whose layout comes from a data model of one main table and
 * any number of body tables, all read through the shared DataCache. Numbering rules are cached in
 * memory per type code and used by IsAutoCode, CheckCodeRule and GetVouchCode. GetVouchCode draws
 * real flow numbers from a Redis counter, mirrored into PB_Flow, under one process-wide semaphore.
 * SaveVoucher validates the input and runs before-save components, procedures and plugins. It then
 * writes main, attachment and body rows through cmd.Update, logs field changes and runs the
 * after-save hooks. DeleteVoucher wraps back-writing, reference checks and a hard or soft delete
 * in one transaction on cmd.
 */
using Focus.Cache;
using Focus.Common;
using Focus.DBFactory;
using Focus.Entity;
using Focus.Options;
using Focus.Plugins;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DbType = Focus.Options.DbType;

namespace Focus.DataService
{
    /// <summary>
    /// 单据数据保存层
    /// </summary>
    public class VoucherSave
    {

        /// <summary>
        /// Current user. SaveVoucher stamps its UserCode on change-log rows and falls back to
        /// "guest" when it is null. The soft-delete branch of DeleteVoucher reads UserCode and
        /// UserName with no such fallback, so that branch needs a login.
        /// </summary>
        private UserInfo _login = null;

        /// <summary>
        /// Supplies all model metadata read here: voucher main info, model header, column and tab
        /// tables, the component list and the back-write rules. Each call passes the caller's cmd
        /// along.
        /// </summary>
        private DataCache _datacache = null;

        static object lockObject = new object();

        /// <summary>
        /// 信号量
        /// </summary>
        private static SemaphoreSlim slimlock = new SemaphoreSlim(1, 1);

        
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="login"></param>
        /// <param name="datacache"></param>
        public VoucherSave(UserInfo login,DataCache datacache)
        {
            _login = login;
            _datacache = datacache;
        }

        /// <summary>
        /// 获取表类型的数据
        /// </summary>
        /// <returns></returns>
        public async Task<DataTable> GetVoTypeData(FocusDBCommand cmd, string voucherno, string typecode)
        {
            // Numbering rows are cached per type code only. voucherno plays no part in the key, so
            // every voucher with the same type code shares one entry. Example: typecode "PO" uses
            // key "vocode_PO".
            var cache = AppHttpContext.GetSerivce<IMemoryCache>();
            DataTable dt_no = cache.Get<DataTable>("vocode_" + typecode);
            if (dt_no == null)
            {
                // Parameters are cleared before and after because cmd is shared by every query of
                // a save; stale parameters would otherwise be bound to the next statement.
                cmd.ClearPrameter();
                // Returns one row per numbering segment, in ilength order, with the master columns
                // repeated on each row. That is why callers read bautocode, cPreChar, iFlowLen and
                // ccodestruct from row 0. The left join still yields a single row, with null
                // segment columns, when a master has no segments.
                cmd.CommandText = " select * from " + cmd.TablePre + "BS_VouchTypeM with(nolock) left join " + cmd.TablePre + "BS_VouchTypeC with(nolock) on " + cmd.TablePre + "BS_VouchTypeM.id = " + cmd.TablePre + "BS_VouchTypeC.BS_VouchTypeC_id where cCode = @typecode order by ilength  ";
                cmd.AddParameter("typecode", typecode);
                dt_no = (await cmd.ReturnDataSetAsync()).Tables[0];
                cmd.ClearPrameter();
                // Even an empty result is cached for five minutes. For that long an unknown type
                // code stays unknown, and an edited rule stays stale.
                cache.Set("vocode_" + typecode, dt_no,new TimeSpan(0,5,0));
            }
            return dt_no;
        }

        /// <summary>
        /// 是否自动编码
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsAutoCode(FocusDBCommand cmd, string voucherno,string typecode)
        {
            DataTable dt_no = await GetVoTypeData(cmd,voucherno, typecode);
            bool bAuto = false;
            // Only the text "1" in bautocode counts as automatic. A type code with no numbering
            // rows gives false.
            if (dt_no.Rows.Count > 0) 
                bAuto = dt_no.Rows[0]["bautocode"].ToString() == "1" ? true : false;
            return bAuto;
        }

        /// <summary>
        /// 检查编码规则
        /// </summary>
        /// <param name="voucherno"></param>
        /// <param name="typecode"></param>
        /// <returns></returns>
        public async Task CheckCodeRule(FocusDBCommand cmd,string voucherno, string typecode,string vocode,string tbname)
        {
            DataTable dt_no = await GetVoTypeData(cmd, voucherno, typecode);
            // The structure check applies only to manually entered codes with a non-empty
            // ccodestruct. Auto-numbered types and types without a rule return with no checks, and
            // an empty code is rejected only inside this branch.
            if(dt_no.Rows.Count>0 && dt_no.Rows[0]["bautocode"].ToString() != "1" && dt_no.Rows[0]["ccodestruct"].ToString()!="")
            {
                if(vocode=="")
                {
                    throw new Exception("单据编号不能为空");
                }
                // ccodestruct is read as one digit per level, each giving that level's length. A
                // non-digit character makes Convert.ToInt32 throw a FormatException.
                char[] arrRule = dt_no.Rows[0]["ccodestruct"].ToString().ToCharArray();
                bool bpass = false;
                int[] arrlen = new int[arrRule.Length];
                int itmp = 0;
                // arrlen holds running totals: "224" gives 2, 4 and 8, so valid codes are 2, 4 or
                // 8 characters long.
                for(int i=0;i< arrRule.Length;i++)
                {
                    itmp += Convert.ToInt32(arrRule[i].ToString());
                    arrlen[i] = itmp;
                }
                var arrlist = arrlen.ToList();
                
                // List.Find returns 0, the int default, when no running total equals the code
                // length, and the test below turns that into the rule error. With "224", a
                // 5-character code fails here.
                int ival = arrlist.Find(a => a==vocode.Length);
                if(ival<=0)
                {
                    throw new Exception("单据编号规则不合法");
                }
                // The parent length is the previous running total. With "224" and a 4-character
                // code, iindex is 1 and ipre is 2. A 2-character code sits at index 0 and has no
                // parent to check.
                int iindex = arrlist.IndexOf(ival);
                int ipre = 0;
                if(iindex>0)
                {
                    ipre = arrlist[iindex - 1];
                }
                if (ipre > 0)
                {
                    // The parent is the code's first ipre characters and must already exist as a
                    // ccode in tbname, prefixed with cmd.TablePre. With code "0102", a row "01"
                    // must exist. This lookup runs synchronously on the same command.
                    string strPre = vocode.Substring(0,ipre);
                    cmd.ClearPrameter();
                    cmd.CommandText = "select ccode from "+cmd.TablePre+tbname+" where ccode=@ccode";
                    cmd.AddParameter("ccode", strPre);
                    DataTable dt = cmd.ReturnDataSet().Tables[0];
                    cmd.ClearPrameter();
                    if(dt.Rows.Count==0)
                    {
                        throw new Exception("单据编号规则不合法,上级编号不存在");
                    }
                }
            }
        }

        /// <summary>
        /// 获取单据编号
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetVouchCode(DataTable dthead, string voucherno, bool bvirtual,string typecode,FocusDBCommand cmd)
        {
            // There are three outcomes. The result is null when the type code has no numbering
            // rows, and an empty string when the type is not auto-numbered. Otherwise it is
            // cPreChar, then the segment string, then a zero-padded flow number. iFlowLen defaults
            // to 4 when its column is null.
            DataTable dt_no = await GetVoTypeData(cmd, voucherno, typecode);
            bool bAuto = false;
            string strPre = "";
            string strAutoCode = "";
            int iFlowLen = 4;
            if (dt_no.Rows.Count > 0)
            {
                bAuto = dt_no.Rows[0]["bautocode"].ToString() == "1" ? true : false;
                strPre = dt_no.Rows[0]["cPreChar"].ToString();
                if(dt_no.Rows[0]["iFlowLen"] != DBNull.Value)
                {
                    iFlowLen = Convert.ToInt32(dt_no.Rows[0]["iFlowLen"]);
                }
                // Segments are appended in ilength order, and rows with an empty cdatafield are
                // skipped. "&year" adds the four-digit year, while "&month" and "&day" add two
                // digits, so month 3 becomes "03". Any other value names a column of the first
                // head row; its value is appended, or "**" when that value is empty.
                for(int i=0;i< dt_no.Rows.Count;i++)
                {
                    if (dt_no.Rows[i]["cdatafield"].ToString() == "")
                        continue;
                    if(dt_no.Rows[i]["cdatafield"].ToString()=="&year")
                    {
                        strAutoCode += DateTime.Now.Year.ToString();
                    }
                    else if (dt_no.Rows[i]["cdatafield"].ToString() == "&month")
                    {
                        if (DateTime.Now.Month < 10)
                            strAutoCode += "0" + DateTime.Now.Month.ToString();
                        else
                            strAutoCode += DateTime.Now.Month.ToString();
                    }
                    else if (dt_no.Rows[i]["cdatafield"].ToString() == "&day")
                    {
                        if (DateTime.Now.Day < 10)
                            strAutoCode += "0" + DateTime.Now.Day.ToString();
                        else
                            strAutoCode += DateTime.Now.Day.ToString();
                    }
                    else
                    {
                        // dthead needs at least one row and every column named by a segment; a
                        // missing column makes the DataRow indexer throw an ArgumentException.
                        if (dthead.Rows[0][dt_no.Rows[i]["cdatafield"].ToString()].ToString() == "")
                            strAutoCode += "**"; 
                        else
                            strAutoCode += dthead.Rows[0][dt_no.Rows[i]["cdatafield"].ToString()].ToString();
                    }
                }
            }
            else
            {
                return null;
            }
            if (bAuto)
            {
                // A virtual code only previews the next number: it reads iFlow+1 from PB_Flow
                // without writing, so two previews can show the same code. With no PB_Flow row the
                // scalar is null and the flow is 1; a row with a null iFlow also gives 1 through
                // isnull.
                if (bvirtual)
                {
                    string strCode = "1";
                    cmd.ClearPrameter();
                    cmd.CommandText = "select isnull(iFlow,0)+1 from " + cmd.TablePre + "PB_Flow where cVoucherNo = @voucherno and cprecode=@precode";
                    cmd.AddParameter("voucherno", voucherno);
                    cmd.AddParameter("precode", strAutoCode);
                    object obj =await cmd.ExecuteScalarAsync();
                    cmd.ClearPrameter();
                    if (obj != null)
                    {
                        strCode = obj.ToString();
                    }
                    else
                    {
                        strCode = "1";
                    }
                    // The flow number may not be longer than iFlowLen. A flow of 10000 with the
                    // default length 4 throws instead of widening the code.
                    if (iFlowLen - strCode.Length < 0)
                    {
                        throw new Exception("单据编号流水长度不足");
                    }
                    // Padding takes iFlowLen minus the flow length zeros from a 14-zero string, so
                    // iFlowLen must be at most 14. Example: iFlowLen 4, prefix "PO", segment
                    // string "AB" and flow 27 give "PO" + "AB" + "00" + "27", that is "POAB0027".
                    return strPre + strAutoCode + "00000000000000".Substring(0, iFlowLen).Substring(0, iFlowLen - strCode.Length) + strCode;
                }
                else
                {
                    string strCode = "1";
                    // slimlock is static with a single slot, so only one real number is drawn at a
                    // time across every VoucherSave instance in this process. The finally block
                    // releases it even when a query or the counter call throws.
                    await slimlock.WaitAsync();
                    long inum = 1;
                    try
                    {
                        // Underscores inside voucherno and the segment string become "$", so the
                        // "_" separators between the parts stay unambiguous. Example: voucherno
                        // "po_m", segments "AB" and typecode "T1" give "focuscoding_po$m_AB_T1". A
                        // different segment string, such as a new month, gets its own key and its
                        // own PB_Flow row, so numbering restarts there.
                        string cachekey = "focuscoding_" + voucherno.Replace("_", "$") + "_" + strAutoCode.Replace("_", "$")+"_"+typecode;
                        // With no counter key, the counter is seeded from the stored PB_Flow row
                        // for this voucher and segment string, so numbering continues from the
                        // database value.
                        if (!await RedisCacheHelper.Instance.ExistsAsync(cachekey))
                        {
                            cmd.ClearPrameter();
                            // Dialect-specific concatenation builds "iFlow,id": || for Oracle and
                            // DaMeng, concat for MySQL, and + for any other database. Only the
                            // iFlow part is read below.
                            if (cmd.DbModel == DbType.Oracle||cmd.DbModel== DbType.DaMeng)
                            {
                                cmd.CommandText = "select cast(iFlow as varchar(10))||','||cast(id as varchar(10)) from " + cmd.TablePre + "PB_Flow where cVoucherNo = @voucherno and cprecode=@precode";
                            }
                            else if (cmd.DbModel == DbType.MySql)
                            {
                                cmd.CommandText = "select concat(iFlow,',',id) from " + cmd.TablePre + "PB_Flow where cVoucherNo = @voucherno and cprecode=@precode";
                            }
                            else
                            {
                                cmd.CommandText = "select cast(iFlow as varchar(10))+','+cast(id as varchar(10)) from " + cmd.TablePre + "PB_Flow where cVoucherNo = @voucherno and cprecode=@precode";
                            }
                            cmd.AddParameter("voucherno", voucherno);
                            cmd.AddParameter("precode", strAutoCode);
                            object obj = await cmd.ExecuteScalarAsync();
                            if (obj != null)
                            {
                                string[] arr = obj.ToString().Split(',');
                                int iflow = Convert.ToInt32(arr[0]);
                                // An existing row seeds the counter with iflow + 1. The value
                                // StringIncrement returns becomes this voucher's flow number.
                                inum = await RedisCacheHelper.Instance.StringIncrement(cachekey, iflow + 1);
                            }
                            else
                            {
                                // When no row exists yet, a PB_Flow row with iFlow 1 is inserted
                                // before the counter call. Parameters are not cleared in between,
                                // so the insert reuses the voucherno and precode parameters bound
                                // for the select.
                                cmd.CommandText = " insert into " + cmd.TablePre + "PB_Flow (cVoucherNo,iFlow,cprecode) values ( @voucherno,1,@precode) ";
                                await cmd.ExeNonQueryAsync();
                                inum = await RedisCacheHelper.Instance.StringIncrement(cachekey);
                            }
                            cmd.ClearPrameter();
                        }
                        else
                        {
                            // When the key exists, the Redis counter alone supplies the next
                            // number, and the database is only updated afterwards.
                            inum = await RedisCacheHelper.Instance.StringIncrement(cachekey);
                        }
                        // The stored flow follows the cache, so a lost cache key goes on from the last number.
                        cmd.ClearPrameter();
                        cmd.CommandText = " update " + cmd.TablePre + "PB_Flow set iFlow=@iflow where cVoucherNo = @voucherno and cprecode=@precode";
                        cmd.AddParameter("iflow", inum);
                        cmd.AddParameter("voucherno", voucherno);
                        cmd.AddParameter("precode", strAutoCode);
                        await cmd.ExeNonQueryAsync();
                        cmd.ClearPrameter();
                    }
                    finally
                    {
                        slimlock.Release();
                    }
                    strCode = inum.ToString();
                  
                    if (iFlowLen - strCode.Length < 0)
                    {
                        throw new Exception("单据编号流水长度不足");
                    }
                    return strPre + strAutoCode + "00000000000000".Substring(0, iFlowLen).Substring(0, iFlowLen - strCode.Length) + strCode;
                }
            }
            return "";
        }


        /// <summary>
        /// 删除指定单据的缓存信息
        /// </summary>
        /// <param name="voucherno"></param>
        private async  Task ClearCache(string voucherno)
        {
            // The comparison ignores case, so "BS_SysPara" also triggers ClearPara. Only these two
            // voucher numbers clear anything; for every other voucher this does nothing.
            if(voucherno.ToLower()== "bs_syspara")
            {
                bs_sysparasrv.ClearPara();
            }
            if (voucherno.ToLower() == "bs_compnent")
            {
                await RedisCacheHelper.Instance.DeleteAsync("vouchercomponent");
            }
        }


        /// <summary>
        /// 单据回写处理
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="voucherno"></param>
        /// <param name="keyid"></param>
        /// <param name="baftersave"></param>
        /// <returns></returns>
        public async Task BackWriteTable(FocusDBCommand cmd, string voucherno,string keyid,bool baftersave)
        {
            // Model columns come from the resolved model code and the back-write rules from the
            // voucher number. strmaintb is the table of the first head column that names a table.
            // If no head column does, it stays empty.
            DataTable dtmodel = await _datacache.GetVoucherModelc(cmd, await ModalCode(cmd, voucherno));
            DataTable dtback = await _datacache.GetBackWrite(cmd, voucherno);
            string strmaintb = "";
            DataRow[] arrtmp = dtmodel.Select("bhead='是' and isnull(ctablename,'')<>''");
            if(arrtmp.Length!=0)
            {
                strmaintb = arrtmp[0]["ctablename"].ToString();
            }
            // Each rule r writes into the table named by r["ctablename"]. dtbackc holds its
            // matching pairs: cmodelfield on this voucher, cbackfield on the target. dtbackc1
            // holds its totals: csumtype applied to csumfield, written into cfield.
            foreach (DataRow r in dtback.Rows)
            {
                DataTable dtbackc = await _datacache.GetBackWritec(cmd, r["id"].ToString());
                DataTable dtbackc1 = await _datacache.GetBackWritec1(cmd, r["id"].ToString());
                List<string> arrtb = new List<string>();
                // Collects the distinct tables that hold the summed fields. A field unknown to the
                // model, or one with no table, is ignored.
                foreach (DataRow r1 in dtbackc1.Rows)
                {
                    DataRow[] arr = dtmodel.Select("cfieldname='" + r1["csumfield"].ToString() + "'");
                    if (arr.Length != 0)
                    {
                        if(arr[0]["ctablename"].ToString()!="")
                        {
                            if(arrtb.Find(b=>b== arr[0]["ctablename"].ToString())==null)
                            {
                                arrtb.Add(arr[0]["ctablename"].ToString());
                            }
                        }
                    }
                }
                // A rule may total across at most two of this model's tables. When there are two,
                // one must be the main table, because the query below only joins other tables onto
                // the main one.
                if(arrtb.Count>2)
                {
                    throw new Exception("回写规则中，涉及本数据模型的表个数不应该超过2个");
                }
                if (arrtb.Count == 2)
                {
                    if (arrtb.Find(a => a == strmaintb)==null)
                    {
                        throw new Exception("回写规则中，涉及本数据模型的表如果为2个，必须包含主表");
                    }
                }

                string strtmp = "";
                string strtmpwhere = "";
                // The base query starts from the main table. Its "*" is a placeholder that is
                // replaced twice below: first by the matching fields, later by the totals.
                strtmp = "select * from " + cmd.TablePre + strmaintb;
                foreach(DataRow row in dtbackc.Rows)
                {
                    // A matching field outside the main table adds one left join for its table,
                    // linked through "<table>_id = main.id". The IndexOf test keeps a table from
                    // being joined twice.
                    DataRow[] arrtmp1 = dtmodel.Select("cfieldname='"+row["cmodelfield"].ToString()+ "' and isnull(ctablename,'')<>'"+strmaintb+"'");
                    if(arrtmp1.Length!=0)
                    {
                        string strtb = cmd.TablePre + arrtmp1[0]["ctablename"].ToString();
                        if (strtmp.IndexOf(" left join " + strtb + " on ") < 0)
                        {
                            strtmp = strtmp + " left join " + strtb +" on "+ strtb + "."+ arrtmp1[0]["ctablename"].ToString() + "_id=" + cmd.TablePre + strmaintb + ".id";
                        }
                    }
                    // A cbackfield containing a quote is a literal rather than a target column. It
                    // becomes a fixed filter on the model side, for example " and cstatus='1'"
                    // with cstatus as the cmodelfield.
                    if (row["cbackfield"].ToString().IndexOf("'") >= 0)
                    {
                        strtmpwhere = strtmpwhere + " and " + row["cmodelfield"].ToString() + "=" + row["cbackfield"].ToString();
                    }
                }

                // strselect lists every cmodelfield, literal pairs included. The leading comma is
                // removed, so fields a and b give "a,b".
                string strselect = "";
                foreach(DataRow row in dtbackc.Rows)
                {
                    strselect = strselect + "," + row["cmodelfield"].ToString();
                }
                if(strselect.Length>0)
                {
                    strselect = strselect.Remove(0,1);
                }

                // Restricts the matching query to this voucher's main id plus the literal filters.
                // Each result row is one combination of matching values to total for.
                string strtmp1 = strtmp.Replace("*", strselect)+" where "+cmd.TablePre + strmaintb+".id=@keyid "+ strtmpwhere;
                cmd.ClearPrameter();
                cmd.CommandText = strtmp1;
                cmd.AddParameter("keyid", keyid);
                DataTable dtwhere = (await cmd.ReturnDataSetAsync()).Tables[0];
                cmd.ClearPrameter();
                string strsum = "";
                // Builds the totals list, each expression aliased to its own field name. csumtype
                // SUM with csumfield iqty gives "SUM(iqty) iqty", which is why dtsum can be read
                // by csumfield.
                foreach (DataRow row in dtbackc1.Rows)
                {
                    strsum = strsum + "," +row["csumtype"].ToString()+"("+ row["csumfield"].ToString() +") "+ row["csumfield"].ToString();
                }
                if(strsum!="")
                {
                    strsum = strsum.Remove(0,1);
                }
                foreach (DataRow row in dtwhere.Rows)
                {
                    string strtmpwhere1 = "";
                    // Each selected field is bound to @w plus its first index in arrsel: fields a
                    // and b give " and a=@w0 and b=@w1". Removing the first character leaves "and
                    // a=@w0 and b=@w1", which follows " where 1=1 ".
                    var arrsel = strselect.Split(',').ToList();
                    arrsel.ForEach(a => {
                        strtmpwhere1 = strtmpwhere1 + " and " + a + "=@w" + arrsel.IndexOf(a);
                    });
                    if(strtmpwhere1!="")
                    {
                        strtmpwhere1 = strtmpwhere1.Remove(0, 1);
                    }
                    string strupwhere = "";
                    var upparam = new Dictionary<string, object>();
                    // Only non-literal pairs become conditions on the target table. They are
                    // numbered @u0, @u1 and so on in upparam, with values taken from this matching
                    // row; literal pairs have already filtered the source side.
                    foreach (DataRow row1 in dtbackc.Rows)
                    {
                        if (row1["cbackfield"].ToString().IndexOf("'") < 0)
                        {
                            strupwhere = strupwhere + " and " + row1["cbackfield"].ToString() + "=@u" + upparam.Count;
                            upparam.Add("u" + upparam.Count, row[row1["cmodelfield"].ToString()].ToString());
                        }
                    }
                    cmd.ClearPrameter();
                    // Distinct adds each field's parameter once, because a repeated field name
                    // maps to the same @w index. a.Trim() strips spaces before the column lookup.
                    arrsel.Distinct().ToList().ForEach(a => cmd.AddParameter("w" + arrsel.IndexOf(a), row[a.Trim()].ToString()));
                    // After a save, the totals include this voucher. Before a delete, they leave
                    // out rows whose id is keyid, so the target gets the totals as they will be
                    // once this voucher is gone.
                    if(baftersave)
                    {
                        cmd.CommandText = strtmp.Replace("*", strsum) + " where 1=1 " + strtmpwhere1;
                    }
                    else
                    {
                        cmd.CommandText = strtmp.Replace("*", strsum) + " where 1=1 " + strtmpwhere1+" and id !=@keyid";
                        cmd.AddParameter("keyid", keyid);
                    }
                    DataTable dtsum = (await cmd.ReturnDataSetAsync()).Tables[0];
                    cmd.ClearPrameter();
                    if(dtsum.Rows.Count>0)
                    {
                        string strtmp2 = "";
                        foreach (DataRow row1 in dtbackc1.Rows)
                        {
                            string strval = "null";
                            // A null total becomes the SQL literal null. Any other total is
                            // written as its ToString text directly into the SET list, for example
                            // "iqtyout=15".
                            if (dtsum.Rows[0][row1["csumfield"].ToString()] != DBNull.Value)
                            {
                                strval = dtsum.Rows[0][row1["csumfield"].ToString()].ToString();
                            }
                            strtmp2 = strtmp2 + "," + row1["cfield"].ToString() + "=" + strval;
                        }
                        if(strtmp2 != "")
                        {
                            strtmp2 = strtmp2.Remove(0, 1);
                        }
                        // The update runs through ExecuteSqlAsync with upparam and
                        // cmd.Transaction, so it joins whatever transaction the caller opened on
                        // cmd, as DeleteVoucher does.
                        string strsql = " update " + cmd.TablePre + r["ctablename"].ToString() + " set " + strtmp2 + " where 1=1 " + strupwhere;
                        await cmd.ExecuteSqlAsync(strsql, upparam, cmd.Transaction);
                    }
                    else
                    {
                        //为了汇总公式兼容带值
                        string strtmp2 = "";

                        // When the totals query returns no row, every target field of the rule is
                        // set to null under the same conditions.
                        foreach (DataRow row1 in dtbackc1.Rows)
                        {
                            string strval = "null";
                            strtmp2 = strtmp2 + "," + row1["cfield"].ToString() + "=" + strval;
                        }
                        if (strtmp2 != "")
                        {
                            strtmp2 = strtmp2.Remove(0, 1);
                        }
                        string strsql = " update " + cmd.TablePre + r["ctablename"].ToString() + " set " + strtmp2 + " where 1=1 " + strupwhere;
                        await cmd.ExecuteSqlAsync(strsql, upparam, cmd.Transaction);

                    }
                }
            }
        }

        /// <summary>
        /// 保存单据数据
        /// </summary>
        /// <param name="voucherno">单据编号</param>
        /// <param name="dthead">表头数据</param>
        /// <param name="dsbody"></param>
        /// <returns></returns>
        public async Task<VoucherSaveResult> SaveVoucher(FocusDBCommand cmd, string voucherno, DataTable dthead, DataSet dsbody, Hashtable hasdel, string fileid)
        {
            // No transaction is opened here; the caller decides whether the steps below commit
            // together. Failures come back two ways. Validation problems return a result with Suc
            // false and a message, while required-field lists, hook errors and reference checks
            // throw.
            VoucherSaveResult result = new VoucherSaveResult();
            //1-是否存在相应的数据模型以及表设计
            bool bLog = false;


            // The model code is the voucher's cmodalcode, or the voucher number when that is empty
            // or missing, the same rule as ModalCode.
            DataTable dtvochead =await _datacache.GetVoucherMainInfo(cmd,voucherno);
            string str_modal_c = "";
            if (dtvochead.Rows.Count > 0)
            {
                str_modal_c = dtvochead.Rows[0]["cmodalcode"].ToString();
            }
            if (str_modal_c == "")
            {
                str_modal_c = voucherno;
            }
            DataTable dtmodal = await _datacache.GetVoucherModelm(cmd, str_modal_c);

            DataTable dtmodel = await _datacache.GetVoucherModelc(cmd, str_modal_c);

            DataTable dttab = await _datacache.GetVoModelTab(cmd, str_modal_c);


            // blogdetail "1" turns on field-level change rows in pb_logdetail for both the main
            // and the body tables.
            if (dtmodal.Rows.Count > 0)
            {
                if (dtmodal.Rows[0]["blogdetail"].ToString() == "1")
                {
                    bLog = true;
                }
            }

            // The tab marked bmain='1' names the main table; without one the save stops before any
            // database write.
            DataRow[] arrmoduleHead = dttab.Select("bmain='1'");
            string strMainTable = "";
            if (arrmoduleHead.Length > 0)
            {
                strMainTable = arrmoduleHead[0]["ctablename"].ToString();
            }
            else
            {
                result.Suc = false;
                result.Message = "数据模型不存在";
                return result;
            }


            if (dthead.Rows.Count == 0)
            {
                result.Suc = false;
                result.Message = "表头数据不存在";
                return result;
            }
            // An empty id marks a new voucher and gets a fresh GUID here. dthead itself keeps the
            // empty id, so the before-save components and plugin below still see it empty.
            string strKeyid = dthead.Rows[0]["id"].ToString(); //单据保存的主键

            bool bnew = false;
            if(strKeyid == "")
            {
                strKeyid = Guid.NewGuid().ToString();
                bnew = true; // 新增表示
            }

            //检查表头必填字段
            DataRow[] arrhead = dtmodel.Select("bhead='是' and bnull='否'");
            // Required head fields are those with bhead '是' and bnull '否'. Only fields present
            // among dthead's columns are checked, and all empty ones are gathered into one
            // exception rather than failing on the first.
            List<string> arrstrnull = new List<string>();
            foreach(DataRow row in arrhead)
            {
                string strfield = row["cfieldname"].ToString();
                if(dthead.Columns.Contains(strfield))
                {
                    if(dthead.Rows[0][strfield]==null || dthead.Rows[0][strfield]==DBNull.Value || dthead.Rows[0][strfield].ToString()=="")
                    {
                        arrstrnull.Add(row["cdescription"].ToString());
                    }
                }
            }
            if (arrstrnull.Count>0)
            {
                throw new Exception("如下字段为必填项:[ "+ string.Join(",", arrstrnull) + " ]");
            }

            // The array holds the same DataTable objects as dsbody, so row changes a component
            // makes through it are what gets saved below.
            DataTable[] arrsave = new DataTable[dsbody.Tables.Count];
            for (int i = 0; i < dsbody.Tables.Count; i++)
            {
                arrsave[i]= dsbody.Tables[i];
            }
            // strstate ("add" or "edit") goes to the stored procedures and plugins, and billstate
            // goes to the components.
            string strstate = bnew ? "add" : "edit";
            BillState billstate =BillState.Create;
            if (!bnew)
                billstate = BillState.Edit;


            //vouchersave
            DataTable dtCompnent = await _datacache.GetCompnent(cmd);
            // Before-save components are the component rows for this voucher with interface
            // IBeforVoucherSave, run in isort order. Each is created by reflection from cassembly
            // and cclassname, and an exception from any of them aborts the save.
            DataRow[] arrCompnent_before = dtCompnent.Select("cvoucherno='" + voucherno + "' and cinterfacename='IBeforVoucherSave'", "isort");
            if (arrCompnent_before.Length > 0)
            {
                foreach (DataRow rcompnent in arrCompnent_before)
                {
                    Type mytype = Assembly.Load(rcompnent["cassembly"].ToString()).GetType(rcompnent["cclassname"].ToString());
                    IBeforVoucherSave target = (IBeforVoucherSave)Activator.CreateInstance(mytype);
                    // id is a local copy passed by ref, so a value a component assigns to it is
                    // not read back.
                    string id = dthead.Rows[0]["id"].ToString();
                    target.BeforVoucherSave(ref id, voucherno, dthead, arrsave, billstate, cmd);
                }
            }
            // On Oracle, an explicit column list from GetFieldsByTable replaces "*".
            string strSel = "*";
            if(cmd.DbModel==DbType.Oracle)
            {
                strSel = await cmd.GetFieldsByTable(strMainTable);
            }
            cmd.ClearPrameter();
            // Loads the stored main row so dt has the table's columns. A new voucher finds nothing
            // and gets the blank row created next.
            cmd.CommandText = "select "+ strSel + " from " + cmd.TablePre + strMainTable + " where id=@keyid";
            cmd.AddParameter("keyid", strKeyid);
            DataTable dt = (await cmd.ReturnDataSetAsync1()).Tables[0];
            cmd.ClearPrameter();
            DataRow r = dt.NewRow();
            DataRow[] arrhm = dtmodel.Select("bhead='是'"); //表头字段模型


            //根据之前的表头格式，重新循环给表头赋值
            if(dt.Rows.Count==0)
            { 
                dt.Rows.Add(r);
            }
            // r always ends up as dt's only row: the stored one on edit, the freshly added one on
            // insert. Both paths then fill it the same way.
            r = dt.Rows[0];
            string strkeydwhere = ""; //==》查找是否重复单据的条件
            List<string> arrkeyval = new List<string>();
            for (int i = 0; i < arrhm.Length; i++)
            {
                string strfield = arrhm[i]["cfieldname"].ToString(); //数据字段
                string strnull = arrhm[i]["bnull"].ToString();

                // Every head field the table has, except id, is copied from dthead. A table column
                // that dthead lacks makes the indexer throw.
                if(dt.Columns.Contains(strfield) && strfield.ToLower()!="id")
                {

                    // The double negative is true for Oracle, MySQL and DaMeng. On those, model
                    // types '日期' and '时间' are stored as text in FocusDBCommand.DateFormat, and
                    // empty values pass through unchanged. Other databases get the raw value.
                    if (!(cmd.DbModel != DbType.Oracle && cmd.DbModel != DbType.MySql) || cmd.DbModel == DbType.DaMeng)
                    {
                        DataRow[] dtM = dtmodel.Select("cfieldname='" + strfield + "'");
                        if (dtM.Length > 0 && (dtM[0]["cdbtype"].ToString() == "日期" || dtM[0]["cdbtype"].ToString() == "时间"))
                        {
                            if (dthead.Rows[0][strfield].ToString() != "")
                            {
                                r[strfield] = Convert.ToDateTime(dthead.Rows[0][strfield]).ToString(FocusDBCommand.DateFormat);
                            }
                            else
                            {
                                r[strfield] = dthead.Rows[0][strfield];
                            }

                        }
                        else
                        {
                            r[strfield] = dthead.Rows[0][strfield];
                        }
                    }
                    else
                    {
                        r[strfield] = dthead.Rows[0][strfield];
                    }

                }

               

                // This second required check reads the value after copying, and it returns a
                // failure result instead of throwing.
                if (strnull == "否")
                {
                    if (dt.Columns.Contains(strfield))
                    {
                        if (r[strfield] == DBNull.Value || r[strfield].ToString()=="")
                        {
                            result.Suc = false;
                            result.Message = "字段[" + arrhm[i]["cdescription"].ToString() + "]不允许为空";
                            return result;
                        }
                    }
                }

                // Fields with bKeyField '是' form the duplicate test. Each adds " and field =
                // @keyfieldN", N being the count so far, so two key fields use @keyfield0 and
                // @keyfield1.
                if (arrhm[i]["bKeyField"].ToString() == "是")
                {
                    strkeydwhere = strkeydwhere + " and " + strfield + " = @keyfield" + arrkeyval.Count;
                    arrkeyval.Add(dthead.Rows[0][strfield].ToString());
                    //检查单据是否重复
                }
            }
            // The key is written after the loop, because the loop skips id and must not leave it
            // blank or overwrite it.
            r["id"] = strKeyid;

            //按表检查表体的必填项
            DataRow[] arrtab = dttab.Select("bmain='0'");
            // Body tabs are those with bmain='0'. A tab whose table is absent from dsbody is
            // skipped here and again when saving.
            foreach (DataRow rtab in arrtab)
            {
                string tbname = rtab["ctablename"].ToString();
                DataTable dt1 = dsbody.Tables[tbname];
                if (dt1 == null)
                {
                    continue;
                }
                // Body columns are tied to a tab by title (cTabText equal to ctabtitle), not by
                // table name. A required column missing from the posted table fails even when that
                // table has no rows.
                DataRow[] arrbody = dtmodel.Select("cTabText='" + rtab["ctabtitle"].ToString() + "'");
                for (int i = 0; i < arrbody.Length; i++)
                {
                    string strfield = arrbody[i]["cfieldname"].ToString(); //数据字段
                    string strnull = arrbody[i]["bnull"].ToString();
                    if (strnull == "否")
                    {
                        if (dt1.Columns.Contains(strfield))
                        {
                            foreach(DataRow rcheck in dt1.Rows)
                            {
                                if (rcheck[strfield] == DBNull.Value || rcheck[strfield].ToString()=="")
                                {
                                    result.Suc = false;
                                    result.Message = "字段[" + arrbody[i]["cdescription"].ToString() + "]不允许为空";
                                    return result;
                                }
                            }
                        }
                        else
                        {
                            result.Suc = false;
                            result.Message = "字段[" + arrbody[i]["cdescription"].ToString() + "]不允许为空";
                            return result;
                        }
                    }
                }
            }
            // A new voucher is a duplicate when any stored row matches all key fields; an edited
            // one only when a row with another id matches. The time stamp is text in DateFormat1
            // on Oracle, MySQL and DaMeng, and DateTime's current-culture text elsewhere.
            if (bnew)
            {
                if (strkeydwhere != "")
                {
                    cmd.ClearPrameter();
                    cmd.CommandText = " select * from " + cmd.TablePre + strMainTable + " with(nolock) where 1=1 " + strkeydwhere;
                    for (int ik = 0; ik < arrkeyval.Count; ik++)
                    {
                        cmd.AddParameter("keyfield" + ik, arrkeyval[ik]);
                    }
                       DataTable dt1 = (await cmd.ReturnDataSetAsync()).Tables[0];
                    cmd.ClearPrameter();


                    if (dt1.Rows.Count > 0)
                    {
                        result.Suc = false;
                        result.Message = "存在重复单据记录";
                        return result;
                    }
                }

                if (!(cmd.DbModel != DbType.Oracle && cmd.DbModel != DbType.MySql) || cmd.DbModel == DbType.DaMeng)
                {
                    r["dcreatetime"] = DateTime.Now.ToString(FocusDBCommand.DateFormat1);
                }
                else
                {
                    r["dcreatetime"] = DateTime.Now.ToString();
                }

            }
            else
            {
                if(strkeydwhere!="")
                {
                        cmd.ClearPrameter();
                        cmd.CommandText = " select * from " + cmd.TablePre + strMainTable + " with(nolock) where id !=@keyid " + strkeydwhere;
                        cmd.AddParameter("keyid", strKeyid);
                        for (int ik = 0; ik < arrkeyval.Count; ik++)
                        {
                            cmd.AddParameter("keyfield" + ik, arrkeyval[ik]);
                        }
                        DataTable dt1 = (await cmd.ReturnDataSetAsync()).Tables[0];
                        cmd.ClearPrameter();
                    
                    if (dt1.Rows.Count > 0)
                    {
                        result.Suc = false;
                        result.Message = "存在重复单据记录";
                        return result;
                    }
                }

                if (!(cmd.DbModel != DbType.Oracle && cmd.DbModel != DbType.MySql) || cmd.DbModel == DbType.DaMeng)
                {
                    r["dmodifytime"] = DateTime.Now.ToString(FocusDBCommand.DateFormat1);
                }
                else
                {
                    r["dmodifytime"] = DateTime.Now.ToString();
                }
               
            }

            // cbeforesave names a stored procedure, prefixed with TablePre, that receives
            // voucherno, keyid and state. It runs after validation and the components but before
            // the plugin. CommandType is set back to Text for the queries that follow. dtmodal
            // must hold a row here.
            if(dtmodal.Rows[0]["cbeforesave"].ToString()!="")
            {
                cmd.ClearPrameter();
                cmd.CommandText = cmd.TablePre + dtmodal.Rows[0]["cbeforesave"].ToString();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.AddParameter("voucherno", voucherno);
                cmd.AddParameter("keyid", strKeyid);
                cmd.AddParameter("state", strstate);
                await cmd.ExeNonQueryAsync();
                cmd.CommandType = CommandType.Text;
                cmd.ClearPrameter();
            }


            //voucherplugin
            VoucherActionInfo voinfo = new VoucherActionInfo
            {
                Voucherno = voucherno,
                KeyID = dthead.Rows[0]["id"].ToString(),
                State = strstate,
                action = VoucherAction.beforesave,
                billstate = billstate,
                dthead = dthead,
                dtbody = arrsave
            };
            // The before-save plugin receives the head's own id, which is still empty for a new
            // voucher.
            VoucherPlugin vopl = new VoucherPlugin(cmd,_login);
            voinfo.ProdParams.Add("voucherno", voucherno);
            voinfo.ProdParams.Add("keyid", dthead.Rows[0]["id"].ToString());
            voinfo.ProdParams.Add("state", strstate);
            await vopl.PluginExcute(voinfo);
            DataTable dthis = null;
            // With detailed logging on an edit, the stored main row is read before the update, so
            // the later comparison has the old values.
            if(bLog)
            {
                //保存日志
                if (bnew == false)
                {
                    //修改之前需要获取原来的值
                    cmd.ClearPrameter();
                    cmd.CommandText = "select * from " + cmd.TablePre + strMainTable + " where id=@keyid";
                    cmd.AddParameter("keyid", strKeyid);

                    dthis = cmd.ReturnDataSet().Tables[0];
                    cmd.ClearPrameter();
                }
            }
            // One log id groups every detail row written by this save.
            string strlogid = Guid.NewGuid().ToString();//日志ID

            //2-保存修改主表数据
            string strmodifydate = DateTime.Now.ToString(FocusDBCommand.DateFormat);
            
            string strcode = "guest";
            if (_login != null)
            {
                strcode = _login.UserCode;
            }

            //处理数值类型的数据
            DataRow[] arrM = dtmodel.Select("bhead='是' and cdbtype='数字'");
            // Numeric head fields are rounded to idigital places, 0 when null, using Math.Round's
            // default to-even rule: 3.14159 with 2 gives 3.14, and 2.5 with 0 gives 2.
            foreach(DataRow r1 in arrM)
            {
                string strfield = r1["cfieldname"].ToString();
                if (dt.Columns.Contains(strfield)==false)
                    continue;
                if (dt.Rows[0][strfield]!=DBNull.Value && dt.Rows[0][strfield].ToString()!="")
                {
                    int iidigital = 0;
                    if (r1["idigital"]!=DBNull.Value)
                    {
                        iidigital = Convert.ToInt32(r1["idigital"]);
                    }
                    dt.Rows[0][strfield] = Math.Round(Convert.ToDecimal(dt.Rows[0][strfield]), iidigital);
                }
            }
            // The main row goes to cmd.Update with the main table name and id as key column. This
            // happens before the body tables, so body rows are written after their parent.
            cmd.Update(dt.DataSet,strMainTable, "id");
            //附件处理
            cmd.ClearPrameter();
            // Attachments posted under the temporary fileid are moved to the saved key, and btmp
            // is set to "0". AcceptChanges first marks the loaded rows unchanged, so the edits
            // below are what the update sees as modifications.
            cmd.CommandText = "select * from " + cmd.TablePre + "bs_vouchfiles where cvoucherid=@fileid and cvoucherno=@voucherno";
            cmd.AddParameter("fileid", fileid);
            cmd.AddParameter("voucherno", voucherno);
            DataTable dtfile = (await cmd.ReturnDataSetAsync1()).Tables[0];
            cmd.ClearPrameter();
            dtfile.AcceptChanges();
            foreach(DataRow r1 in dtfile.Rows)
            {
                r1["cvoucherid"] = strKeyid;
                r1["btmp"] = "0";
            }
            cmd.Update(dtfile.DataSet, "bs_vouchfiles", "id");
            

            //3-保存修改子表数据
            cmd.ClearPrameter();
            // Each BS_CheckTable rule names a referencing table, relation column, key and message.
            // Here they guard deleted body lines; in DeleteVoucher they guard the whole voucher.
            cmd.CommandText = "select * from " + cmd.TablePre + "BS_CheckTable where cVoucherNo = @voucherno ";
            cmd.AddParameter("voucherno", voucherno);
            DataTable dt_c = cmd.ReturnDataSet().Tables[0];
            cmd.ClearPrameter();
            for (int k = 0; k < arrtab.Length; k++)
            {
                DataRow rbody = arrtab[k];
                string tbname = rbody["ctablename"].ToString();

                string strtmp = "";
                DataRow[] arrbody = dtmodel.Select("cTabText='" + rbody["ctabtitle"].ToString() + "'");
                for (int i = 0; i < arrbody.Length; i++)
                {
                    strtmp = strtmp + "," + arrbody[i]["cfieldname"].ToString();
                }
                if (strtmp.Length > 0)
                {
                    strtmp = strtmp.Remove(0, 1);
                }
                string strSel1 = "*";
                if (cmd.DbModel == DbType.Oracle)
                {
                    strSel1 = await cmd.GetFieldsByTable(tbname);
                }

                cmd.ClearPrameter();
                // The stored body rows are loaded first, and posted rows are matched to them by
                // <table>_autoid. Stored rows that are neither posted nor listed for deletion are
                // left as they are.
                cmd.CommandText = "select "+ strSel1+"  from " + cmd.TablePre + tbname + " where " + tbname + "_id=@keyid";
                cmd.AddParameter("keyid", strKeyid);
                DataTable dt2 = (await cmd.ReturnDataSetAsync1()).Tables[0];
                cmd.ClearPrameter();
               
                //检查是否表体数据是否存在
                if (dsbody.Tables[tbname]==null)
                {
                    continue;
                }
                // hasdel maps a table name to an ArrayList of autoids to delete. For each check
                // rule on this table and each listed row that exists, any referencing row blocks
                // the save with cmessage. Its {column} placeholders, column names in lower case,
                // take the first referencing row's values: "used by {ccode}" becomes "used by X1".
                if (hasdel[tbname] != null)
                {
                    DataRow[] arr = dt_c.Select("cmaintable='" + tbname + "'");
                    for (int j = 0; j < arr.Length; j++)
                    {
                        ArrayList arrdel = (ArrayList)hasdel[tbname];
                        for (int k1 = 0; k1 < arrdel.Count; k1++)
                        {
                            string tmpkey = arrdel[k1].ToString();
                            DataRow[] dtrow = dt2.Select(tbname + "_autoid = '" + tmpkey + "'");
                            if (dtrow.Length > 0)
                            {
                                cmd.ClearPrameter();
                                cmd.CommandText = " select * from  " + cmd.TablePre + arr[j]["cTableName"].ToString() + " where " + arr[j]["cRelation"].ToString() + " in (select " + arr[j]["ckey"].ToString() + " from " + cmd.TablePre + arr[j]["cmaintable"].ToString() + " where " + tbname + "_autoid = @autoid)";
                                cmd.AddParameter("autoid", tmpkey);
                                DataTable obj_dt = cmd.ReturnDataSet().Tables[0];
                                cmd.ClearPrameter();
                                if (obj_dt != null && obj_dt.Rows.Count > 0)
                                {
                                    string strmsg = arr[j]["cmessage"].ToString();
                                    if (strmsg.IndexOf("{") >= 0)
                                    {
                                        for (int m = 0; m < obj_dt.Columns.Count; m++)
                                        {
                                            string strval = "";
                                            if (obj_dt.Rows[0][m] != DBNull.Value)
                                            {
                                                strval = obj_dt.Rows[0][m].ToString();
                                            }
                                            strmsg = strmsg.Replace("{" + obj_dt.Columns[m].ColumnName.ToLower() + "}", strval);
                                        }
                                    }
                                    throw new Exception(strmsg);
                                }
                            }
                        }
                    }
                }

                DataRow[] rr2 = arrbody.Where(a => a["bhead"].ToString() == "否" && a["cdbtype"].ToString() == "数字").ToArray();
                DataRow[] arrnotnull = arrbody.Where(a => a["bnull"].ToString() == "否").ToArray();
                DataTable dt3 = dsbody.Tables[tbname];

                // Each posted row is checked for the required fields present in the table, and all
                // missing ones are reported together with the tab title.
                foreach (DataRow rr3 in dt3.Rows)
                {
                    List<string> arrstrdetailnull = new List<string>();
                    foreach (DataRow ron in arrnotnull)
                    {
                        string strfield = ron["cfieldname"].ToString();
                        if (dt3.Columns.Contains(strfield))
                        {
                            if (rr3[strfield] == null || rr3[strfield] == DBNull.Value || rr3[strfield].ToString() == "")
                            {
                                arrstrdetailnull.Add(ron["cdescription"].ToString());
                            }
                        }
                    }
                    if (arrstrdetailnull.Count > 0)
                    {
                        throw new Exception("表体[" + rbody["ctabtitle"].ToString() + "]如下字段为必填项:[ " + string.Join(",", arrstrdetailnull) + "] ");
                    }

                    DataRow r1 = null;
                    // An empty autoid becomes "-1", which matches no stored row, so the row is
                    // treated as new.
                    string keyid = rr3[tbname + "_autoid"].ToString();
                    if (keyid == "")
                    {
                        keyid = "-1";
                    }
                    DataRow[] arrbodyrow = dt2.Select(tbname + "_autoid = '" + keyid + "'");
                    if (arrbodyrow.Length == 0)
                    {
                        // A new row copies every model field the table has, with the same date
                        // handling as the head.
                        r1 = dt2.NewRow();
                        DataRow[] arrdata = arrbody;
                        for(int i = 0; i < arrdata.Length; i++)
                        {
                            DataRow ron = arrdata[i];
                            string strfield = ron["cfieldname"].ToString();
                            if (dt2.Columns.Contains(strfield)==false)
                                continue;

                            if (!(cmd.DbModel != DbType.Oracle && cmd.DbModel != DbType.MySql) || cmd.DbModel == DbType.DaMeng)
                            {
                                DataRow[] dtM = dtmodel.Select("cfieldname='" + strfield + "'");
                                if (dtM.Length > 0 && (dtM[0]["cdbtype"].ToString() == "日期" || dtM[0]["cdbtype"].ToString() == "时间"))
                                {
                                    if (rr3[strfield].ToString() != "")
                                    {
                                        r1[strfield] = Convert.ToDateTime(rr3[strfield]).ToString(FocusDBCommand.DateFormat);
                                    }
                                    else
                                    {
                                        r1[strfield] = rr3[strfield];
                                    }

                                }
                                else
                                {
                                    r1[strfield] = rr3[strfield];
                                }
                            }
                            else
                            {
                                r1[strfield] = rr3[strfield];
                            }
                        }

                        // A string autoid column gets a GUID here. On Oracle, MySQL and DaMeng a
                        // GUID is assigned regardless of this test, and elsewhere a non-string
                        // autoid is left unset.
                        if (dt2.Columns[tbname + "_autoid"].DataType.Name.ToLower() == "string")
                        {
                            r1[tbname + "_autoid"] = Guid.NewGuid().ToString();
                        }

                        r1[tbname + "_id"] = strKeyid;
                        r1[tbname + "_id"] = strKeyid;
                        if (!(cmd.DbModel != DbType.Oracle && cmd.DbModel != DbType.MySql) || cmd.DbModel == DbType.DaMeng)
                        {
                            r1[tbname + "_autoid"] = Guid.NewGuid().ToString();
                        }
                        // Numeric body fields are rounded to idigital places the same way as head
                        // fields.
                        foreach (DataRow rone in rr2)
                        {
                            string strfield = rone["cfieldname"].ToString();
                            if (dt2.Columns.Contains(strfield))
                            {
                                if (r1[strfield] != DBNull.Value && r1[strfield].ToString() != "")
                                {
                                    int iidigital = 0;
                                    if (rone["idigital"]!=DBNull.Value)
                                    {
                                        iidigital = Convert.ToInt32(rone["idigital"]);
                                    }
                                    r1[strfield] = Math.Round(Convert.ToDecimal(r1[strfield]), iidigital);
                                }
                            }
                        }
                        dt2.Rows.Add(r1);
                    }
                    else
                    {
                        // An existing row is overwritten field by field, rounded and re-linked to
                        // the voucher key.
                        r1 = arrbodyrow[0];
                        for (int i = 0; i < arrbody.Length; i++)
                        {
                            string strfield = arrbody[i]["cfieldname"].ToString();
                            if (dt2.Columns.Contains(strfield) == false)
                                continue;

                            if (!(cmd.DbModel != DbType.Oracle && cmd.DbModel != DbType.MySql) || cmd.DbModel == DbType.DaMeng)
                            {
                                DataRow[] dtM = dtmodel.Select("cfieldname='" + strfield + "'");
                                if (dtM.Length > 0 && (dtM[0]["cdbtype"].ToString() == "日期" || dtM[0]["cdbtype"].ToString() == "时间"))
                                {
                                    if (rr3[strfield].ToString() != "")
                                    {
                                        r1[strfield] = Convert.ToDateTime(rr3[strfield]).ToString(FocusDBCommand.DateFormat);
                                    }
                                    else
                                    {
                                        r1[strfield] = rr3[strfield];
                                    }

                                }
                                else
                                {
                                    r1[strfield] = rr3[strfield];
                                }
                            }
                            else
                            {
                                r1[strfield] = rr3[strfield];
                            }
                        }
                        foreach (DataRow rone in rr2)
                        {
                            string strfield = rone["cfieldname"].ToString();
                            if (dt2.Columns.Contains(strfield))
                            {
                                if (r1[strfield] != DBNull.Value && r1[strfield].ToString() != "")
                                {
                                    int iidigital = 0;
                                    if (rone["idigital"] != DBNull.Value)
                                    {
                                        iidigital = Convert.ToInt32(rone["idigital"]);
                                    }
                                    r1[strfield] = Math.Round(Convert.ToDecimal(r1[strfield]), iidigital);
                                }
                            }
                        }

                        r1[tbname + "_id"] = strKeyid;
                    }
                }

                // Listed rows that exist are marked with Delete so the update removes them.
                // Autoids not found are ignored.
                if (hasdel[tbname] != null)
                {
                    //删除行
                    ArrayList listdel = (ArrayList)hasdel[tbname];
                    for (int k1 = 0; k1 < listdel.Count; k1++)
                    {
                        string tmpkey = listdel[k1].ToString();
                        if (dt2.Select(tbname + "_autoid = '" + tmpkey + "'").Length > 0)
                        {
                            dt2.Select(tbname + "_autoid = '" + tmpkey + "'")[0].Delete();
                        }
                    }
                }



                DataTable dthistail = null;
                if (bLog)
                {
                    //保存日志
                    if (bnew == false)
                    {
                        //修改之前需要获取原来的值
                        cmd.ClearPrameter();
                        cmd.CommandText = "select * from " + cmd.TablePre + tbname + " where " + tbname + "_id=@keyid";
                        cmd.AddParameter("keyid", strKeyid);
                        dthistail = cmd.ReturnDataSet().Tables[0];
                        cmd.ClearPrameter();

                    }
                }
                // bempty "0" requires at least one row not marked deleted. Stored rows that were
                // not posted count as well as new ones.
                if (rbody["bempty"].ToString()=="0")
                {
                    //检查是否存在一行不删除的
                    bool bexist = false;
                    foreach(DataRow rw in dt2.Rows)
                    {
                        if(rw.RowState!=DataRowState.Deleted)
                        {
                            bexist = true;break;
                        }
                    }
                    if (!bexist)
                        throw new Exception("表体 [" + rbody["ctabtitle"].ToString() + "] 不能为空");
                }
               

                // The body table goes to cmd.Update keyed by <table>_autoid.
                cmd.Update(dt2.DataSet, tbname, tbname + "_autoid");

                

                // After the update, each deleted row is logged field by field with its old values
                // and state '删除行'. Each current row is then logged as '新增行' when it has no old
                // counterpart, or as '修改行' when it has one.
                if(bLog)
                {
                    cmd.ClearPrameter();
                    cmd.CommandText = "select * from " + cmd.TablePre + tbname + " where " + tbname + "_id=@keyid";
                    cmd.AddParameter("keyid", strKeyid);
                    DataTable dtnewtail = cmd.ReturnDataSet().Tables[0];
                    cmd.ClearPrameter();
                    //删除行
                    ArrayList listdel = new ArrayList();
                    if (hasdel[tbname] != null)
                    {
                        listdel = (ArrayList)hasdel[tbname];
                    }
                    for (int k1 = 0; k1 < listdel.Count; k1++)
                    {
                        string tmpkey = listdel[k1].ToString();
                        DataRow[] tmprow = dthistail.Select(tbname + "_autoid = '" + tmpkey + "'"); //修改前值
                        if (tmprow.Length > 0)
                        {
                            foreach(DataRow rbodytmp in arrbody)
                            {
                                string strf = rbodytmp["cfieldname"].ToString();
                                string coldval = "";
                                if (dthistail.Columns.Contains(strf))
                                {
                                    if (tmprow[0][strf] != DBNull.Value)
                                    {
                                        coldval = tmprow[0][strf].ToString();
                                    }
                                }
                                pb_logdetail ld = new pb_logdetail()
                                {
                                    cautoid = Guid.NewGuid().ToString(),
                                    cdatafield = strf,
                                    clogid = strlogid,
                                    cnewvalue = "",
                                    coldvalue = coldval,
                                    copername = strcode,
                                    cstate = "删除行",
                                    cvocherid = strKeyid,
                                    cvoucherno = voucherno,
                                    ddate = strmodifydate,
                                    cvochercid = tmprow[0][tbname+"_autoid"].ToString()
                                };
                                await cmd.InsertAsync<pb_logdetail>(ld);
                            }
                        }
                    }


                    foreach (DataRow r3 in dtnewtail.Rows)
                    {
                        //新增行 或者 修改行
                        DataRow[] tmprow = new DataRow[] { };
                        // Old rows are looked up only on an edit. For a new voucher tmprow stays
                        // empty, so every row is logged as '新增行'.
                        if(bnew==false)
                        {
                            tmprow = dthistail.Select(tbname + "_autoid = '" + r3[tbname + "_autoid"].ToString() + "'");
                        }
                        string strops = "新增行";
                        if(tmprow.Length>0)
                        {
                            strops = "修改行";
                        }
                        for(int g=0;g< arrbody.Length;g++)
                        {
                            DataRow rfield = arrbody[g];
                            string strf = rfield["cfieldname"].ToString();
                            if (!dtnewtail.Columns.Contains(strf))
                                continue;
                            string cnewvalue = "";
                            string coldvalue = "";
                            if (dtnewtail.Columns.Contains(strf))
                            {
                                if (r3[strf]!=DBNull.Value)
                                {
                                    cnewvalue = r3[strf].ToString();
                                }
                            }                          
                            if (dthistail != null && tmprow.Length > 0)
                            {
                                if (dthistail.Columns.Contains(strf))
                                {
                                    if (tmprow[0][strf] != DBNull.Value)
                                    {
                                        coldvalue = tmprow[0][strf].ToString();
                                    }
                                }
                            }

                            // A changed row logs only fields whose text differs. A new row logs
                            // every field, empty ones included.
                            bool bexsit = true; //是否写日志
                            //新增行位于也要写日志
                            if (tmprow.Length > 0)
                            {
                                if (cnewvalue == coldvalue)
                                {
                                    bexsit = false;
                                }
                            }
                            
                            if (bexsit)
                            {
                                pb_logdetail ld = new pb_logdetail()
                                {
                                    cautoid = Guid.NewGuid().ToString(),
                                    cdatafield = strf,
                                    clogid = strlogid,
                                    cnewvalue = cnewvalue,
                                    coldvalue = coldvalue,
                                    copername = strcode,
                                    cstate = strops,
                                    cvocherid = strKeyid,
                                    cvoucherno = voucherno,
                                    ddate = strmodifydate,
                                    cvochercid = r3[tbname + "_autoid"].ToString()
                                };
                                await cmd.InsertAsync<pb_logdetail>(ld);
                            }
                        }
                    }
                }
            }

            // After-save components get strKeyid by ref, so a key a component assigns is used by
            // the procedure, plugin, log and result that follow.
            var arrCompnent = dtCompnent.Select("cvoucherno='" + voucherno + "' and cinterfacename='IAfterVoucherSave'", "isort");
            if (arrCompnent.Length > 0)
            {
                foreach (var rcompnent in arrCompnent)
                {
                    Type mytype = Assembly.Load(rcompnent["cassembly"].ToString()).GetType(rcompnent["cclassname"].ToString());
                    IAfterVoucherSave target = (IAfterVoucherSave)Activator.CreateInstance(mytype);

                    target.AfterVoucherSave(ref strKeyid, voucherno, dthead, arrsave, billstate, cmd);
                }
            }

            // caftersave gets the same three parameters as cbeforesave. The reset after this block
            // restores CommandType.Text on both paths.
            if (dtmodal.Rows[0]["caftersave"].ToString() != "")
            {
                cmd.ClearPrameter();
                cmd.CommandText = cmd.TablePre + dtmodal.Rows[0]["caftersave"].ToString();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.AddParameter("voucherno", voucherno);
                cmd.AddParameter("keyid", strKeyid);
                cmd.AddParameter("state", strstate);
                await cmd.ExeNonQueryAsync();
            }
            cmd.ClearPrameter();
            cmd.CommandType = CommandType.Text;

            //voucherplugin
            voinfo.action = VoucherAction.aftersave;
            // ProdParams is rebuilt so keyid carries strKeyid, the saved key, rather than the head
            // id the before-save call used.
            voinfo.ProdParams = new Dictionary<string, string>();
            voinfo.ProdParams.Add("voucherno", voucherno);
            voinfo.ProdParams.Add("keyid", strKeyid);
            voinfo.ProdParams.Add("state", strstate);
            await vopl.PluginExcute(voinfo);

            // Cache clearing and the operation log come after every hook, so they happen only if
            // nothing earlier threw.
            await ClearCache(voucherno);
            VoucherLog vl = new VoucherLog();
            var stroptype = bnew == true ? "add" : "edit";
            // The operation log records "add" or "edit", with its matching message, for the saved
            // key.
            await vl.SaveLogAsync(cmd, strKeyid, stroptype, stroptype == "edit" ? "修改单据" : "新增单据", _login, "", voucherno);

            // For a new voucher, every head field of the stored row is logged with state '新增'. For
            // an edit, only head fields whose text differs from the snapshot taken before the
            // update are logged, as '修改'.
            if (bLog)
            {
                //保存日志
                if (stroptype == "add")
                {
                    cmd.ClearPrameter();
                   cmd.CommandText = " select * from " + cmd.TablePre + strMainTable + " where id = @keyid";
                    cmd.AddParameter("keyid", strKeyid);
                    DataTable dt1 = cmd.ReturnDataSet().Tables[0];
                    cmd.ClearPrameter();
                    foreach(DataRow rmain in dt1.Rows)
                    {
                        for(int m=0;m<arrhm.Length;m++)
                        {
                            string strf = arrhm[m]["cfieldname"].ToString();
                            if (!dt1.Columns.Contains(strf))
                                continue;
                            string strval = "";
                            if (dt1.Columns.Contains(strf))
                            {
                                if (rmain[strf] != DBNull.Value)
                                {
                                    strval = rmain[strf].ToString();
                                }
                            }
                            pb_logdetail ld = new pb_logdetail()
                            {
                                cautoid = Guid.NewGuid().ToString(),
                                cdatafield = strf,
                                clogid = strlogid,
                                cnewvalue = strval,
                                coldvalue = "",
                                copername = strcode,
                                cstate = "新增",
                                cvocherid = strKeyid,
                                cvoucherno = voucherno,
                                ddate = strmodifydate
                            };
                            await cmd.InsertAsync<pb_logdetail>(ld);

                        }
                    }
                }
                else
                {
                    cmd.ClearPrameter();
                    cmd.CommandText = " select * from " + cmd.TablePre + strMainTable + " where id = @keyid";
                    cmd.AddParameter("keyid", strKeyid);
                    DataTable dt1 = cmd.ReturnDataSet().Tables[0];
                    cmd.ClearPrameter();
                    foreach (DataRow rmain in dt1.Rows)
                    {
                        for(int m=0;m<arrhm.Length;m++)
                        {
                            string strf = arrhm[m]["cfieldname"].ToString();
                            if (!dt1.Columns.Contains(strf))
                                continue;
                            string strval = "";
                            string strold = "";
                            if (dt1.Columns.Contains(strf))
                            {
                                if (rmain[strf] != DBNull.Value)
                                {
                                    strval = rmain[strf].ToString();
                                }
                            }
                            if (dthis != null)
                            {
                                if (dthis.Columns.Contains(strf))
                                {
                                    if (dthis.Rows[0][strf] != DBNull.Value)
                                    {
                                        strold = dthis.Rows[0][strf].ToString();
                                    }
                                }
                            }
                            if (strval == strold)
                                continue;
                            pb_logdetail ld = new pb_logdetail()
                            {
                                cautoid = Guid.NewGuid().ToString(),
                                cdatafield = strf,
                                clogid = strlogid,
                                cnewvalue = strval,
                                coldvalue = strold,
                                copername = strcode,
                                cstate = "修改",
                                cvocherid = strKeyid,
                                cvoucherno = voucherno,
                                ddate = strmodifydate
                            };
                            await cmd.InsertAsync<pb_logdetail>(ld);
                            
                        }
                    }
                }
                
            }

            // Suc is set only on the failure paths, so on success it keeps VoucherSaveResult's
            // default.
            result.KeyID = strKeyid;
            return result;
        }

        /// <summary>
        /// The data model that the voucher names in cmodalcode, else the voucher number itself, as SaveVoucher reads it.
        /// </summary>
        async Task<string> ModalCode(FocusDBCommand cmd, string voucherno)
        {
            DataTable dtvochead = await _datacache.GetVoucherMainInfo(cmd, voucherno);
            string str_modal_c = dtvochead.Rows.Count > 0 ? dtvochead.Rows[0]["cmodalcode"].ToString() : "";
            return str_modal_c == "" ? voucherno : str_modal_c;
        }

        /// <summary>
        /// 删除单据数据
        /// </summary>
        /// <param name="voucherno"></param>
        /// <param name="keyid"></param>
        /// <returns></returns>
        public async Task<VoucherSaveResult> DeleteVoucher(FocusDBCommand cmd,string voucherno,string keyid)
        {
            VoucherSaveResult result = new VoucherSaveResult();
            // Files to remove from disk are gathered here while the transaction runs, and are
            // deleted only after it commits.
            List<string> arrdelfile = new List<string>();
            // Every step below runs inside one transaction on cmd. Any exception, from hooks,
            // reference checks or queries, rolls it back and comes back as Suc false with its
            // message instead of being thrown.
            cmd.BeginTransAction();
            try
            {
                // Before anything is removed, the back-write call below runs with baftersave
                // false. Target totals are recomputed without this voucher while its rows still
                // exist.
                bool bvirtualdel = false; //虚拟删除
                //单据删除之前回写处理(开放扩展插件)
                await BackWriteTable(cmd, voucherno, keyid,false);

                string str_modal_c = await ModalCode(cmd, voucherno);
                DataTable dtmodal = await _datacache.GetVoucherModelm(cmd, str_modal_c);
                // bvirtualdel "1" chooses the soft delete, which flags the row and writes a
                // recycle record; otherwise rows are physically removed.
                if(dtmodal.Rows[0]["bvirtualdel"].ToString()=="1")
                {
                    bvirtualdel = true;
                }
                
                DataTable dtCompnent = await _datacache.GetCompnent(cmd);
                // IBeforeButtonClick components for this voucher run in isort order with the
                // button name "bt_delete". An exception from one rolls the delete back.
                var arrCompnent_before = dtCompnent.Select("cvoucherno='" + voucherno + "' and cinterfacename='IBeforeButtonClick'", "isort");
                if (arrCompnent_before.Length > 0)
                {
                    foreach (DataRow rcompnent in arrCompnent_before)
                    {
                        Type mytype = Assembly.Load(rcompnent["cassembly"].ToString()).GetType(rcompnent["cclassname"].ToString());
                        IBeforeButtonClick target = (IBeforeButtonClick)Activator.CreateInstance(mytype);
                        target.BeforeButtonClick("bt_delete", keyid, voucherno, cmd);
                    }
                }
                // cbeforedel gets only voucherno and keyid, with no state parameter.
                if (dtmodal.Rows[0]["cbeforedel"].ToString() != "")
                {
                    cmd.ClearPrameter();
                    cmd.CommandText = cmd.TablePre + dtmodal.Rows[0]["cbeforedel"].ToString();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.AddParameter("voucherno", voucherno);
                    cmd.AddParameter("keyid", keyid);
                    await cmd.ExeNonQueryAsync();
                    cmd.CommandType = CommandType.Text;
                    cmd.ClearPrameter();
                }
                VoucherPlugin vp = new VoucherPlugin(cmd, _login);
                VoucherActionInfo info = new VoucherActionInfo
                {
                    Voucherno = voucherno,
                    KeyID = keyid,
                    action = VoucherAction.beforedel,
                };
                info.ProdParams.Add("keyid", keyid);
                info.ProdParams.Add("voucherno", voucherno);
                await vp.PluginExcute(info);

                cmd.ClearPrameter();
                cmd.CommandText = "select * from " + cmd.TablePre + "BS_CheckTable where cVoucherNo = @voucherno ";
                cmd.AddParameter("voucherno", voucherno);
                DataTable dt_c = (await cmd.ReturnDataSetAsync()).Tables[0];
                cmd.ClearPrameter();
                // Each check rule looks in cTableName for rows whose cRelation is among the ckey
                // values of the cmaintable rows whose cmainfield equals keyid. The first hit
                // throws with its filled-in cmessage, and the whole delete rolls back.
                if (dt_c != null)
                {
                    for (int i = 0; i < dt_c.Rows.Count; i++)
                    {
                        cmd.ClearPrameter();
                        cmd.CommandText = " select * from " + cmd.TablePre + dt_c.Rows[i]["cTableName"].ToString() + " where " + dt_c.Rows[i]["cRelation"].ToString() + " in (select " + dt_c.Rows[i]["ckey"].ToString() + " from " + cmd.TablePre + dt_c.Rows[i]["cmaintable"].ToString() + " where " + dt_c.Rows[i]["cmainfield"].ToString() + " = @keyid)";
                        cmd.AddParameter("keyid", keyid);
                        DataTable obj_dt = cmd.ReturnDataSet().Tables[0];
                        cmd.ClearPrameter();
                        if (obj_dt != null && obj_dt.Rows.Count > 0)
                        {
                            string strmsg = dt_c.Rows[i]["cmessage"].ToString();
                            if (strmsg.IndexOf("{") >= 0)
                            {
                                for (int m = 0; m < obj_dt.Columns.Count; m++)
                                {
                                    string strval = "";
                                    if (obj_dt.Rows[0][m] != DBNull.Value)
                                    {
                                        strval = obj_dt.Rows[0][m].ToString();
                                    }
                                    strmsg = strmsg.Replace("{" + obj_dt.Columns[m].ColumnName.ToLower() + "}", strval);
                                }
                            }
                            throw new Exception(strmsg);
                        }
                    }
                }

                //获取数据模型文本
                DataTable dttab = await _datacache.GetVoModelTab(cmd, str_modal_c);
                string strMainTable = "";
                string strMainTitle = "";
                // Without a main tab, the delete fails and rolls back.
                DataRow[] arrtab = dttab.Select("bmain='1'");
                if (arrtab.Length > 0)
                {
                    strMainTable = arrtab[0]["ctablename"].ToString();
                    strMainTitle = arrtab[0]["ctabtitle"].ToString();
                }
                else
                {
                    throw new Exception("数据模型未定义表信息");
                }
                string strSel = "*";
                if (cmd.DbModel == DbType.Oracle)
                {
                    strSel = await cmd.GetFieldsByTable(strMainTable);
                }
                cmd.ClearPrameter();
                cmd.CommandText = "select "+ strSel + " from " + cmd.TablePre + strMainTable + " where id = @keyid";
                cmd.AddParameter("keyid", keyid);
                DataTable dtdata = (await cmd.ReturnDataSetAsync()).Tables[0];
                cmd.ClearPrameter();
                string strCode = "";
                // ccode is read only for the log text. It stays empty when the table has no ccode
                // column or the row is missing.
                if(dtdata.Columns.Contains("ccode"))
                {
                    if(dtdata.Rows.Count>0)
                    {
                        strCode = dtdata.Rows[0]["ccode"].ToString();
                    }
                }

                if (!bvirtualdel)
                {//非虚拟删除
                    // Workflow records are removed only when the main table has a cversion column.
                    // For each stored version, details go before instances, and the comp tables
                    // follow the same pattern. The second statement keeps the cversion parameter
                    // bound for the first and adds keyid.
                    if (dtdata.Columns.Contains("cversion"))
                    {
                        cmd.ClearPrameter();
                        cmd.CommandText = "select cversion from " + cmd.TablePre + "bs_flowinstance where cvoucherno=@voucherno and cvoucherid=@keyid";
                        cmd.AddParameter("voucherno", voucherno);
                        cmd.AddParameter("keyid", keyid);
                        DataTable dtinstance = (await cmd.ReturnDataSetAsync()).Tables[0];
                        cmd.ClearPrameter();
                        foreach (DataRow rinstance in dtinstance.Rows)
                        {
                            cmd.ClearPrameter();
                            cmd.CommandText = " delete from " + cmd.TablePre + "bs_flowdetail where cversion = @cversion ";
                            cmd.AddParameter("cversion", rinstance["cversion"].ToString());
                            await cmd.ExeNonQueryAsync();

                            cmd.CommandText = " delete from " + cmd.TablePre + "bs_flowinstance where cversion=@cversion and cvoucherid=@keyid ";
                            cmd.AddParameter("keyid", keyid);
                            await cmd.ExeNonQueryAsync();
                            cmd.ClearPrameter();

                        }
                        cmd.ClearPrameter();
                        cmd.CommandText = "select cversion from " + cmd.TablePre + "bs_flowinstancecomp where cvoucherno=@voucherno and cvoucherid=@keyid";
                        cmd.AddParameter("voucherno", voucherno);
                        cmd.AddParameter("keyid", keyid);
                        dtinstance = (await cmd.ReturnDataSetAsync()).Tables[0];
                        cmd.ClearPrameter();
                        foreach (DataRow rinstance in dtinstance.Rows)
                        {
                            cmd.ClearPrameter();
                            cmd.CommandText = " delete from " + cmd.TablePre + "bs_flowdetailcomp where cversion = @cversion ";
                            cmd.AddParameter("cversion", rinstance["cversion"].ToString());
                            await cmd.ExeNonQueryAsync();
                            
                            cmd.CommandText = " delete from " + cmd.TablePre + "bs_flowinstancecomp where cversion=@cversion and cvoucherid=@keyid ";
                            cmd.AddParameter("keyid", keyid);
                            await cmd.ExeNonQueryAsync();
                            cmd.ClearPrameter();
                        }

                    }

                    //处理附件
                    cmd.ClearPrameter();
                    cmd.CommandText = " select * from " + cmd.TablePre + "bs_vouchfiles where cvoucherid = @keyid and cvoucherno=@voucherno ";
                    cmd.AddParameter("keyid", keyid);
                    cmd.AddParameter("voucherno", voucherno);
                    DataTable dtfile = (await cmd.ReturnDataSetAsync()).Tables[0];
                    cmd.ClearPrameter();
                    foreach(DataRow r in dtfile.Rows)
                    {
                        // A file on disk is kept when another voucher's attachment row names the
                        // same cfilename. The check compares voucherno and voucherid joined
                        // together, so only this voucher's own rows count as its own.
                        bool bdel = true;
                        List<bs_vouchfiles> arrf = await cmd.QueryAsync<bs_vouchfiles>("cfilename=@fname", new { fname = r["cfilename"].ToString() }, cmd.Transaction, false, "", 0);
                        if(arrf!=null)
                        {
                            if(arrf.Find(a=>a.cvoucherno + a.cvoucherid != voucherno+ keyid)!=null)
                            {
                                bdel = false;
                            }
                        }
                        if(bdel)
                        {
                            string strfolder = "files";
                            if(r["cfolder"].ToString()!="")
                            {
                                strfolder = r["cfolder"].ToString();
                            }
                            // Files live under the web root in sysplat/dataget/<cfolder>, with
                            // "files" when cfolder is empty. Only paths that exist at this point
                            // are queued for deletion.
                            string strtmp = Path.Combine(AppHttpContext.WebRootPath, "sysplat", "dataget", strfolder, r["cfilename"].ToString());
                            if (File.Exists(strtmp))
                            {
                                arrdelfile.Add(strtmp);
                            }
                        }
                    }
                    cmd.ClearPrameter();
                    // Attachment rows go first, then every body table's rows, then the main row,
                    // so children are removed before their parent.
                    cmd.CommandText = " delete from " + cmd.TablePre + "bs_vouchfiles where cvoucherid = @keyid and cvoucherno=@voucherno  ";
                    cmd.AddParameter("keyid", keyid);
                    cmd.AddParameter("voucherno", voucherno);
                    await cmd.ExeNonQueryAsync();
                    cmd.ClearPrameter();

                    DataRow[] arrbody = dttab.Select("bmain='0'");
                    foreach (DataRow r in arrbody)
                    {
                        cmd.ClearPrameter();
                        cmd.CommandText = " delete from " + cmd.TablePre + r["ctablename"].ToString() + " where " + r["ctablename"].ToString() + "_id = @keyid ";
                        cmd.AddParameter("keyid", keyid);
                        await cmd.ExeNonQueryAsync();
                        cmd.ClearPrameter();
                    }

                    cmd.ClearPrameter();
                    cmd.CommandText = " delete from " + cmd.TablePre + strMainTable + " where id = @keyid ";
                    cmd.AddParameter("keyid", keyid);
                    await cmd.ExeNonQueryAsync();
                    cmd.ClearPrameter();
                }
                else
                {//处理以前的数据
                    cmd.ClearPrameter();
                    // The soft delete builds a description from the voucher's bs_flow template by
                    // replacing each {field} with the main row's value. A template "{ccode}" with
                    // ccode "A1" becomes "A1".
                    cmd.CommandText = " select * from " + cmd.TablePre + "bs_flow where cvoucherno=@voucherno ";
                    cmd.AddParameter("voucherno", voucherno);
                    DataTable dttemplate = cmd.ReturnDataSet().Tables[0];
                    cmd.ClearPrameter();
                    string strTemplate = "";
                    if (dttemplate.Rows.Count > 0)
                    {
                        if (dttemplate.Rows.Count > 0)
                        {
                            strTemplate = dttemplate.Rows[0]["ctemplate"].ToString();
                        }
                        string pattern = @"\{.*?\}";
                        Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                        MatchCollection matches = regex.Matches(strTemplate);
                        StringBuilder sb = new StringBuilder();
                        DataTable dthead = await _datacache.GetVoucherHeadInfo(cmd, voucherno, "");

                        foreach (Match match in matches)
                        {
                            string value = match.Value.Trim('{', '}');
                            sb.AppendLine(value);
                            //key-值
                            //保存时，如果是日期类型的，需要注意格式
                            DataRow[] arr = dthead.Select("cdatafield='" + value + "'", "");
                            string strTmpValue = "";
                            if (arr.Length > 0)
                            {
                                strTmpValue = dtdata.Rows[0][value].ToString();
                                // Head info sets the format. A '数字' field with idigits is rounded
                                // and shown with group separators: 1234.5 with idigits 2 becomes
                                // "1,234.50" in a culture using comma grouping. A '日期' field
                                // becomes a short date. A field missing from head info uses the
                                // raw column if it exists, else an empty string.
                                if (arr[0]["datatype"].ToString() == "数字")
                                {
                                    if (arr[0]["idigits"].ToString() != "" && dtdata.Rows[0][value] != DBNull.Value)
                                        strTmpValue = Math.Round(Convert.ToDecimal(dtdata.Rows[0][value]), Convert.ToInt32(arr[0]["idigits"])).ToString("n" + arr[0]["idigits"].ToString());
                                }
                                if (arr[0]["datatype"].ToString() == "日期")
                                {
                                    if (dtdata.Rows[0][value] != DBNull.Value)
                                        strTmpValue = Convert.ToDateTime(dtdata.Rows[0][value]).ToShortDateString();
                                }
                            }
                            else
                            {
                                if(dtdata.Columns.Contains(value) ) { 
                                    strTmpValue = dtdata.Rows[0][value].ToString(); 
                                }
                            }
                            strTemplate = strTemplate.Replace(match.Value, strTmpValue);
                        }
                    }
                    cmd.ClearPrameter();
                    // Only the main row is flagged, with bsysdel '1'; body rows, attachments and
                    // workflow records stay. A bs_recycle row records title, operator, time and
                    // the built description.
                    cmd.CommandText = " update " + cmd.TablePre + strMainTable + " set bsysdel='1' where id = @keyid ";
                    cmd.AddParameter("keyid", keyid);
                    cmd.ExeNonQuery();
                    cmd.ClearPrameter();

                    cmd.CommandText = "insert into " + cmd.TablePre + "bs_recycle (id, cvoucherno,ctitle, cvoucherid, cdeloper,cdelopername, ddeldate, cdes) values (@id,@voucherno,@ctitle,@keyid,@cdeloper,@cdelopername,@ddeldate,@cdes)";
                    cmd.AddParameter("id", Guid.NewGuid().ToString());
                    cmd.AddParameter("voucherno", voucherno);
                    cmd.AddParameter("ctitle", dtmodal.Rows[0]["ctitle"].ToString());
                    cmd.AddParameter("keyid", keyid);
                    cmd.AddParameter("cdeloper", _login.UserCode);
                    cmd.AddParameter("cdelopername", _login.UserName);
                    cmd.AddParameter("ddeldate", DateTime.Now.ToString(FocusDBCommand.DateFormat));
                    cmd.AddParameter("cdes", strTemplate);
                    cmd.ExeNonQuery();
                    cmd.ClearPrameter();
                }

                //数据模型删除后触发
                if (dtmodal.Rows[0]["cafterdel"].ToString() != "")
                {
                    // cafterdel runs after both kinds of delete, with keyid and voucherno.
                    cmd.ClearPrameter();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = cmd.TablePre + dtmodal.Rows[0]["cafterdel"].ToString();
                    cmd.AddParameter("keyid", keyid);
                    cmd.AddParameter("voucherno", voucherno);
                    await cmd.ExeNonQueryAsync();
                    cmd.CommandType = CommandType.Text;
                }

                VoucherLog volog = new VoucherLog();
                // The operation log entry carries the code read before the delete.
                await volog.SaveLogAsync(cmd, keyid, "delete", ",删除单据,单据号:"+ strCode, _login, "", voucherno);

                result.KeyID = keyid;
                result.Suc = true;

                // Commit sits inside the try, so a failing commit also reaches the rollback and
                // the failure result.
                cmd.Transaction.Commit();
            }
            catch (Exception ex)
            {
                cmd.Transaction.Rollback();
                result.Suc = false;
                result.Message = ex.Message;
            }
            // Attachment files go only once the delete is committed.
            if (result.Suc)
            {
                arrdelfile.ForEach(a => File.Delete(a));
            }
            return result;
        }
    }
}
