/*
 * Reports Azure App Service hosting when WEBSITE_SITE_NAME is set and non-empty.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common
{
    public static class AzureConfigurationHelper
    {
        public static bool InAzure => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));
    }
}
