using System;
using System.Collections.Generic;
using System.Linq;

namespace DesktopClient.View
{
    public class RemoveHttpFromLinkConverter : GenericValueConverter<string, string, string>
    {
        /// <summary>
        /// A domain must be counted at least this many times before it can become the main domain.
        /// </summary>
        private const int Threshold = 30;
        /// <summary>
        /// The minimum lead the top domain needs over the runner-up, as a fraction of the
        /// runner-up's count.
        /// </summary>
        private const double Stability = 0.2;

        public static readonly RemoveHttpFromLinkConverter Instance = new RemoveHttpFromLinkConverter();
        private static readonly Dictionary<string, int> Domains = new Dictionary<string, int>();
        private string _mainDomain = "";

        public RemoveHttpFromLinkConverter()
        {}

        public RemoveHttpFromLinkConverter(string parameter) : base(parameter)
        {}

        protected override string Convert(string value)
        {
            if(string.IsNullOrEmpty(value))
                return value;

            value = value.Replace("http://", "");
            if (value.StartsWith("www."))
                value = value.Substring(4);

            AddDomain(GetDomain(value));
            RecalcDomains();
            value = RemoveMainDomain(value);

            return value;
        }

        private string RemoveMainDomain(string value)
        {
            if (string.IsNullOrEmpty(_mainDomain))
                return value;

            if (!value.StartsWith(_mainDomain))
                return value;

            // What remains starts at the path; for example, "host/a/b" becomes "/a/b" once "host"
            // is the main domain.
            return value.Substring(_mainDomain.Length);
        }

        private void AddDomain(string domain)
        {
            if (Domains.ContainsKey(domain))
                Domains[domain] = Domains[domain] + 1;
            else
                Domains[domain] = 1;
        }

        private void RecalcDomains()
        {
            var pairs = Domains.OrderByDescending(c => c.Value).Take(2).ToList();
            if (!pairs.Any())
                return;

            var maxPair = pairs[0];
            if (maxPair.Value < Threshold)
                return;

            if (pairs.Count == 1)
            {
                _mainDomain = maxPair.Key;
                return;
            }

            var secondPair = pairs[1];
            // Example: 40 against 30 gives (40-30)/30 ≈ 0.33, so the top domain becomes main. 35
            // against 30 gives about 0.17, below 0.2, so the main domain is cleared.
            var ratio = (double) (maxPair.Value - secondPair.Value)/(double) secondPair.Value;
            if (ratio < Stability)
                _mainDomain = string.Empty;
            else
                _mainDomain = maxPair.Key;
        }

        private string GetDomain(string url)
        {
            var index = url.IndexOf("/", StringComparison.Ordinal);
            return (index < 0) ? url : url.Substring(0, index);
        }
    }
}
