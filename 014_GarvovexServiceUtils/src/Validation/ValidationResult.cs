/*
 * Outcome of one validation check; the private constructor leaves Success and Failed as the only
 * ways to build one, and Success always carries a null Failure.
 */
namespace Garvovex.ServiceUtils.Validation
{
    public class ValidationResult
    {
        private ValidationResult(bool succeeded, string failure)
        {
            Succeeded = succeeded;
            Failure = failure;
        }

        public bool Succeeded { get; }

        /// <summary>
        /// Why validation failed; null on success.
        /// </summary>
        public string Failure { get; }

        public static ValidationResult Success() => new ValidationResult(true, null);

        public static ValidationResult Failed(string failure) => new ValidationResult(false, failure);
    }
}
