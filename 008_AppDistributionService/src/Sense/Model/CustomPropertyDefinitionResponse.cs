/*
 * JSON shape of a custom property definition: its name and the list of values it allows.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AppDistributionService.Sense.Model
{
    public class CustomPropertyDefinitionResponse
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("choiceValues")]
        public List<string> ChoiceValues { get; set; }        
    }
}
