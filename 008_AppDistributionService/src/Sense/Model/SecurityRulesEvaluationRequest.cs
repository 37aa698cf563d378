/*
 * Request model for security rule evaluation: resources identified by type and GUID, plus the
 * privileges to check on them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AppDistributionService.Sense.Model
{
    public class RulesEvaluationRequestItem
    {
        public string ResourceType { get; set; }
        public Guid ResourceId { get; set; }

        /// <summary>
        /// Hash and equality use ResourceType and ResourceId together, so items with the same pair
        /// count as duplicates in sets or Distinct.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(ResourceType, ResourceId);
        }

        public override bool Equals(object obj)
        {
            // String comparison is ordinal and case-sensitive, so "App" and "app" with the same id
            // are different items.
            return obj is RulesEvaluationRequestItem response &&
                   response.ResourceType == ResourceType &&
                   response.ResourceId == ResourceId;
        }
    }

    public class SecurityRulesEvaluationRequest
    {
        [JsonProperty("resources")]
        public List<RulesEvaluationRequestItem> Resources { get; set; }
        [JsonProperty("privileges")]
        public List<SecurityActions> Privileges { get; set; }
    }
}
