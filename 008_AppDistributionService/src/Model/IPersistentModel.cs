/*
 * Fields shared by stored models: Guid id, creation date, a nullable modification date and the
 * modifier's user name.
 */
using System;

namespace AppDistributionService.Model
{
    public interface IPersistentModel
    {
        Guid Id { get; set; }
        DateTime CreatedDate { get; set; }
        DateTime? ModifiedDate { get; set; }
        string ModifiedByUserName { get; set; }
    }
}
