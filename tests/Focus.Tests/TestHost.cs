using Microsoft.AspNetCore.Builder;
using System;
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
    }
}
