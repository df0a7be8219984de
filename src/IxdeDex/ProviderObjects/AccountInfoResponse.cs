/*
 * Maps an account-info JSON reply onto member details and an error list; a key missing from the
 * JSON leaves its property null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxdeDex.ProviderObjects
{
	public class AccountInfoResponse
	{
		[JsonProperty("memberDetails")]
		public MemberDetails memberDetails { get; set; }

		[JsonProperty("errors")]
		public List<ErrorResponse> errors { get; set; }
	}
}
