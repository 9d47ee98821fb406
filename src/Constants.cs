using System;
using System.Collections.Generic;

namespace FenleNex.Win.SharedDependencies.Connect
{
    public static class Constants
    {
        /// <summary>
        /// The platform sent with the client.
        /// </summary>
        public const string WINDOWS = "windows";

        public const int MAX_CONSECUTIVE_TIMEOUTS = 3;
        public const int MAX_CONSECUTIVE_ERRORS = 10;

        /// <summary>
        /// Seconds taken off the service's stale timeout, so that a quiet transfer is sent again
        /// before the service takes it as stale.
        /// </summary>
        public const int TRANSFER_STALE_TIMEOUT_OFFSET = 5;

        public static readonly TimeSpan HTTP_TIMEOUT = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Seconds, used until the service sends its own values.
        /// </summary>
        public const int DEFAULT_TRANSFER_PREFERRED_UPDATE_INTERVAL = 5;
        public const int DEFAULT_TRANSFER_STALE_TIMEOUT = 60;

        public const string DEMO_MODE_HEADER = "X-Demo-Mode";

        /// <summary>
        /// Base URLs per release type. These are placeholders: the real addresses of the Connect
        /// service are not known here.
        /// </summary>
        public static readonly Dictionary<string, string> BASE_URLS = new Dictionary<string, string>
        {
            { "release", "https://connect.example.com/api" },
            { "beta", "https://beta.connect.example.com/api" },
            { "alpha", "https://alpha.connect.example.com/api" }
        };
    }
}
