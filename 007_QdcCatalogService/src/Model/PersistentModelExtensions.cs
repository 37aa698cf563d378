/*
 * Turns a model into a map from property name to value, read by reflection from the runtime type
 * so subclass properties are included too.
 */
using System.Collections.Generic;
using System.Linq;

namespace QdcCatalogService.Model
{
    public static class PersistentModelExtensions
    {
        public static Dictionary<string, object> ToDictionary(this PersistentModel model)
        {
            return model.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(model));
        }
    }
}
