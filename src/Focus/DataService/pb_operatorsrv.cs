/*
 * Thin async and sync wrappers around the shared cmd for PB_Operator rows: insert, update, delete
 * of one or many, and filtered search. Each returns whatever the command returns, such as an
 * affected-row count.
 */
using System;
using System.Collections.Generic;
using Focus.Entity;
using System.Threading.Tasks;
using Focus.Cache;

namespace Focus.DataService
{
    public class pb_operatorsrv:DataSrv
    {
        //插入单条
        public async Task<int> InsertAsync(PB_Operator entity)
        {
            int icount = await cmd.InsertAsync<PB_Operator>(entity);
            return icount;
        }
        public async Task<int> DeleteAsync(PB_Operator entity)
        {
            // A single entity is wrapped in a one-item list, so it goes through the same list
            // delete as the overload below.
            int icount = await cmd.DeleteAsync<PB_Operator>(new System.Collections.Generic.List<PB_Operator> { entity });
            return icount;
        }

        /// <summary>
        /// The filter is a condition supplied by the caller, with its parameter values taken from
        /// para.
        /// </summary>
        public async Task<System.Collections.Generic.List<PB_Operator>> SearchAsync(string filter,object para)
        {
            RedisCacheHelper cache = RedisCacheHelper.Instance;

            return await cmd.QueryAsync<PB_Operator>(filter, para);
        }
        public System.Collections.Generic.List<PB_Operator> Search(string filter, object para)
        {
            return cmd.Query<PB_Operator>(filter, para);
        }
        /// <summary>
        /// The whole list is handed to the command in a single call.
        /// </summary>
        public async Task<int> DeleteAsync(System.Collections.Generic.List<PB_Operator> items)
        {
            return await cmd.DeleteAsync<PB_Operator>(items);
        }



        public async Task<int> UpdateAsync(PB_Operator item)
        {
            return await cmd.UpdateAsync(item);
        }
    }
}
