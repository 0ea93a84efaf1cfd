/*
 * Tests for start-up configuration: values pulled from the config centre into IConfiguration, the
 * saved myconfig.json used as a fallback when the centre can't be reached, the error when no
 * address is set, the binding of each options class from its section, swapping the DB section, and
 * separate log files per logger channel. InFolder changes the process-wide working directory so
 * that AddFocusConfig finds appsettings.json and myconfig.json in a throwaway folder. It restores
 * the old directory in a finally block, so later relative paths such as logs/ still resolve as
 * before.
 */
using Focus.Configuration;
using Focus.Logger;
using Focus.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Focus.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Runs build in a folder of its own holding the given appsettings.json.
        /// </summary>
        static T InFolder<T>(string appsettings, string myconfig, Func<T> build)
        {
            string old = Directory.GetCurrentDirectory();
            // A new temporary folder per call keeps one test's myconfig.json from being picked up
            // by another.
            string dir = Directory.CreateTempSubdirectory("focus").FullName;
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), appsettings);
            if (myconfig != null) { File.WriteAllText(Path.Combine(dir, "myconfig.json"), myconfig); }
            Directory.SetCurrentDirectory(dir);
            try { return build(); }
            finally { Directory.SetCurrentDirectory(old); }
        }

        static string Settings(string server)
        {
            // The keys value is a comma-separated list naming the two configuration keys that the
            // test expects to be filled from the centre.
            return "{\"confcenter\":{\"configServer\":\"" + server + "\",\"keys\":\"confcenter:probe,DBSetting:DbModel\"}}";
        }

        [Fact]
        public void TheStartHasTheConfigCentresValues()
        {
            var config = TestHost.App.Configuration;
            Assert.Equal("from-centre", config["confcenter:probe"]);
            // DBOption must carry the connection string from the merged configuration, not a
            // separate copy.
            Assert.Equal(config["DBSetting:ConnectionString"], DBOption.Option.ConnectionString);
            Assert.Contains("127.0.0.1", DBOption.Option.ConnectionString);
        }

        [Fact]
        public void ConfigCentreIsFetchedSavedAndUsedAsFallback()
        {
            string saved = InFolder(Settings("http://127.0.0.1:5099/"), null, () =>
            {
                var config = new ConfigurationBuilder().AddFocusConfig().Build();
                Assert.Equal("from-centre", config["confcenter:probe"]);
                Assert.Equal("MySql", config["DBSetting:DbModel"]);
                // The file read back here is what AddFocusConfig saved after fetching from the
                // centre; it is handed to the next call as its starting myconfig.json.
                return File.ReadAllText("myconfig.json");
            });
            // Port 9 stands for a centre that can't be reached, so the value must come from the
            // saved file.
            var down = InFolder(Settings("http://127.0.0.1:9"), saved, () => new ConfigurationBuilder().AddFocusConfig().Build());
            Assert.Equal("from-centre", down["confcenter:probe"]);
        }

        [Fact]
        public void ConfigCentreWithoutAddressIsRefused()
        {
            // "{}" has no confcenter section, and Assert.Throws requires the exact type Exception,
            // not a subclass.
            var ex = Assert.Throws<Exception>(() => InFolder("{}", null, () => new ConfigurationBuilder().AddFocusConfig().Build()));
            Assert.Equal("Can not find myconfigServer's address from appsettings.json", ex.Message);
        }

        [Fact]
        public void EachOptionsClassIsSetFromItsSection()
        {
            var services = TestHost.Services;
            Assert.Equal("focus", services.GetRequiredService<IOptions<AuthOptions>>().Value.Issuer);
            Assert.Equal(30, services.GetRequiredService<IOptions<AuthOptions>>().Value.AccessExpiration);
            Assert.Equal(DbType.MySql, services.GetRequiredService<IOptions<DbSetting>>().Value.DbModel);
            Assert.Equal("127.0.0.1", LicenseOptionManager.DomainIP);
            Assert.True(FocusAppOptionSetting.FocusAppInfo.ActionLog);
            Assert.False(FocusAppOptionSetting.FocusAppInfo.Debug);
            Assert.Equal(5672, QueueOptionSetting.GetOption.Port);
            Assert.Equal("http://127.0.0.1:5099/push", RestApiOption.GetPushAPI());
            Assert.Equal("http://127.0.0.1:5099/ocr", RestApiOption.GetOcrInfo().OcrUrl_Xinhuo);
            Assert.Equal("attachment", AttachmentOption.FilePath);
        }

        [Fact]
        public void DbSectionReadsConnectionAndModel()
        {
            var app = TestHost.App;
            var section = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["db:ConnectionString"] = "Server=127.0.0.1", ["db:DbModel"] = "DAMENG", ["db:Model"] = "dm8"
            }).Build().GetSection("db");
            // DBOption is static, so the finally block restores the DBSetting section for the
            // other tests, and the assertion after it confirms the restore.
            try
            {
                DBOption.SetDBSection(section);
                Assert.Equal("Server=127.0.0.1", DBOption.Option.ConnectionString);
                // The text "DAMENG" in the section must map to DbType.DaMeng.
                Assert.Equal(DbType.DaMeng, DBOption.Option.DbModel);
                Assert.Equal("dm8", DBOption.Option.Model);
            }
            finally
            {
                DBOption.SetDBSection(app.Configuration.GetSection("DBSetting"));
            }
            Assert.Equal(DbType.MySql, DBOption.Option.DbModel);
        }

        [Fact]
        public void EachLogChannelWritesItsOwnFile()
        {
            // A fresh guid makes each line unique, so earlier runs' log contents can't satisfy the
            // checks.
            string mark = Guid.NewGuid().ToString();
            LoggerManager.GetLogger<StartTests>().Info("general " + mark);
            LoggerManager.GetSqlLogger<StartTests>().Info("sql " + mark);
            LoggerManager.GetFlowLogger<StartTests>().Info("flow " + mark);
            Assert.Contains("general " + mark, Read("logs/focus.log"));
            Assert.Contains("sql " + mark, Read("logs/sql.log"));
            // SQL logging must go only to sql.log, never into the general file.
            Assert.DoesNotContain("sql " + mark, Read("logs/focus.log"));
            Assert.Contains("flow " + mark, Read("logs/flow.log"));
        }

        static string Read(string path)
        {
            // FileShare.ReadWrite lets the file be read while the logger still holds it open for
            // writing.
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s))
            {
                return r.ReadToEnd();
            }
        }
    }
}
