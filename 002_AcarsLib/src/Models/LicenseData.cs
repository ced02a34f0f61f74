/*
 * License record stored in LiteDB and filled from short JSON keys; the BsonIgnore members are
 * computed when read and are not persisted.
 */
using LiteDB;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace AcarsLib.Models
{
	public class LicenseData : Model
	{
		[JsonProperty("k")]
		public string Key { get; set; }

		public string Domain { get; set; }

		[JsonProperty("s")]
		public string Status { get; set; }

		[JsonProperty("d")]
		public string ValidDomains { get; set; }

		[JsonProperty("p")]
		public bool IsPremium { get; set; }
		
		public LicenseSource SourceService { get; set; }
		
		public DateTime IssueTime { get; set; }

		[BsonIgnore]
		public bool IsActive => Status.ToLowerInvariant() == "active";

		[BsonIgnore]
		public bool IsValid
		{
			get
			{
				if (!IsActive)
					return false; 
				if (!IsDomainValid(Domain))
					return false;

				return true;
			}
		}

		[BsonIgnore]
		public bool IsExpired => IssueTime.AddDays(7) < DateTime.Now;

		[BsonIgnore]
		public bool IsDomainValid(string domain)
		{
			// Entries are split on commas and compared exactly and case-sensitively, with no
			// trimming; an entry of "*" matches any domain.
			var domains = ValidDomains.Split(',');
			if (domains.Length == 0)
				return true;

			return domains.Any(d => d.Equals("*") || d.Equals(domain));
		}

	}
}
