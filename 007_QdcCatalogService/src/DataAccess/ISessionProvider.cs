/*
 * Supplies the units of work through which callers reach the repositories.
 */
namespace QdcCatalogService.DataAccess
{
    public interface ISessionProvider
    {
        IUnitOfWork CreateUnitOfWork();
    }
}
