/*
 * Asynchronous operations on collections and their items. They look collections up by name, id or
 * app id, create them with a CollectionType, update and delete them, and add or update items. An
 * app can be removed from one collection or from all of them at once. Ids are passed as strings
 * throughout.
 */
using System.Threading.Tasks;
using AppDistributionService.Elastic.Model;
using System.Collections.Generic;

namespace AppDistributionService.Elastic.Collections
{
    public interface ICollectionsClient
    {
        Task<ElasticCollectionEntity> GetCollectionByName(string name);
        Task<ElasticCollectionEntity> GetCollectionById(string id);
        Task<ElasticCollectionEntity> CreateCollection(string name, CollectionType type);
        Task DeleteCollection(string id);
        Task<ElasticCollectionEntity> UpdateCollection(string collectionId, ElasticCollectionEntity collection);
        Task AddCollectionItem(string collectionId, ElasticItemEntity item);
        Task<IEnumerable<ElasticCollectionEntity>> GetCollections();
        Task DeleteAppFromAllCollections(string appId);
        Task DeleteAppFromCollection(string collectionId, string itemId);
        Task<IEnumerable<ElasticCollectionEntity>> GetCollectionsByAppId(string appId);
        Task<IEnumerable<ElasticItemEntity>> GetItemsByAppId(string appId);
        Task<ElasticItemEntity> AddItem(ItemRequestBody itemRequestBody);
        Task<ElasticItemEntity> UpdateItem(ItemRequestBody itemRequestBody, string id);
    }
}
