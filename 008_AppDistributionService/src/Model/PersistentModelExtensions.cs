using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AppDistributionService.Persistence;

namespace AppDistributionService.Model
{
    /// <summary>
    /// Reflection helpers for stored models.
    /// </summary>
    public static class PersistentModelExtensions
    {
        /// <summary>
        /// Creates a dictionary of key/value pairs from the properties and values of a PersistentModel object.
        /// </summary>
        /// <param name="model">Any class that derives from PersistentModel.</param>
        /// <returns>A dictionary with the name and value for each of the properties of the model.</returns>
        public static Dictionary<string, object> ToDictionary(this PersistentModel model)
        {
            // Uses the runtime type, so a subclass's properties are included along with the base
            // ones.
            return model.GetType()
                        .GetProperties()
                        .ToDictionary(p => p.Name, p => p.GetValue(model));
        }
    }
}
