/*
 * Carries an error message together with the user directory and user id it relates to; all three
 * strings start empty.
 */
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ModuleError 
    {
        /// <summary>
        /// Serialized names here are capitalized, unlike the camel case used elsewhere, and Message
        /// is the only required member.
        /// </summary>
        [DataMember(Name = "UserDirectory")]
        public string UserDirectory { get; set; }

        [DataMember(Name = "UserId")]
        public string UserId { get; set; }

        [DataMember(Name = "Message", IsRequired = true)]
        public string Message { get; set; }

        public ModuleError()
        {
            UserDirectory = "";
            UserId = "";
            Message = "";
        }
    }
}
