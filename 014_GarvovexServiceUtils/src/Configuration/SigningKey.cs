/*
 * Pairs an algorithm name with key text, one entry of IssuerSigningKeys.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public class SigningKey
    {
        public string Alg { get; set; }
        public string Key { get; set; }
    }
}
