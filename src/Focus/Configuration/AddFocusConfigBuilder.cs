/*
 * Registers a FocusConfigSource on a configuration builder and returns the builder so calls can
 * chain.
 */
using Microsoft.Extensions.Configuration;

namespace Focus.Configuration
{
    public static class AddFocusConfigBuilder
    {
        public static IConfigurationBuilder AddFocusConfig(this IConfigurationBuilder builder)
        {
            return builder.Add(new FocusConfigSource());
        }
    }
}
