using System;
using System.Collections.Generic;
using System.Text;
using Sentry;

namespace AcarsLib.Utils
{
    /// <summary>
    /// Error reporting and timings over Sentry. Without a DSN the SDK stays disabled: nothing is
    /// sent, and spans and transactions are no-ops that can still be finished.
    /// </summary>
    public static class SentryMetrics
    {
        public enum Category
        {
            Startup,
            App,
            ConfigLoad,
            UserAction
        }

        private static readonly Dictionary<Category, ITransactionTracer> Transactions = new();

        public static void Init(string release, double sampleRate)
        {
            SentrySdk.Init(options =>
            {
                options.Release = release;
                options.TracesSampleRate = sampleRate;
            });
        }

        public static void StartTransaction(Category category)
        {
            lock (Transactions)
            {
                Transactions[category] = SentrySdk.StartTransaction(category.ToString(), category.ToString());
            }
        }

        public static void EndTransaction(Category category)
        {
            lock (Transactions)
            {
                if (Transactions.Remove(category, out var transaction))
                {
                    transaction.Finish();
                }
            }
        }

        /// <summary>
        /// A span of the category's open transaction, or a transaction of its own when none is
        /// open; never null.
        /// </summary>
        public static ISpan GetSpan(Category category, string name)
        {
            lock (Transactions)
            {
                return Transactions.TryGetValue(category, out var transaction)
                    ? transaction.StartChild(name)
                    : SentrySdk.StartTransaction(name, category.ToString());
            }
        }

        public static void CaptureException(Exception ex, SentryLevel level = SentryLevel.Error,
            Dictionary<string, object> error = null, string attachment = null)
        {
            SentrySdk.CaptureException(ex, scope =>
            {
                scope.Level = level;
                foreach (var (key, value) in error ?? new Dictionary<string, object>())
                {
                    scope.SetExtra(key, value);
                }

                if (!string.IsNullOrEmpty(attachment))
                {
                    scope.AddAttachment(Encoding.UTF8.GetBytes(attachment), "attachment.txt");
                }
            });
        }

        /// <summary>
        /// Reports an exception that ends the program.
        /// </summary>
        public static void CaptureExceptionStack(Exception ex, Dictionary<string, object> error, string attachment)
        {
            CaptureException(ex, SentryLevel.Fatal, error, attachment);
        }

        public static void SetTag(string key, string value)
        {
            SentrySdk.ConfigureScope(scope => scope.SetTag(key, value));
        }

        /// <summary>
        /// Tags later reports with the airline's domain and the pilot's API key.
        /// </summary>
        public static void SetUser(string domain, string apiKey)
        {
            SentrySdk.ConfigureScope(scope => scope.User = new SentryUser { Username = domain, Id = apiKey });
        }

        public static void AddBreadcrumb(Category category, string message)
        {
            SentrySdk.AddBreadcrumb(message, category.ToString());
        }
    }
}
