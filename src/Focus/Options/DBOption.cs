/*
 * Defines the supported database kinds and a shared connection setting. The setting is filled
 * either from a configuration section or from a raw connection string plus a numeric type code.
 * Both setters write into the same static DbSetting, so whichever runs last wins for the fields it
 * touches, and Option returns that live instance.
 */
using System;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Focus.Options
{
    public enum DbType
    {
        MySql = 0,
        SqlServer = 1,
        Oracle = 2,
        /// <summary>
        /// Highgo and DaMeng take the implicit values 3 and 4, which matters for the numeric codes
        /// passed to SetDBSection1.
        /// </summary>
        Highgo,
        DaMeng
    }

    /// <summary>
    /// 数据库连接配置
    /// </summary>
    public class DbSetting
    {
        /// <summary>
        /// 数据库类型
        /// </summary>
        public DbType DbModel { get; set; } 
        
        public string Model { get; set; }

        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        public string ConnectionString { get; set; }   
    }

    public class DBOption
    {
        static IConfigurationSection _appSection = null;

        static DbSetting _option = new DbSetting();

        public static DbSetting Option {
            get
            {
                return  _option;
            }
        }

        private static string DeCodeBase64(string str)
        {
            string outputString;
            byte[] outputb = Convert.FromBase64String(str);
            outputString = Encoding.UTF8.GetString(outputb);
            return outputString;
        }

        /// <summary>
        /// The integer is cast straight to DbType: 1 gives SqlServer, 4 gives DaMeng, and a number
        /// outside 0 to 4 is stored as an unnamed enum value.
        /// </summary>
        public static void SetDBSection1(string conn,int dbmodel)
        {

            _option.ConnectionString = conn;
            _option.DbModel = (DbType)dbmodel;
        }

        public static void SetDBSection(IConfigurationSection section)
        {
            _appSection = section;
            if (_appSection.GetSection("ConnectionString") != null)
            {
                _option.ConnectionString = _appSection.GetSection("ConnectionString").Value;
            }
            if (_appSection.GetSection("DbModel") != null)
            {
                // Matching ignores case, so "SqlServer" becomes "sqlserver" and selects
                // DbType.SqlServer. A missing value or an unknown name matches no case and leaves
                // DbModel unchanged, which is MySql by default.
                switch (_appSection.GetSection("DbModel").Value?.ToLower())
                {

                    case "sqlserver":
                        _option.DbModel = DbType.SqlServer;
                        break;
                    case "mysql":
                        _option.DbModel = DbType.MySql;
                        break;
                    case "oracle":
                        _option.DbModel = DbType.Oracle;
                        break;
                    case "highgo":
                        _option.DbModel = DbType.Highgo;
                        break;
                    case "dameng":
                        _option.DbModel = DbType.DaMeng;
                        // Model is read only for DaMeng; the other types leave it untouched.
                        _option.Model=_appSection.GetSection("Model").Value;
                        break;

                }
            }
        }
    }
}
