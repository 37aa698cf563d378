/*
 * Carries one language code; the private setter leaves only the constructor or deserialization to
 * set it.
 */
using System.Runtime.Serialization;

namespace SessionLogic
{
    [DataContract]
    public class ConfigStruct
    {
        [DataMember]
        public string Language { get; private set; }

        public ConfigStruct(string langIsoCode)
        {
            Language = langIsoCode;
        }
    }
}
