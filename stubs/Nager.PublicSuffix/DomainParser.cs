// Stand-in for Nager.PublicSuffix (the package is not served here): the registrable domain of a
// host, computed from the public-suffix rules. WebTldRuleProvider does not download: the rule list
// ships inside this assembly; FileCacheProvider keeps a copy on disk as the package does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Nager.PublicSuffix
{
    public class FileCacheProvider
    {
        private readonly string _cacheFilePath;
        private readonly TimeSpan _timeToLive;

        public FileCacheProvider(string cacheFileName, TimeSpan timeToLive)
        {
            _cacheFilePath = Path.Combine(Path.GetTempPath(), cacheFileName);
            _timeToLive = timeToLive;
        }

        public bool IsCacheValid() =>
            File.Exists(_cacheFilePath) && File.GetLastWriteTimeUtc(_cacheFilePath) + _timeToLive > DateTime.UtcNow;

        internal string Get() => File.ReadAllText(_cacheFilePath);

        internal void Set(string data) => File.WriteAllText(_cacheFilePath, data);
    }

    internal class TldRule
    {
        public TldRule(string line)
        {
            IsException = line.StartsWith("!");
            Labels = line.TrimStart('!').ToLowerInvariant().Split('.');
        }

        public bool IsException { get; }

        /// <summary>
        /// The rule's labels, left to right; "*" matches any one label.
        /// </summary>
        public string[] Labels { get; }
    }

    public class WebTldRuleProvider
    {
        private readonly string _url;

        public WebTldRuleProvider(string url, FileCacheProvider cacheProvider)
        {
            _url = url;
            CacheProvider = cacheProvider;
        }

        public FileCacheProvider CacheProvider { get; }

        internal List<TldRule> Rules { get; private set; }

        /// <summary>
        /// Loads the rules from the cache while it is valid, else from the list shipped with this
        /// assembly (standing in for the download from the url), and refreshes the cache.
        /// </summary>
        public Task BuildAsync()
        {
            string data;
            if (CacheProvider.IsCacheValid())
            {
                data = CacheProvider.Get();
            }
            else
            {
                using var stream = typeof(WebTldRuleProvider).Assembly.GetManifestResourceStream("public_suffix_list.dat");
                using var reader = new StreamReader(stream);
                data = reader.ReadToEnd();
                CacheProvider.Set(data);
            }

            Rules = data.Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("//"))
                .Select(l => new TldRule(l))
                .ToList();
            return Task.CompletedTask;
        }
    }

    public class DomainInfo
    {
        public string RegistrableDomain { get; set; }
    }

    public class DomainParser
    {
        private readonly WebTldRuleProvider _ruleProvider;

        public DomainParser(WebTldRuleProvider ruleProvider)
        {
            _ruleProvider = ruleProvider;
        }

        /// <summary>
        /// Parses a host name (a port or path after it is dropped). A host that is an IP address
        /// or has a single label is its own registrable domain.
        /// </summary>
        public DomainInfo Parse(string domain)
        {
            var host = domain.Split('/', '?', '#')[0].ToLowerInvariant();
            if (!IPAddress.TryParse(host, out _) && host.Contains(':'))
            {
                host = host.Substring(0, host.LastIndexOf(':'));
            }

            if (IPAddress.TryParse(host.Trim('[', ']'), out _) || !host.Contains('.'))
            {
                return new DomainInfo { RegistrableDomain = host };
            }

            if (_ruleProvider.Rules == null)
            {
                _ruleProvider.BuildAsync().GetAwaiter().GetResult();
            }

            var labels = host.Split('.');
            var suffixLength = PublicSuffixLength(labels);
            if (suffixLength >= labels.Length)
            {
                throw new ArgumentException($"{host} is a public suffix");
            }

            return new DomainInfo
            {
                RegistrableDomain = string.Join(".", labels.Skip(labels.Length - suffixLength - 1))
            };
        }

        /// <summary>
        /// Labels in the public suffix: the longest matching rule wins, an exception rule wins over
        /// all and counts one label less, and with no match the last label is the suffix.
        /// </summary>
        private int PublicSuffixLength(string[] labels)
        {
            var length = 1;
            foreach (var rule in _ruleProvider.Rules.Where(r => Matches(r, labels)))
            {
                if (rule.IsException)
                {
                    return rule.Labels.Length - 1;
                }

                length = Math.Max(length, rule.Labels.Length);
            }

            return length;
        }

        private static bool Matches(TldRule rule, string[] labels)
        {
            if (rule.Labels.Length > labels.Length)
            {
                return false;
            }

            var offset = labels.Length - rule.Labels.Length;
            return !rule.Labels.Where((label, i) => label != "*" && label != labels[offset + i]).Any();
        }
    }
}
