using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Validation
{
    /// <summary>
    /// A condition the service needs to do its work (Validate), and the per-entity form of it.
    /// </summary>
    public interface IValidationService
    {
        Task<ValidationResult> Validate();

        Task<bool> Evaluate<T>(T entity);

        Task<IEnumerable<T>> Filter<T>(IEnumerable<T> entities);
    }
}
