using Focus.DBFactory;
using Microsoft.AspNetCore.Builder;
using System;
using System.Data;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Focus.Tests
{
    /// <summary>
    /// The host built once by the start's own code (Program.Build), with MariaDB, Redis and the
    /// stand-in of services.sh behind it.
    /// </summary>
    public static class TestHost
    {
        static readonly Lazy<WebApplication> _app = new Lazy<WebApplication>(() => Program.Build(new string[0]));

        public static WebApplication App { get { return _app.Value; } }

        public static IServiceProvider Services { get { return App.Services; } }

        /// <summary>
        /// Runs sql on cmd, or on a new command of the host's settings, and hands the command on.
        /// </summary>
        public static FocusDBCommand Sql(string sql, FocusDBCommand cmd = null)
        {
            var app = App;
            cmd = cmd ?? new FocusDBCommand();
            cmd.CommandText = sql;
            cmd.ExeNonQuery();
            return cmd;
        }

        /// <summary>
        /// The first column of what sql reads, as text.
        /// </summary>
        public static string[] Column(FocusDBCommand cmd, string sql)
        {
            cmd.CommandText = sql;
            return cmd.ReturnDataSet().Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();
        }
    }
}
