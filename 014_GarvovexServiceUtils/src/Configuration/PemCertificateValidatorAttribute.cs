using System;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// Checks that a certificate configuration names a readable certificate file and, when one is
    /// given, a readable private key file. A missing configuration is left to [Required].
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class PemCertificateValidatorAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value == null)
            {
                return ValidationResult.Success;
            }

            if (!(value is ICertificateConfiguration config) || string.IsNullOrWhiteSpace(config.Path))
            {
                return new ValidationResult($"{validationContext.DisplayName}: path to certificate must be specified");
            }

            try
            {
                config.CreateProvider().GetCertificate(string.Empty);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.Cryptography.CryptographicException)
            {
                return new ValidationResult($"{validationContext.DisplayName}: certificate '{config.Path}' cannot be read: {e.Message}");
            }

            return ValidationResult.Success;
        }
    }
}
