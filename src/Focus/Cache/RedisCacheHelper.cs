/*
 * Stores values in Redis as JSON through one lazily built shared instance. SetOption must run
 * before the first read of Instance: the constructor connects with whatever option is current
 * then, and later SetOption calls leave the existing connection alone. Every key gets the
 * InstanceName prefix, and each sync or async member maps to one Redis string or key command on
 * the chosen database.
 */
using Focus.Options;
using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Threading.Tasks;

namespace Focus.Cache
{
    public interface ICacheHelper
    {
        T Get<T>(string key);

        void Set<T>(string key, T value, TimeSpan? expiry = null);

        void Delete(string key);

        Task<T> GetAsync<T>(string key);

        Task SetAsync<T>(string key, T value, TimeSpan? expiry = null);

        Task DeleteAsync(string key);

        Task<bool> ExistsAsync(string key);

        Task<long> StringIncrement(string key, long value = 1);
    }

    /// <summary>
    /// The shared cache over Redis, from the RedisOption settings. Values are JSON with type
    /// names, so Get&lt;object&gt; gives back the stored type; a missing key gives the default.
    /// </summary>
    public class RedisCacheHelper : ICacheHelper
    {
        /// <summary>
        /// Read only once, when Instance first builds the connection.
        /// </summary>
        static RedisOption _option = new RedisOption();
        static RedisCacheHelper _instance;
        static readonly object _lock = new object();
        /// <summary>
        /// Set and Get both pass these settings, so the $type entries written on Set are honoured
        /// on read.
        /// </summary>
        static readonly JsonSerializerSettings _json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

        IDatabase _db;
        string _prefix;

        RedisCacheHelper(RedisOption option)
        {
            var config = new ConfigurationOptions();
            // A full Connection string wins, and EndPoints are used only when it is empty; with
            // neither, the ConfigurationOptions stays empty.
            if (!string.IsNullOrEmpty(option.Connection))
            {
                config = ConfigurationOptions.Parse(option.Connection);
            }
            else if (option.EndPoints != null)
            {
                option.EndPoints.ForEach(a => config.EndPoints.Add(a.ServerName, a.Port));
            }
            // The multiplexer is reached only through _db, so the connection lives as long as the
            // singleton.
            _db = ConnectionMultiplexer.Connect(config).GetDatabase(option.Database);
            // A null InstanceName means no prefix; with InstanceName "app:" the key "user1"
            // becomes the Redis key "app:user1".
            _prefix = option.InstanceName ?? "";
        }

        public static void SetOption(RedisOption option)
        {
            _option = option;
        }

        public static RedisCacheHelper Instance
        {
            get
            {
                lock (_lock)
                {
                    // Built under the lock, so concurrent first reads create only one connection.
                    if (_instance == null) { _instance = new RedisCacheHelper(_option); }
                    return _instance;
                }
            }
        }

        static T FromJson<T>(RedisValue value)
        {
            // A missing key gives IsNull, so the result is default(T): null for classes, 0 for
            // int.
            return value.IsNull ? default(T) : JsonConvert.DeserializeObject<T>(value, _json);
        }

        public T Get<T>(string key)
        {
            return FromJson<T>(_db.StringGet(_prefix + key));
        }

        public void Set<T>(string key, T value, TimeSpan? expiry = null)
        {
            // Stores the value as one JSON string under the prefixed key and replaces any earlier
            // value.
            _db.StringSet(_prefix + key, JsonConvert.SerializeObject(value, _json), expiry.HasValue ? expiry.Value : Expiration.Default);
        }

        public void Delete(string key)
        {
            _db.KeyDelete(_prefix + key);
        }

        public async Task<T> GetAsync<T>(string key)
        {
            return FromJson<T>(await _db.StringGetAsync(_prefix + key));
        }

        public async Task SetAsync<T>(string key, T value, TimeSpan? expiry = null)
        {
            await _db.StringSetAsync(_prefix + key, JsonConvert.SerializeObject(value, _json), expiry.HasValue ? expiry.Value : Expiration.Default);
        }

        public async Task DeleteAsync(string key)
        {
            await _db.KeyDeleteAsync(_prefix + key);
        }

        public async Task<bool> ExistsAsync(string key)
        {
            return await _db.KeyExistsAsync(_prefix + key);
        }

        /// <summary>
        /// Redis INCRBY treats a missing key as 0, so the first call with the default step returns
        /// 1.
        /// </summary>
        public async Task<long> StringIncrement(string key, long value = 1)
        {
            return await _db.StringIncrementAsync(_prefix + key, value);
        }
    }
}
