/*
 * Holds one configuration in a static field shared by every instance; reading it before anything
 * is set throws InvalidOperationException.
 */
using System;

namespace Uploader.Services;

internal class ConfigurationService
{
    private static UploaderConfiguration _configuration;
    
    public void SetConfiguration(UploaderConfiguration configuration)
    {
        _configuration = configuration;
    }

    public UploaderConfiguration GetConfiguration()
    {
        if (_configuration == null)
        {
            throw new InvalidOperationException("Configuration is not set.");
        }

        return _configuration;
    }
}
