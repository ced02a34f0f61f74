namespace AcarsLib.Utils
{
    /// <summary>
    /// Error reporting and metrics over Sentry.
    /// </summary>
    public static class SentryMetrics
    {
        /// <summary>
        /// Tags later reports with the airline's domain and the pilot's API key.
        /// </summary>
        public static void SetUser(string domain, string apiKey)
        {
            Sentry.SentrySdk.ConfigureScope(scope => scope.User = new Sentry.SentryUser { Username = domain, Id = apiKey });
        }
    }
}
