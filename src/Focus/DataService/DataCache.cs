/*
 * Read-through cache for the configuration tables behind vouchers, lists, toolbars, references,
 * forms and APIs. Each Get method first looks up a string key in the shared cache helper. On a
 * miss it writes a query into the caller's FocusDBCommand, with table names prefixed by
 * cmd.TablePre, runs it, turns the first result table into JSON through SerializeDataTableJson and
 * stores that JSON for the lifetime given by t; on a hit it rebuilds the table through
 * DeserializeDataTable. The voucher head, body, main, OA head and operator lookups instead keep
 * live DataTable objects in the in-process IMemoryCache. The Refresh, Del and Remove methods
 * delete the same keys so that the next Get rereads the database, which means both sides must
 * build each key string identically.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Focus.Cache;
using Focus.DBFactory;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Focus.DataService
{
    /// <summary>
    /// All instances share one cache helper object, so an entry written by one DataCache is read
    /// and deleted by any other.
    /// </summary>
    public class DataCache
    {
        /// <summary>
        /// Starts at one minute and one second, but the t property overwrites it with one minute on
        /// every read, so entries stored through t last one minute.
        /// </summary>
        private TimeSpan _t = new TimeSpan(0,1,1);
        private ILogger<DataCache> _logger;
        /// <summary>
        /// In-process cache holding live DataTable objects for the voucher head, body, main, OA
        /// head and operator lookups; its entries belong to this process only.
        /// </summary>
        private IMemoryCache _mcache;
        /// <summary>
        /// Shared helper that stores JSON strings for most Get and Refresh pairs, and holds the
        /// job, company and authorization entries.
        /// </summary>
        private RedisCacheHelper _cache;

        /// <summary>
        /// The injected ICacheHelper argument is not stored; _cache always comes from
        /// RedisCacheHelper.Instance, and the logger and memory cache are kept for later use.
        /// </summary>
        public DataCache(ICacheHelper cache, ILogger<DataCache> logger, IMemoryCache mcache)
        {
            _cache = RedisCacheHelper.Instance;
            _logger = logger;
            _mcache = mcache;
        }
        /// <summary>
        /// Exposes the shared helper as ICacheHelper; deleting any key used here through it forces
        /// the matching Get to reload from the database.
        /// </summary>
        public ICacheHelper Cache { get { return _cache; } }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. ab'c
        /// becomes ab''c; null stays null, and concatenating null into a query yields the empty
        /// literal ''.
        /// </summary>
        private static string SqlValue(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Deletes the fixed component key so the next GetCompnent call queries the database again.
        /// </summary>
        public async Task RefreshCompnent()
        {
            await _cache.DeleteAsync("vouchercomponent");
        }
        public async Task<DataTable> GetCompnent(FocusDBCommand cmd)
        {
            // The key is fixed and does not include cmd.TablePre, so one cached component list
            // serves every caller whatever its table prefix.
            var tmp = await _cache.GetAsync<string>("vouchercomponent");
            if (tmp == null)
            {
                // Only rows with binuse = '1' are cached; the nolock hint reads without waiting on
                // locks held by writers.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "bs_compnent t with(nolock) where binuse='1' ";
                // On a miss the table just read is returned, not a copy rebuilt from JSON, so
                // column types can differ from the ones a later hit returns (e.g. an int column
                // comes back as Int64 after the Newtonsoft round trip).
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "vouchercomponent");
                // If the table was empty, SerializeDataTableJson has already written the "_col"
                // side entry before this main entry is stored for t.
                await _cache.SetAsync("vouchercomponent", json, t);
                return dtable;
            }
            else
            {
                // The same key is passed so that an empty cached table can recover its columns
                // from key + "_col".
                var dt = await DeserializeDataTable(tmp, "vouchercomponent");
                return dt;
            }
        }
        /// <summary>
        /// Deletes requestid + "listfilter", the same suffix form that GetListFilter reads.
        /// </summary>
        public async Task RefreshListFilter(string requestid)
        {
            await _cache.DeleteAsync(requestid + "listfilter");
        }

        public async Task<DataTable> GetListFilter(FocusDBCommand cmd, string requestid, string requesttype)
        {
            // requesttype is not part of the key or the query, so filters are cached per requestid
            // only.
            var tmp = await _cache.GetAsync<string>(requestid + "listfilter");
            if (tmp == null)
            {
                // Rows are ordered by irow and then icol; that order survives the JSON round trip
                // because rows are serialized as an array.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_Filter t  with(nolock) where cVoucherNo = '" + SqlValue(requestid) + "' order by irow,icol  ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, requestid + "listfilter");
                await _cache.SetAsync(requestid + "listfilter", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requestid + "listfilter");
                return dt;
            }
        }

        public async Task<DataTable> GetFilePara(FocusDBCommand cmd)
        {
            // This class has no method that deletes focus_filepara, so changes to bs_fileset
            // appear only after the one-minute entry expires.
            var tmp = await _cache.GetAsync<string>("focus_filepara");
            if (tmp == null)
            {
                // Reads the whole table, with no where clause and no nolock hint.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "bs_fileset t ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "focus_filepara");
                await _cache.SetAsync("focus_filepara", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "focus_filepara");
                return dt;
            }
        }
        public async Task RefreshListToolBar(string requestid)
        {
            // Deletes the list-toolbar key; the voucher toolbar under "votoolbar" is left in
            // place.
            await _cache.DeleteAsync(requestid + "toolbar");
        }

        public async Task<DataTable> GetListToolBar(FocusDBCommand cmd, string requestid, string requesttype)
        {
            // List and voucher toolbars both come from BS_ToolBar but are kept apart by ctype
            // ('li' here, 'vo' in GetVoucherToolBar) and by the key suffixes "toolbar" and
            // "votoolbar".
            var tmp = await _cache.GetAsync<string>(requestid + "toolbar");
            if (tmp == null)
            {
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_ToolBar  t with(nolock) where cVoucherNo = '" + SqlValue(requestid) + "' and ctype='li' order by iPosition ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, requestid + "toolbar");
                await _cache.SetAsync(requestid + "toolbar", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requestid + "toolbar");
                return dt;
            }
        }
        /// <summary>
        /// Takes the list code, which GetListQuickFilterBar receives as requestid, and deletes that
        /// code + "quickquery".
        /// </summary>
        public async Task RefreshListQuickFilterBar(string listcode)
        {
            await _cache.DeleteAsync(listcode + "quickquery");
        }

        public async Task<DataTable> GetListQuickFilterBar(FocusDBCommand cmd, string requestid, string requesttype)
        {
            var tmp = await _cache.GetAsync<string>(requestid + "quickquery");
            if (tmp == null)
            {
                // Filters on clistcode, so requestid here is a list code; rows are ordered by
                // isort.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "bs_listcommonfilter  t with(nolock) where clistcode = '" + SqlValue(requestid) + "' order by isort ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, requestid + "quickquery");
                await _cache.SetAsync(requestid + "quickquery", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requestid + "quickquery");
                return dt;
            }
        }

        /// <summary>
        /// Returns a fixed script snippet that sets price, quantity and money precision each to 2;
        /// cmd is not read and no cache is used, unlike GetPrecision, which returns bs_precision
        /// rows.
        /// </summary>
        public string GetPrecisionInfo(FocusDBCommand cmd)
        {
            return "var ipriceprecision=2;var iquantityprecision = 2; var imoneyprecision = 2;";
        }
        public async Task RefreshReferInfo(string requestid)
        {
            // Deletes the refer key; refer items under "referitem" have their own refresh method.
            await _cache.DeleteAsync(requestid + "refer");
        }

        public async Task<DataTable> GetReferInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
            // requestid is a refer type code here, and the key is that code + "refer".
            var tmp=await _cache.GetAsync<string>(requestid+"refer");
            if (tmp == null)
            {
                // No order by, so the row order is whatever the database returns.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_Refer  t with(nolock) where cReferType = '" + SqlValue(requestid) + "' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable,requestid+ "refer");
                await _cache.SetAsync(requestid + "refer", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requestid + "refer");
                return dt;
            }
        }
        public async Task RefreshReferItemInfo(string requestid)
        {
            await _cache.DeleteAsync(requestid + "referitem");
        }

        public async Task<DataTable> GetReferItemInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
            // The result depends on requestid alone, because requesttype is overwritten here and
            // never read.
            requesttype = ""; 
            var tmp = await _cache.GetAsync<string>(requestid+"referitem");
            if (tmp == null)
            {
                // The same cReferType value selects the BS_Refer rows in GetReferInfo; items are
                // ordered by iRow.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_ReferItem  t with(nolock) where cReferType = '" + SqlValue(requestid) + "' order by iRow ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, requestid + "referitem");
                await _cache.SetAsync(requestid + "referitem", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requestid + "referitem");
                return dt;
            }
        }

        public async Task<DataTable> GetVoucherActionInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
            // The key puts the prefix first ("voucheraction" + requestid), unlike the suffix form
            // of most keys; this class never deletes it, so it lives until it expires.
            var tmp = await _cache.GetAsync<string>("voucheraction" + requestid);
            if (tmp == null)
            {
                cmd.CommandText = " select t.* from " + cmd.TablePre + "bs_voucheraction  t with(nolock) where cVoucherNo = '" + SqlValue(requestid) + "' order by csortno ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "voucheraction" + requestid);
                await _cache.SetAsync("voucheraction" + requestid, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "voucheraction" + requestid);
                return dt;
            }
        }

        /// <summary>
        /// Builds a SQL fragment rather than a table, so it is cached as a plain string with no
        /// "_col" entry; when isreset is true the entry is deleted first, which forces a rebuild in
        /// the same call.
        /// </summary>
        public async Task<string> GetVoucherAuthModal(FocusDBCommand cmd, string cvoucherno, bool isreset)
        {
            if(isreset)
            {
                await _cache.DeleteAsync("voucherauthset_" + cvoucherno);
            }
            var tmp = await _cache.GetAsync<string>("voucherauthset_" + cvoucherno);
            if (tmp == null)
            {
                // First query: the authorization bases for this object code, left-joined to their
                // definition rows, giving the cAuthTable, cauthtype and cdatafield values read in
                // the loop.
                cmd.CommandText = " select m.*,c.* from " + cmd.TablePre + "BS_DataAuthBase m  with(nolock) left join " + cmd.TablePre + "BS_DataAuthDefineC c  with(nolock) on m.ccode = c.cbasecode where cObjectCode = '" + SqlValue(cvoucherno) + "'  ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                // Second query: every authorization assignment for every table, with no filter;
                // the loop only tests whether any assignment exists for a given table. CommandText
                // is overwritten only after the first table has been read.
                cmd.CommandText = " select c.*,ctablename,cdatafield from " + cmd.TablePre + "bs_dataauthm m left join " + cmd.TablePre + "bs_dataauthc c on m.id = c.id ";
               
                var dtable2 = (await cmd.ReturnDataSetAsync()).Tables[0];
                // An empty first result leaves res as "", which adds no restriction, and that
                // empty string is what gets cached.
                var res = "";
               
                foreach (DataRow dr in dtable.Rows)
                {
                    // The filter expression checks the in-memory assignments for this auth table,
                    // e.g. cAuthTable 'customer' builds the filter ctablename='customer'.
                    if (dtable2.Select("ctablename='" + dr["cAuthTable"].ToString() + "'", "").Length != 0)
                    {
                        // The 'user' type matches assignments made directly to the operator
                        // through copercode; any other type matches through the operator's
                        // membership in the oa_groupuser group held in m.cgroupcode.
                        if (dr["cauthtype"].ToString() == "user")
                        {
                            // {0} and {1} are left as composite-format placeholders, with {0}
                            // quoted as the operator code and {1} used as the alias in front of
                            // cdatafield, so the cached text is a template the caller fills, for
                            // example with string.Format.
                            res += " and  exists (select cdatacode from " + cmd.TablePre + "bs_dataauthm m left join " + cmd.TablePre + "bs_dataauthc c on m.id = c.id where m.ctablename='" + dr["cAuthTable"].ToString() + "' and  copercode= '{0}' and c.cdatacode={1}." + dr["cdatafield"].ToString() + ") ";
                        }
                        else
                        {
                            res += " and exists (select cdatacode from " + cmd.TablePre + "bs_dataauthm m  with(nolock) left join " + cmd.TablePre + "bs_dataauthc c  with(nolock) on m.id = c.id where m.ctablename='" + dr["cAuthTable"].ToString() + "' and c.cdatacode={1}." + dr["cdatafield"].ToString() + " and exists  (select oa_groupuser_id from " + cmd.TablePre + "oa_groupuser  with(nolock) where cusercode = '{0}' and oa_groupuser.oa_groupuser_id=m.cgroupcode)) ";
                        }
                    }
                    else
                    {
                        // When no assignment exists for the table, res is set to the always-false
                        // ' and 1=2 '; every later clause is joined with and, so the finished
                        // fragment then matches no rows.
                        res = " and 1=2 ";
                    }
                }
                
                // Cached for t under the same key that the isreset branch deletes.
                await _cache.SetAsync("voucherauthset_" + cvoucherno, res, t);
                return res;
            }
            else
            {
                return tmp;
            }
        }
        /// <summary>
        /// Removes the in-process body entry synchronously despite the Task return; only this
        /// process's memory cache is affected.
        /// </summary>
        public async Task RefreshVoucherBodyInfo(string requestid)
        {
            _mcache.Remove("voucherbody" + requestid);
        }
        /// <summary>
        /// Held in the in-process cache for one minute as a live DataTable, so callers share the
        /// same instance and any change they make is seen by later readers on this server, until
        /// the refresh method above removes it or it expires.
        /// </summary>
        public async Task<DataTable> GetVoucherBodyInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
            var tmp = _mcache.Get("voucherbody" + requestid);
            if (tmp == null)
            {
                // A body row is one whose bhead is neither null nor 1, because isnull(bhead,1)
                // turns null into 1; e.g. bhead 0 is body, while bhead null counts as head.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_VoucherItems t with(nolock) where cVoucherNo = '" + SqlValue(requestid) + "' and isnull(bhead,1) != 1 order by cTabText,irow,icol ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                // The lifetime is a literal one minute rather than t, and no serialization takes
                // place, so no "_col" entry is written and column types stay as the database
                // returned them.
                _mcache.Set("voucherbody" + requestid, dtable, new TimeSpan(0, 1, 0));
                return dtable;
            }
            else
            {
                return (DataTable)tmp;
            }
        }
        /// <summary>
        /// Rebuilds a DataTable from the JSON written by SerializeDataTableJson. When the JSON
        /// yields no columns, which happens for a table with no rows, the column names are read
        /// back from the side entry key + "_col", so callers still get the schema.
        /// </summary>
        public async Task<DataTable> DeserializeDataTable(string pXml, string key = "")
        {
            // Newtonsoft builds the columns from the first row's properties, so the empty array
            // "[]" gives a table with no columns, which triggers the branch below.
            var dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(pXml);
            if (dt.Columns.Count == 0)
            {
                // Restored columns are added by name only, so all of them are string-typed; e.g. a
                // stored "id,cname" gives two string columns and zero rows.
                var strarr = (await _cache.GetAsync<string>(key + "_col")).Split(',');
                foreach (var s in strarr)
                {
                    dt.Columns.Add(s);
                }
            }
            return dt;
        }
        /// <summary>
        /// Records the column names of an empty table because its JSON carries no schema; e.g. an
        /// empty table with columns id and cname stores "id,cname" under key + "_col" and returns
        /// "[]".
        /// </summary>
        async Task<string> SerializeDataTableJson(DataTable pDt, string key = "")
        {
            if (pDt.Rows.Count == 0)
            {
                var strcol = "";
                for (var i = 0; i < pDt.Columns.Count; i++)
                {
                    if (i > 0) strcol += ",";
                    strcol += pDt.Columns[i].ColumnName;
                }
                // This side entry is written without a lifetime argument, unlike the main entry,
                // and before the caller stores the main entry.
                await _cache.SetAsync(key + "_col", strcol);
            }
            // Each caller stores the returned JSON under key itself; this method writes only the
            // side entry.
            return JsonConvert.SerializeObject(pDt);
        }
        public async Task RefreshVoucherExtendInfo(string requestid)
        {
            await _cache.DeleteAsync(requestid + "voextend");
        }

        public async Task<DataTable> GetVoucherExtendInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
            // requesttype is set to "" first, so every key in this method reduces to requestid +
            // "voextend", the same key RefreshVoucherExtendInfo deletes.
            requesttype = ""; 
            var tmp = await _cache.GetAsync<string>(requesttype + requestid + "voextend");
            if (tmp == null)
            {
                // Extension header rows whose ccode equals requestid.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "bs_extend t with(nolock) where ccode = '" + SqlValue(requestid) + "' ";
                 var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable,requesttype+ requestid + "voextend");
                await _cache.SetAsync(requesttype + requestid + "voextend", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requesttype + requestid + "voextend");
                return dt;
            }
        }
        public async Task RefreshVoucherExtendsInfo(string requestid)
        {
            await _cache.DeleteAsync(requestid + "voextends");
        }
        public async Task<DataTable> GetVoucherExtendsInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
            // Clearing requesttype makes the key requestid + "voextends", matching
            // RefreshVoucherExtendsInfo.
            requesttype = "";
            var tmp = await _cache.GetAsync<string>(requesttype + requestid + "voextends");
            if (tmp == null)
            {
                // Extension rows belonging to any bs_extend header with this ccode, matched
                // through bs_extends_id against the header id and ordered by iorder.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_Extends t with(nolock) where bs_extends_id in(select id from " + cmd.TablePre + "bs_extend where ccode = '" + SqlValue(requestid) + "') order by iorder ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, requesttype + requestid + "voextends");
                await _cache.SetAsync(requesttype + requestid + "voextends", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requesttype + requestid + "voextends");
                return dt;
            }
        }
        public async Task RefreshVoucherHeadForOA(string requestid)
        {
            // Removes the OA head entry on a thread-pool task; the returned task completes once
            // the removal has run.
            await Task.Run(() =>
            {
                _mcache.Remove(requestid + "voforoa");
            });
        }
        public async Task<DataTable> GetVoucherHeadForOA(FocusDBCommand cmd, string requestid, string requesttype)
        {
            var tmp = _mcache.Get<DataTable>(requestid + "voforoa");
            if (tmp == null)
            {
                // Head items as in GetVoucherHeadInfo, but with an extra empty script column,
                // bbotome sorted between cTabText and irow, and no datatype excluded.
                cmd.CommandText = " select t.*,'' as script from " + cmd.TablePre + "BS_VoucherItems t  with(nolock) where cVoucherNo = '" + SqlValue(requestid) + "' and isnull(bhead,1) = 1 order by cTabText,bbotome,irow,icol ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                // Labels come through GetVoucherlabel, so they may be served from _cache; this
                // call overwrites cmd.CommandText, but the head query has already run.
                var labels = await GetVoucherlabel(cmd, requestid);
                foreach (DataRow dr in labels.Rows)
                {
                    // Each label becomes an extra head row; the target columns, such as
                    // description, datatype and bs_voucheritems_autoid, must exist in the
                    // BS_VoucherItems result, or the DataRow indexer throws.
                    DataRow dro = dtable.NewRow();
                    dro["cvoucherno"] = dr["cvoucherno"];
                    dro["irow"] = dr["irow"];
                    dro["icol"] = dr["icol"];
                    dro["icolspan"] = dr["icolspan"];
                    dro["irowspan"] = dr["irowspan"];
                    // bhead is set to "1" so the added row counts as head, like the queried rows.
                    dro["bhead"] = "1";
                    dro["description"] = dr["cdescription"];
                    dro["descriptionen"] = dr["cdescriptionen"];
                    dro["cdatafield"] = dr["cdatafield"];
                    dro["calign"] = dr["calign"];
                    dro["cscript"] = dr["cscript"];
                    // An empty or "label" cxtype gets the first literal datatype; any other cxtype
                    // gets the second.
                    if (dr["cxtype"].ToString() == "" || dr["cxtype"].ToString() == "label")
                        dro["datatype"] = "标签";
                    else
                        dro["datatype"] = "按钮";
                    // Any bvisible other than "0" becomes "1", including the empty text that a
                    // null value prints as.
                    if (dr["bvisible"].ToString() != "0")
                        dro["bvisible"] = "1";
                    else
                        dro["bvisible"] = "0";
                    dro["ctabtext"] = dr["ctabtext"];
                    // A null or empty ilength, since DBNull prints as "", defaults to "100".
                    if (dr["ilength"].ToString() != "")
                        dro["ilength"] = dr["ilength"];
                    else
                        dro["ilength"] = "100";
                    // The label's own id is kept in bs_voucheritems_autoid.
                    dro["bs_voucheritems_autoid"] = dr["id"];
                    // Labels are appended after the sorted item rows, so they are not interleaved
                    // with them by irow and icol.
                    dtable.Rows.Add(dro);
                }
                // Cached with the labels already merged, so a label change shows here only after
                // this entry expires or RefreshVoucherHeadForOA runs, even if RefreshVoucherlabel
                // was called.
                _mcache.Set(requestid + "voforoa", dtable, new TimeSpan(0, 1, 0));
                return dtable;
            }
            else
            {
                return tmp;
            }
        }
        public async Task RefreshVoucherItems(string requestid)
        {
            await _cache.DeleteAsync("voucheritems" + requestid);
        }
        public async Task<DataTable> GetVoucherItems(FocusDBCommand cmd, string requestid, string requesttype)
        {
            var tmp = await _cache.GetAsync<string>("voucheritems" + requestid);
            if (tmp == null)
            {
                // All items of the voucher, head and body, except rows with the literal datatype
                // shown; a null cTabText or bbotome sorts as a single space, ahead of most values.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_VoucherItems t with(nolock) where cVoucherNo = '" + SqlValue(requestid) + "' and datatype!='文档' order by isnull(cTabText,' '),isnull(bbotome,' '),irow,icol ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "voucheritems"+requestid);
                await _cache.SetAsync("voucheritems" + requestid, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "voucheritems" + requestid);
                return dt;
            }
        }

        public async Task<DataTable> GetVoucherModelc(FocusDBCommand cmd, string modelcode)
        {
            // modelcode is compared with cVoucherNo here; DelVoucherModelc deletes the same
            // "vomodelc" key.
            var tmp = await _cache.GetAsync<string>("vomodelc" + modelcode);
            if (tmp == null)
            {
                cmd.CommandText = " select t.* from " + cmd.TablePre + "bs_vomodelc t with(nolock) where cVoucherNo = '" + SqlValue(modelcode) + "' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "vomodelc" + modelcode);
                await _cache.SetAsync("vomodelc" + modelcode, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "vomodelc" + modelcode);
                return dt;
            }
        }
        public async Task DelVoucherModelc(string modelcode)
        {
            await _cache.DeleteAsync("vomodelc" + modelcode);
        }
        public async Task<DataTable> GetApiRout(FocusDBCommand cmd)
        {
            var tmp = await _cache.GetAsync<string>("focus_api_rout");
            // The key takes no parameter, so one route table serves all calls, and only the listed
            // bs_webapi columns are present in it.
            if (tmp == null)
            {
                // bstop != '1' also leaves out rows whose bstop is NULL, because a comparison with
                // NULL is not true in SQL.
                cmd.CommandText = " select id,bsysdel, cinpara, ccommand, csourcecode, capitype, ctitle, crettmp, cpath,bstop, cmethod, csourcename, bauth,cdscode from " + cmd.TablePre + "bs_webapi where bstop !='1' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "focus_api_rout");
                await _cache.SetAsync("focus_api_rout", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "focus_api_rout");
                return dt;
            }
        }

        public async Task<DataTable> GetPrecision(FocusDBCommand cmd)
        {
            // Fixed key shared by all callers; DelPrecision deletes it.
            var tmp = await _cache.GetAsync<string>("focus_precision");
            if (tmp == null)
            {
                cmd.CommandText = " select * from " + cmd.TablePre + "bs_precision ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "focus_precision");
                await _cache.SetAsync("focus_precision", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "focus_precision");
                return dt;
            }
        }
        public async Task DelPrecision()
        {
            await _cache.DeleteAsync("focus_precision");
        }

        public async Task<DataTable> GetPublicFun(FocusDBCommand cmd)
        {
            // Fixed key shared by all callers; DelPublicFun deletes it.
            var tmp = await _cache.GetAsync<string>("focus_publicfun");
            if (tmp == null)
            {
                cmd.CommandText = " select * from " + cmd.TablePre + "bs_publicfun ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "focus_publicfun");
                await _cache.SetAsync("focus_publicfun", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "focus_publicfun");
                return dt;
            }
        }

        public async Task DelPublicFun()
        {
            await _cache.DeleteAsync("focus_publicfun");
        }

        public async Task<DataTable> GetVoucherModelm(FocusDBCommand cmd, string modelcode)
        {
            var tmp = await _cache.GetAsync<string>("vomodelm" + modelcode);
            if (tmp == null)
            {
                // The left join keeps model rows that have no module and adds the module's
                // cclasscode, which is null when no module matches.
                cmd.CommandText = " select m.*,cclasscode from " + cmd.TablePre + "bs_vomodelm m left join " + cmd.TablePre + "bs_module c on m.cmoduleid = c.id where m.ccode = '" + SqlValue(modelcode) + "' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];

                var json = await SerializeDataTableJson(dtable, "vomodelm" + modelcode);
                await _cache.SetAsync("vomodelm" + modelcode, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "vomodelm" + modelcode);
                return dt;
            }
        }

        public async Task<DataTable> GetVoModelTab(FocusDBCommand cmd, string modelcode)
        {
            // This class never deletes this key, so tab changes appear only after the entry
            // expires.
            var tmp = await _cache.GetAsync<string>("vomodeltab" + modelcode);
            if (tmp == null)
            {
                cmd.CommandText = " select t.* from " + cmd.TablePre + "bs_vomodeltab t with(nolock) where cmodelcode= '" + SqlValue(modelcode) + "' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];

                var json = await SerializeDataTableJson(dtable, "vomodeltab" + modelcode);
                await _cache.SetAsync("vomodeltab" + modelcode, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "vomodeltab" + modelcode);
                return dt;
            }
        }

        public async Task<DataTable> GetBackWrite(FocusDBCommand cmd, string modelcode)
        {
            var tmp = await _cache.GetAsync<string>("backwrite"+modelcode);
            if (tmp == null)
            {
                // Backwrite rows are looked up by model code, while GetBackWritec and
                // GetBackWritec1 look up by bs_backwritec_id and bs_backwritec1_id, so the value
                // passed to those two is an id whatever its parameter name.
                cmd.CommandText = " select * from " + cmd.TablePre + "bs_backwrite  with(nolock) where cmodelcode = '" + SqlValue(modelcode) + "' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "backwrite" + modelcode);
                await _cache.SetAsync("backwrite" + modelcode, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "backwrite" + modelcode);
                return dt;
            }
        }
        public async Task<DataTable> GetBackWritec(FocusDBCommand cmd, string modelcode)
        {
            var tmp = await _cache.GetAsync<string>("backwritec" + modelcode);
            if (tmp == null)
            {
                cmd.CommandText = " select * from " + cmd.TablePre + "bs_backwritec  with(nolock) where bs_backwritec_id = '" + SqlValue(modelcode) + "' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "backwritec" + modelcode);
                await _cache.SetAsync("backwritec" + modelcode, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "backwritec" + modelcode);
                return dt;
            }
        }
        public async Task<DataTable> GetBackWritec1(FocusDBCommand cmd, string modelcode)
        {
            var tmp = await _cache.GetAsync<string>("backwritec1" + modelcode);
            if (tmp == null)
            {
                cmd.CommandText = " select * from " + cmd.TablePre + "bs_backwritec1  with(nolock) where bs_backwritec1_id = '" + SqlValue(modelcode) + "' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "backwritec1" + modelcode);
                await _cache.SetAsync("backwritec1" + modelcode, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "backwritec1" + modelcode);
                return dt;
            }
        }
        /// <summary>
        /// Removes the in-process entry that GetVoucherHeadInfo reads.
        /// </summary>
        public void RefreshVoucherHeadInfo(string requestid)
        {
            _mcache.Remove("voucherhead"+requestid); 
        }

        public async Task<DataTable> GetVoucherHeadInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
             var tmp = _mcache.Get("voucherhead" + requestid);
            if (tmp == null)
            {
                // Head rows are those whose bhead is 1 or null, minus the literal datatype; e.g. a
                // row with bhead null counts as head here and is left out of GetVoucherBodyInfo.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_VoucherItems  t with(nolock) where cVoucherNo = '" + SqlValue(requestid) + "' and isnull(bhead,1) = 1 and datatype!='文档' order by isnull(cTabText,' '),isnull(bbotome,' '),irow,icol ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                // The live table is stored for one minute in this process; the cast on a hit
                // assumes nothing else is stored under "voucherhead" + requestid.
                _mcache.Set("voucherhead" + requestid, dtable, new TimeSpan(0, 1, 0));
                return dtable;
            }
            else
            {
                return (DataTable)tmp;
            }
        }
        public async Task RefreshVoucherlabel(string voucherno)
        {
            // Clears only the label key; GetVoucherHeadForOA keeps its own merged copy until that
            // entry is removed or expires.
            await _cache.DeleteAsync(voucherno + "volabel");
        }

        public async Task<DataTable> GetVoucherlabel(FocusDBCommand cmd, string voucherno)
        {
            var tmp = await _cache.GetAsync<string>(voucherno + "volabel");
            if (tmp == null)
            {
                // Ordered by cTabText, irow and icol; the OA head merge reads columns from these
                // rows, such as cxtype, bvisible and ilength.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "bs_voucherlabel t with(nolock) where cVoucherNo = '" + SqlValue(voucherno) + "' order by cTabText,irow,icol ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, voucherno + "volabel");
                await _cache.SetAsync(voucherno + "volabel", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, voucherno + "volabel");
                return dt;
            }
        }
        public async Task RefreshVoucherListContextInfo(string requestid)
        {
            await _cache.DeleteAsync(requestid + "listcontext");
        }

        public async Task<DataTable> GetVoucherListContextInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
            var tmp = await _cache.GetAsync<string>(requestid + "listcontext");
            if (tmp == null)
            {
                // The context menu is keyed by list code (clistcode) and ordered by iposition.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "bs_contextmenu t with(nolock) where clistcode = '" + SqlValue(requestid) + "' order by iposition ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, requestid + "listcontext");
                await _cache.SetAsync(requestid + "listcontext", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requestid + "listcontext");
                return dt;
            }
        }

        public async Task RefreshVoucherListInfo(string requestid)
        {
            await _cache.DeleteAsync(requestid + "voucherlist");
        }

        public async Task<DataTable> GetVoucherListInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
            var tmp = await _cache.GetAsync<string>(requestid + "voucherlist");
            if (tmp == null)
            {
                // The list header rows for the list code; GetVoucherListsInfo reads the list's
                // items from BS_ListItem under the key suffix "voucherlists", which differs from
                // this key by one letter.
                cmd.CommandText = " select  t. * from " + cmd.TablePre + "BS_List t with(nolock) where clistcode = '" + SqlValue(requestid) + "' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, requestid + "voucherlist");
                await _cache.SetAsync(requestid + "voucherlist", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requestid + "voucherlist");
                return dt;
            }
        }

        public async Task<DataTable> GetDataConnection(FocusDBCommand cmd, string dscode)
        {
            var tmp = await _cache.GetAsync<string>("focus_dataconnection" + dscode);
            if (tmp == null)
            {
                // Connection rows per data-source code; this class never deletes the key, so an
                // edit appears after the entry expires.
                cmd.CommandText = "select t.* from " + cmd.TablePre + "bs_connection t where cdscode='" + SqlValue(dscode) + "'";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "focus_dataconnection" + dscode);
                await _cache.SetAsync("focus_dataconnection" + dscode, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "focus_dataconnection" + dscode);
                return dt;
            }
        }
        public async Task RefreshVoucherListsInfo(string requestid)
        {
            await _cache.DeleteAsync(requestid + "voucherlists");
        }

        public async Task<DataTable> GetVoucherListsInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
            var tmp = await _cache.GetAsync<string>(requestid + "voucherlists");
            if (tmp == null)
            {
                // List items ordered by iposition, cached under a key that RefreshVoucherListsInfo
                // deletes.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_ListItem t with(nolock) where clistcode = '" + SqlValue(requestid) + "' order by iposition ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, requestid+ "voucherlists");
                await _cache.SetAsync(requestid + "voucherlists", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requestid + "voucherlists");
                return dt;
            }
        }

        public async Task RefreshListUserFilter(string requestid)
        {
            await _cache.DeleteAsync(requestid + "listuserfilter");
        }

        public async Task<DataTable> GetListUserFilter(FocusDBCommand cmd, string requestid, string requesttype)
        {
            // requesttype is overwritten and never read, so filters are cached per requestid only.
            requesttype = ""; 
            var tmp = await _cache.GetAsync<string>(requestid + "listuserfilter");
            if (tmp == null)
            {
                // User filter rows for the voucher number, in no particular order.
                cmd.CommandText = "select t.* from " + cmd.TablePre + "bs_userfilter t where cvoucherno='" + SqlValue(requestid) + "'";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, requestid + "listuserfilter");
                await _cache.SetAsync(requestid + "listuserfilter", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requestid + "listuserfilter");
                return dt;
            }
        }

        public async Task<DataTable> GetCustomJson(FocusDBCommand cmd)
        {
            // The fixed key, which RemoveCustomJson deletes, holds the whole bs_jsondef table.
            var tmp = await _cache.GetAsync<string>("sys_customejson");
            if (tmp == null)
            {
                cmd.CommandText = "select t.* from " + cmd.TablePre + "bs_jsondef t";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "sys_customejson");
                await _cache.SetAsync("sys_customejson", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "sys_customejson");
                return dt;
            }
        }

        public async Task RemoveCustomJson()
        {
            await _cache.DeleteAsync("sys_customejson");
        }

        public async Task<DataTable> GetFormData(FocusDBCommand cmd, string formid)
        {
            var tmp = await _cache.GetAsync<string>("sys_formdata" + formid);
            if (tmp == null)
            {
                // Data-collection rows for one form id, cached per form id.
                cmd.CommandText = "select t.* from " + cmd.TablePre + "bs_datacollection t where formid='" + SqlValue(formid) + "'";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "sys_formdata" + formid);
                await _cache.SetAsync("sys_formdata" + formid, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "sys_formdata" + formid);
                return dt;
            }
        }

        public async Task<DataTable> GetPortalPart(FocusDBCommand cmd)
        {
            var tmp = await _cache.GetAsync<string>("sys_formpart");
            if (tmp == null)
            {
                // The constant objindex column is 1 in every row; a cache hit keeps the value,
                // with its type set by the JSON round trip.
                cmd.CommandText = "select  id, ctitle, cpartcode, cfilename, cquery, cdscode,1 as objindex from " + cmd.TablePre + "bs_formpart";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "sys_formpart");
                await _cache.SetAsync("sys_formpart", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "sys_formpart");
                return dt;
            }
        }

        public async Task<DataTable> GetFormInfo(FocusDBCommand cmd,string formid)
        {
            var tmp = await _cache.GetAsync<string>("sys_forminfo"+formid);
            if (tmp == null)
            {
                // The form row is selected by id, and the key includes the form id.
                cmd.CommandText = "select t.* from " + cmd.TablePre + "bs_form t where id='" + SqlValue(formid) + "'";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "sys_forminfo" + formid);
                await _cache.SetAsync("sys_forminfo"+formid, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "sys_forminfo" + formid);
                return dt;
            }
        }

        public async Task RefreshVoucherMainInfo(string requestid)
        {
            // Removes the in-process voucher main entry synchronously despite the Task return.
            _mcache.Remove("vouchermain"+requestid);
        }

        /// <summary>
        /// Voucher definition cached in-process for one minute, or until it is refreshed.
        /// </summary>
        public async Task<DataTable> GetVoucherMainInfo(FocusDBCommand cmd, string requestid)
        {
            var tmp = _mcache.Get("vouchermain" + requestid);
            if (tmp == null)
            {
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_Voucher t with(nolock) where cvoucherno = '" + SqlValue(requestid) + "' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                _mcache.Set("vouchermain" + requestid, dtable, new TimeSpan(0, 1, 0));
                return dtable;
            }
            else
            {
                return (DataTable)tmp;
            }
        }

        public async Task<DataTable> GetOperInfo(FocusDBCommand cmd, string usercode)
        {
            // Operator rows are cached in-process per user code for one minute; this class never
            // removes the entry, so changes appear after it expires.
            var tmp = _mcache.Get("operdata" + usercode);
            if (tmp == null)
            {
                cmd.CommandText = " select * from " + cmd.TablePre + "PB_Operator  where copercode = '" + SqlValue(usercode) + "' ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                _mcache.Set("operdata" + usercode, dtable, new TimeSpan(0, 1, 0));
                return dtable;
            }
            else
            {
                return (DataTable)tmp;
            }
        }
        public async Task<DataTable> GetUserAuthData(FocusDBCommand cmd, string usercode)
        {
            // Not cached; each call queries the database. The left join gives one row per
            // department link, or a single all-null row when the operator has none; an unknown
            // user code gives no rows.
            cmd.CommandText = " select c.* from " + cmd.TablePre + "PB_Operator m left join " + cmd.TablePre + "oa_operdep c on m.id = c.oa_operdep_id where m.copercode = '" + SqlValue(usercode) + "' ";
            var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
            return dtable;
        }
        public async Task<DataTable> GetVoucherRightInfo(FocusDBCommand cmd, string requestid, string requesttype)
        {
            // The key takes the prefix form "voucherright" + requestid, and this class never
            // deletes it.
            var tmp = await _cache.GetAsync<string>("voucherright" + requestid);
            if (tmp == null)
            {
                cmd.CommandText = " select t.* from " + cmd.TablePre + "bs_rightbar t with(nolock) where cVoucherNo = '" + SqlValue(requestid) + "' order by iposition ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "voucherright" + requestid);
                await _cache.SetAsync("voucherright" + requestid, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "voucherright" + requestid);
                return dt;
            }
        }
        public async Task RefreshVoucherToolBar(string requestid)
        {
            await _cache.DeleteAsync(requestid + "votoolbar");
        }
        public async Task<DataTable> GetVoucherToolBar(FocusDBCommand cmd, string requestid, string requesttype)
        {
            var tmp = await _cache.GetAsync<string>(requestid + "votoolbar");
            if (tmp == null)
            {
                // Voucher toolbar buttons are the BS_ToolBar rows with ctype 'vo', kept apart from
                // list toolbars by the "votoolbar" suffix.
                cmd.CommandText = " select t.* from " + cmd.TablePre + "BS_ToolBar t with(nolock) where cVoucherNo = '" + SqlValue(requestid) + "' and ctype='vo' order by iPosition ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, requestid + "votoolbar");
                await _cache.SetAsync(requestid + "votoolbar", json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, requestid + "votoolbar");
                return dt;
            }
        }

        public async Task RefreshVoucherType(string ctypecode)
        {
            await _cache.DeleteAsync("vouchertype_" + ctypecode);
        }

        public async Task<DataTable> GetVoucherType(FocusDBCommand cmd, string ctypecode)
        {
            var tmp = await _cache.GetAsync<string>("vouchertype_" + ctypecode);
            if (tmp == null)
            {
                // The left join repeats the type header fields on every child row, and a type with
                // no children gives one row with null child columns; rows are ordered by ilength.
                cmd.CommandText = " select m.*,c.* from " + cmd.TablePre + "BS_VouchTypeM  m left join " + cmd.TablePre + "BS_VouchTypeC  c on m.id = c.BS_VouchTypeC_id where cCode = '" + SqlValue(ctypecode) + "' order by ilength  ";
                var dtable = (await cmd.ReturnDataSetAsync()).Tables[0];
                var json = await SerializeDataTableJson(dtable, "vouchertype_" + ctypecode);
                await _cache.SetAsync("vouchertype_" + ctypecode, json, t);
                return dtable;
            }
            else
            {
                var dt = await DeserializeDataTable(tmp, "vouchertype_" + ctypecode);
                return dt;
            }
        }
        public async Task DeleteJobCache(string usercode)
        {
            // Removes the job table that SetJobCache stored for the user.
            await _cache.DeleteAsync("myjob_" + usercode);
        }
        /// <summary>
        /// Stored for five minutes, unlike the one-minute lifetime used elsewhere. The table is
        /// passed straight to the cache helper rather than through SerializeDataTableJson, so an
        /// empty table gets no "_col" entry.
        /// </summary>
        public async Task SetJobCache(string usercode,DataTable dt)
        {
            await _cache.SetAsync("myjob_" + usercode, dt,new TimeSpan(0,5,0));
        }
        public async Task<DataTable> GetMyJob(string usercode)
        {
            // Reads back the table written by SetJobCache; a miss does not reload from the
            // database, so whatever the helper returns for a missing key is passed on.
            return (await _cache.GetAsync<DataTable>("myjob_" + usercode));
        }
        public async Task SaveMyCorpCode(string key,string corpcode)
        {
            // Stored with no lifetime argument under "mycorpcode_" + key, the key GetMyCorpCode
            // reads.
            await _cache.SetAsync("mycorpcode_" + key, corpcode);
        }
        public async Task SaveMyCorpName(string key, string corpcode)
        {
            // Stores its second argument, whatever its name, as the company name under
            // "mycorpname_" + key.
            await _cache.SetAsync("mycorpname_" + key, corpcode);
        }
        public async Task<string> GetMyCorpCode(string key)
        {
            return await _cache.GetAsync<string>("mycorpcode_" + key);
        }
        /// <summary>
        /// The lifetime used by every Get that stores JSON in _cache; the getter resets _t to one
        /// minute on each read, so an entry stored with t expires one minute after SetAsync.
        /// </summary>
        public TimeSpan t
        {
            get
            {
                _t = new TimeSpan(0, 1, 0);
                return _t;
            }
        }
    }
}
