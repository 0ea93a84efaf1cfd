/*
 * Attaches tags to objects, one row per target, key and tag code. The row id is the MD5 of those
 * three values joined by commas, so saving and deleting recompute the same id instead of needing
 * it from the caller. Both of those methods catch exceptions and report them in OperationMsg. The
 * reads list an object's tags and the code items of a tag class.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Focus.Entity;
using Focus.Plugins;
using Focus.Common;

namespace Focus.DataService
{
    public class bs_objtagsrv : DataSrv
    {
        public async Task<OperationMsg> DoSave(bs_objtag data)
        {
            OperationMsg ret = new OperationMsg();
            try
            {
                // The field order target, key, tag must match DoDelete. For example, target doc,
                // key 42 and tag red are hashed as "doc,42,red".
                string strKey = data.ctarget + "," + data.ckeyid + "," + data.ctagcode;
                strKey = Md5Helper.CreateMd5Str(strKey);
                // Any id the caller set is overwritten, so the same triple always lands on the
                // same row.
                data.id = strKey;
                var obj = await cmd.QueryFirstAsync<bs_objtag>("id=@key", new { key = strKey });
                if (obj == null)
                {
                    await cmd.InsertAsync(data);
                }
                else
                {
                    await cmd.UpdateAsync(data);
                }
                ret.bsuc = true;
                return ret;
            }
            catch (Exception ex)
            {
                // Errors never propagate from here; callers must check bsuc and msg.
                ret.bsuc = false;
                ret.msg = ex.Message;
                return ret;
            }
        }

        public async Task<OperationMsg> DoDelete(string keyid, string target1, string tagcode)
        {
            OperationMsg ret = new OperationMsg();
            try
            {
                // Uses the same target, key, tag order as DoSave; any other order would hash to an
                // id that finds no row.
                string strKey = target1 + "," + keyid + "," + tagcode;
                strKey = Md5Helper.CreateMd5Str(strKey);
                var obj = await cmd.QueryFirstAsync<bs_objtag>("id=@key", new { key = strKey });
                // A tag that does not exist still reports success.
                if (obj != null)
                {
                    await cmd.DeleteAsync(obj);
                }
                ret.bsuc = true;
                return ret;
            }
            catch (Exception ex)
            {
                ret.bsuc = false;
                ret.msg = ex.Message;
                return ret;
            }
        }

        public async Task<List<bs_objtag>> GetTagData(string keyid, string target1)
        {
            // Both conditions must hold, so this returns only the tags of one key within one
            // target.
            var arr = await cmd.QueryAsync<bs_objtag>("ctarget=@tar and ckeyid=@key", new { key = keyid, tar = target1 });
            return arr;
        }
        /// <summary>
        /// 获取对应标签分类的代码明细
        /// </summary>
        /// <param name="classcode"></param>
        /// <returns></returns>
        public async Task<List<bs_tagdata>> GetTagItems(string classcode)
        {
            var arr = await cmd.QueryAsync<bs_tagdata>("ctagccode=@tagclass", new { tagclass = classcode });
            return arr;
        }

    }
}
