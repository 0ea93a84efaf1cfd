/*
 * Configuration source whose Build creates a FocusConfigProvider, which reads its own settings
 * from appsettings.json.
 */
using Microsoft.Extensions.Configuration;

namespace Focus.Configuration
{
    public class FocusConfigSource : IConfigurationSource
    {
        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new FocusConfigProvider();
        }
    }
}
