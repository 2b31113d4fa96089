/*
 * Copies every configuration key and value into a dictionary on first use, then returns that same
 * cached dictionary afterwards.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.QnAMakerRuntimeWebApi;

namespace QnAMakerRuntimeWebApi
{
    public class SettingsManager
    {
        private Dictionary<string, string> settings;

        public Dictionary<string, string> GetSettings(IConfiguration configuration)
        {
            // Filled once per instance; later calls return the cache and ignore their
            // configuration argument. Keys keep the colon-joined section paths, and lookups use
            // the dictionary's default case-sensitive comparer.
            if (settings == null)
            {
                settings = new Dictionary<string, string>();

                foreach (var kvp in configuration.AsEnumerable())
                {
                    settings[kvp.Key] = kvp.Value;
                }
            }

            return settings;
        }
    }
}
