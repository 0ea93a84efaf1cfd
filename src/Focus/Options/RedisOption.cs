/*
 * Plain cache settings: endpoints, an enable switch, a connection string, an instance name and a
 * database index; nothing here loads or checks them.
 */
using System.Collections.Generic;
namespace Focus.Options
{
    public class RedisOption
    {

        /// <summary>
        /// key value序列
        /// </summary>
        public List<KeyValue> EndPoints { get; set; }
        /// <summary>
        /// 启用缓存 
        /// </summary>
        public bool Enable { get; set; }
        public string Connection { get; set; }
        public string InstanceName { get; set; }
        public int Database { get; set; }

        /// <summary>
        /// Each endpoint pairs a server name with its port.
        /// </summary>
        public class KeyValue
        {
            public string ServerName { get; set; }
            public int Port { get; set; }
        }
    }
}
