/*
 * Builds and runs the web host. Build adds the Focus configuration source and hands the settings
 * sections to static option holders and to IOptions registrations. It registers the caches and
 * Token and makes TokenValidator the only JWT bearer validator. Once the app is built, its
 * services and paths go to AppHttpContext, and authentication is switched on before the unstarted
 * app is returned.
 */
using Focus.Authentication;
using Focus.Cache;
using Focus.Common;
using Focus.Configuration;
using Focus.DataService;
using Focus.Options;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using System.Text;

namespace Focus
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Settings from appsettings.json and the config centre, every options class from its
        /// section, and the services; the tests build the host through here too.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // This is added before any section is read because the Get calls below bind values
            // once, so a source added after them would not reach those objects.
            builder.Configuration.AddFocusConfig();
            IConfiguration config = builder.Configuration;
            var services = builder.Services;

            // The static holders get their sections before the host exists, and DBSetting reaches
            // both DBOption and IOptions<DbSetting>.
            DBOption.SetDBSection(config.GetSection("DBSetting"));
            LicenseOptionManager.SetSection(config.GetSection("LicenseOption"));
            BaiduAIOptionSettings.SetBaiduAISection(config.GetSection("BaiduAI"));
            InvoiceOptionSettings.SetInvoiceSection(config.GetSection("Invoice"));
            FocusAppOptionSetting.SetFocusApp(config.GetSection("FocusApp"));
            RestApiOption.SetPushAPI(config.GetSection("RestApi"));
            QueueOptionSetting.SetQueueOption(config.GetSection("Queue"));
            AttachmentOption.SetPath(config["Attachment:FilePath"]);
            PushApiOption.SetPushUrl(config["PushApi:Url"]);
            RedisCacheHelper.SetOption(config.GetSection("Redis").Get<RedisOption>());
            services.Configure<DbSetting>(config.GetSection("DBSetting"));
            services.Configure<LicenseOption>(config);
            services.Configure<FocusOptions>(config.GetSection("Focus"));
            services.Configure<QichachaOption>(config.GetSection("Qichacha"));
            services.Configure<VoiceOption>(config.GetSection("Voice"));
            services.Configure<AuthOptions>(config.GetSection("tokenManagement"));

            var auth = config.GetSection("tokenManagement").Get<AuthOptions>();
            services.AddMemoryCache();
            services.AddSingleton<ICacheHelper>(sp => RedisCacheHelper.Instance);
            services.AddScoped<DataCache>();
            services.AddScoped<Token>();
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
            {
                // UseSecurityTokenValidators makes the handler use the SecurityTokenValidators
                // list, and after Clear, TokenValidator alone decides whether a bearer token is
                // accepted; it receives the parameters set below.
                o.UseSecurityTokenValidators = true;
                o.SecurityTokenValidators.Clear();
                o.SecurityTokenValidators.Add(new TokenValidator());
                o.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuer = auth.Issuer,
                    ValidAudience = auth.Audience,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(auth.Secret))
                };
            });

            var app = builder.Build();
            // This runs after Build because it needs the built service provider; when WebRootPath
            // is null, the content root is passed as the web root.
            AppHttpContext.Configure(app.Services, app.Environment.ContentRootPath, app.Environment.WebRootPath ?? app.Environment.ContentRootPath);
            // Authentication is added here, so any middleware or endpoint the caller adds later
            // runs after authentication has set HttpContext.User.
            app.UseAuthentication();
            return app;
        }
    }
}
