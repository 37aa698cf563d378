/*
 * Security evaluation response; deriving from List lets a top-level JSON array deserialize
 * directly, with properties matched by their own names.
 */
using System;
using System.Collections.Generic;

namespace AppDistributionService.Sense.Model
{
    public class SecurityRulesEvaluationResponse : List<SecurityRulesEvaluationResponseItem> { }

    public class SecurityRulesEvaluationResponseItem
    {
        public Guid ResourceId { get; set; }
        public string ResourceType { get; set; }
        public List<SecurityActions> Privileges { get; set; }
    }
}
