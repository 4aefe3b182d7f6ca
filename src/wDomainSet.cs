/*
 * Keeps domain names in random order and tries them in turn, starting with the last one that
 * worked and remembering the new one that succeeds. The blocking and async forms of forAnyDomain
 * share lastSuccessIndex, and a string converts to a one-domain set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace norveRio {
	public class wDomainSet {
		public string[] domains;
		public int lastSuccessIndex;
		public string lastSuccessDomain { get { return domains[lastSuccessIndex]; } }
		public static implicit operator wDomainSet(string domain) {
			return new wDomainSet(domain);
		}

		public wDomainSet(params string[] domains) {
			var r = new Random((int)DateTime.UtcNow.Ticks);
			this.domains = domains.OrderBy(i => r.Next()).ToArray();
			lastSuccessIndex = r.Next(this.domains.Length);
		}

		/// <summary>
		/// New names are appended unshuffled, and lastSuccessIndex is kept.
		/// </summary>
		public void addDomains(string[] domains) {
			var newDomains = new string[this.domains.Length + domains.Length];
			Array.Copy(this.domains, newDomains, this.domains.Length);
			Array.Copy(domains, 0, newDomains, this.domains.Length, domains.Length);
			this.domains = newDomains;
		}

		public bool contains(string domain) {
			return domains.Any(i => string.Compare(i, domain, StringComparison.InvariantCultureIgnoreCase) == 0);
		}

		/// <summary>
		/// With three domains and lastSuccessIndex 2, func is called for indexes 2, 0 and 1 in that
		/// order. If none returns true, the index stays as it was.
		/// </summary>
		public void forAnyDomain(Func<string, bool> func) {
			int index = lastSuccessIndex;
			for (int i = 0; i < domains.Length; i++) {
				if (func.Invoke(domains[index])) {
					lastSuccessIndex = index;
					break;
				}
				if (++index == domains.Length) index = 0;
			}
		}

		public async Task forAnyDomain(Func<string, Task<bool> > func) {
			int index = lastSuccessIndex;
			for (int i = 0; i < domains.Length; i++) {
				if (await func.Invoke(domains[index])) {
					lastSuccessIndex = index;
					break;
				}
				if (++index == domains.Length) index = 0;
			}
		}
	}
}
