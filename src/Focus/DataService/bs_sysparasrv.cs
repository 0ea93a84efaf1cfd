/*
 * Serves the single system parameter row from a static in-process MemoryCache under one key. The
 * async and sync readers share that key but load through their own helpers and set different
 * lifetimes. Each loader opens its own FocusDBCommand, reads rows with an empty filter, strips a
 * trailing slash from chosturl on the first row and closes the command. ClearPara and RefreshPara
 * drop the entry so that the next read reloads it.
 */
using Focus.DBFactory;
using Focus.Entity;
using Focus.Cache;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Focus.DataService
{
    public class bs_sysparasrv : DataSrv
    {
        /// <summary>
        /// The field is static, so one cache is shared by every instance and caller in the process.
        /// </summary>
        public static MemoryCache cache = new MemoryCache(new MemoryCacheOptions());
        public static async Task<bs_syspara> ParaDataAsync()
        {
            var tmp = cache.Get<bs_syspara>("focus_syspara");
            if (tmp == null)
            {
                var data = await LoadParaDataAsync();
                // Entries set here live ten minutes, while the sync getter sets two. The lifetime
                // therefore depends on which reader loaded the entry.
                cache.Set("focus_syspara", data, new TimeSpan(0, 10, 0));
            }
            // The value is read back from the cache rather than returned from data. If the loader
            // found no rows, the result is null.
            return cache.Get<bs_syspara>("focus_syspara");
        }
        /// <summary>
        /// 清空参数缓存
        /// </summary>
        public static void ClearPara()
        {
            cache.Remove("focus_syspara");
        }
        public static bs_syspara ParaData
        {
            get
            {
                var tmp = cache.Get<bs_syspara>("focus_syspara");
                if (tmp == null)
                {
                    // Both loaders trim a trailing slash from chosturl.
                    var data = LoadParaData();
                    cache.Set("focus_syspara", data, new TimeSpan(0, 2, 0));
                }
                return cache.Get<bs_syspara>("focus_syspara");
            }
        }
        /// <summary>
        /// 手工刷新参数缓存
        /// </summary>
        /// <returns></returns>
        public static Task RefreshPara()
        {
            // The parameters are held in the in-process cache, so the refresh clears that entry.
            ClearPara();
            return Task.CompletedTask;
        }

        private static bs_syspara LoadParaData()
        {
            FocusDBCommand cmd = new FocusDBCommand();
            try
            {
                // The query uses an empty filter and no parameters, and only the first returned
                // row is used.
                var para = cmd.Query<bs_syspara>("", new {});
                if (para.Count > 0)
                {
                    if (!string.IsNullOrEmpty(para[0].chosturl))
                    {
                        if (para[0].chosturl.Trim().EndsWith("/"))
                        {
                            // Trim runs before the check, so "abc/ " becomes "abc". Only one slash
                            // is removed, so "a//" becomes "a/", and the stored value ends up
                            // trimmed.
                            para[0].chosturl = para[0].chosturl.Trim().Remove(para[0].chosturl.Trim().Length - 1, 1);
                        }
                    }
                    return para[0];
                }
            }
            finally
            {
                // The command is closed on every path, including when the query throws.
                cmd.Close();
            }
            // Reached only when the query returns no rows.
            return null;

        }
        private static async Task<bs_syspara> LoadParaDataAsync()
        {
                var cmd = new FocusDBCommand();
            try
            {
                var para = await cmd.QueryAsync<bs_syspara>("", new { });
                if (para.Count > 0)
                {
                    if (!string.IsNullOrEmpty(para[0].chosturl) && para[0].chosturl.Trim().EndsWith("/"))
                    {
                        para[0].chosturl = para[0].chosturl.Trim().Remove(para[0].chosturl.Trim().Length - 1, 1);
                    }
                    // The first row is handed back through Task.Run, and the caller awaits the
                    // same object.
                    return await Task.Run(() => { return para[0]; });
                }
            }
            finally
            {
                cmd.Close();
            }
            return null;

        }
    }
}
