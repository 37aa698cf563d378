/*
 * Talks to the collections service over HTTP. It manages collections, items (entries that stand
 * for an app through resourceId and resourceType) and the links between them. Each call builds a
 * relative URI with QueryHelper, wraps it in an HttpRequest and sends it through the base
 * SendAsync. Where a status such as 404 or 409 is passed to SendAsync, the method checks for it
 * afterwards and handles it as a normal outcome. Collection reads follow NextUrl page by page
 * until it is empty. Removing an app first finds its items by resourceId, then deletes either the
 * items or their links to a collection.
 */
using AppDistributionService.Elastic.Model;
using JasperFx.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Garvovex.ServiceUtils.Http;
using Garvovex.ServiceUtils.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AppDistributionService.Elastic.Collections
{
    /// <summary>
    /// Implementation of ICollectionsClient. Collections service is accessed using HTTP.
    /// </summary>
    internal class CollectionsClient : ElasticClientBase, ICollectionsClient
    {
        private const string COLLECTIONS_URL = "api/v1/collections";
        private const string ITEMS_URL = "api/v1/items";
        /// <summary>
        /// Kept as a string because every query dictionary holds string values. It is sent only
        /// with the first page; later pages use the NextUrl the service returns.
        /// </summary>
        private const string COLLECTIONS_PAGE_LIMIT = "100";
        private readonly ILogger _logger = LoggingProvider.CreateLogger<CollectionsClient>();

        public CollectionsClient(Func<IHttpRequest, Task<HttpResponseMessage>> requestHandler)
            : base(requestHandler)
        {
        }

        /// <summary>
        /// Sends one DELETE per item, in sequence. An item that is already gone (404) is only
        /// logged, so a retry after a partial failure can run to the end.
        /// </summary>
        public async Task DeleteAppFromAllCollections(string appId)
        {
            _logger.LogInformation("Deleting app {app_id} from all collections", appId);

            var items = await GetItemsByAppId(appId);
            foreach (var item in items)
            {
                _logger.LogDebug("Deleting Item {item_id} from all collections for app {app_id}", item.Id, appId);
                await DeleteItemByItemId(item.Id);
            }
        }

        /// <summary>
        /// No type or name filter is set, so all collections are read, page by page.
        /// </summary>
        public async Task<IEnumerable<ElasticCollectionEntity>> GetCollections()
        {
            var parameters = new Dictionary<string,string> { { "limit", COLLECTIONS_PAGE_LIMIT } };

            return await GetCollections(parameters);
        }

        /// <summary>
        /// Filters to public collections with this exact name and reads every page. If several
        /// match, it logs a warning and returns the first; it returns null when none match.
        /// </summary>
        public async Task<ElasticCollectionEntity> GetCollectionByName(string name)
        {
            var parameters = new Dictionary<string, string>
            {
                { "limit", COLLECTIONS_PAGE_LIMIT },
                { "type", CollectionType.Public.ToString().ToLower() },
                { "name", name }
            };

            var collections = await GetCollections(parameters);

            var collectionsList = collections.ToList();
            if (collectionsList.Count > 1)
            {
                _logger.LogWarning("Fetching collection with name {collection_name} unexpectedly returned more than one collection, returning the first collection", name);
            }

            return collectionsList.FirstOrDefault();
        }

        public async Task<ElasticCollectionEntity> GetCollectionById(string id)
        {
            var uri = $"{COLLECTIONS_URL}/{id}";

            _logger.LogDebug("Getting collection by id {id} in collection service with GET: {uri}", id, uri);

            var parameters = new Dictionary<string, string>();
            var requestUri = QueryHelper.CreateUri(uri, parameters);
            var request = new HttpRequest(HttpMethod.Get, requestUri);

            // 404 is accepted here, so a missing collection yields null instead of an exception.
            var response = await SendAsync(request, HttpStatusCode.NotFound);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            // If the read yields null, the fallback gives an empty JSON object, which deserializes
            // to an entity with default values.
            var responseContent = await response.Content.ReadAsStringAsync() ?? "{}";
            return JsonConvert.DeserializeObject<ElasticCollectionEntity>(responseContent);
        }

        /// <summary>
        /// Posts the whole serialized collection to the collection's own URI and returns the
        /// service's copy. Null properties are serialized here, unlike in AddItem and UpdateItem.
        /// </summary>
        public async Task<ElasticCollectionEntity> UpdateCollection(string collectionId, ElasticCollectionEntity collection)
        {
            var json = JsonConvert.SerializeObject(collection);

            var uri = $"{COLLECTIONS_URL}/{collectionId}";

            _logger.LogDebug("Updating collection with id {collectionId} in collection service with POST: {uri}", collectionId, uri);

            var parameters = new Dictionary<string, string>();
            var requestUri = QueryHelper.CreateUri(uri, parameters);

            // The using declaration disposes the content at method end, after the awaited send and
            // the response read have finished.
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = new HttpRequest(HttpMethod.Post, requestUri)
            {
                Content = content
            };
            var response = await SendAsync(request);

            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<ElasticCollectionEntity>(responseContent);

            return result;
        }

        /// <summary>
        /// A 409 is taken to mean the name already exists, and the existing collection is fetched
        /// instead. That lookup filters on the public type, whatever type was passed here.
        /// </summary>
        public async Task<ElasticCollectionEntity> CreateCollection(string name, CollectionType type)
        {
            var collectionEntity = new ElasticCollectionEntity()
            {
                Name = name,
                Type = type
            };

            var json = JsonConvert.SerializeObject(collectionEntity);

            _logger.LogDebug("Creating collection in collection service with POST: {COLLECTIONS_URL}", COLLECTIONS_URL);

            var parameters = new Dictionary<string, string>();
            var requestUri = QueryHelper.CreateUri(COLLECTIONS_URL, parameters);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = new HttpRequest(HttpMethod.Post, requestUri)
            {
                Content = content
            };
            var response = await SendAsync(request, HttpStatusCode.Conflict);
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                _logger.LogInformation("Collection {collection} not created, response was 409 conflict. Assuming collection already exists.", collectionEntity.Name);
                return await GetCollectionByName(name);
            }

            _logger.LogInformation("Collection with name {name} was created successfully.", name);

            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<ElasticCollectionEntity>(responseContent);

            return result;
        }

        public async Task DeleteCollection(string id)
        {
            var uri = $"{COLLECTIONS_URL}/{id}";

            _logger.LogDebug("Deleting collection with id {id} in collection service with DELETE: {uri}", id, uri);

            var parameters = new Dictionary<string, string>();
            var requestUri = QueryHelper.CreateUri(uri, parameters);
            var request = new HttpRequest(HttpMethod.Delete, requestUri);

            await SendAsync(request);
        }

        /// <summary>
        /// Links an existing item to a collection by posting {"id": item.Id}. A 409 means the link
        /// already exists and is only logged, so repeated calls do not fail.
        /// </summary>
        public async Task AddCollectionItem(string collectionId, ElasticItemEntity item)
        {
            var collectionItems = new Dictionary<string, string> { { "id", item.Id } };
            // Flattens the pairs to "key:value" text, used only in the log message.
            var parametersForLog = string.Join(" ", collectionItems.Select(kv => kv.Key + ":" + kv.Value));
            var uri = $"{COLLECTIONS_URL}/{collectionId}/items";

            _logger.LogDebug(
                "Linking items to collection with id {collectionId} in collection service with POST: {uri} parameters: {parametersForLog}",
                collectionId,
                uri,
                parametersForLog
            );

            var requestUri = QueryHelper.CreateUri(uri, new Dictionary<string, string>());
            var collectionJson = JsonConvert.SerializeObject(collectionItems);

            using var content = new StringContent(collectionJson, Encoding.UTF8, "application/json");
            var request = new HttpRequest(HttpMethod.Post, requestUri)
            {
                Content = content
            };
            var collectionResponse = await SendAsync(request, HttpStatusCode.Conflict);
            if (collectionResponse.StatusCode == HttpStatusCode.Conflict)
            {
                _logger.LogInformation("No need to link collection items for collection {collection_Id}", collectionId);
            }
        }

        /// <summary>
        /// Deletes only the links between the app's items and this collection, through the
        /// collection's items endpoint. The items themselves remain, unlike in
        /// DeleteAppFromAllCollections.
        /// </summary>
        public async Task DeleteAppFromCollection(string collectionId, string appId)
        {
            _logger.LogDebug("Deleting app {app_id} from collection {collection_id}", appId, collectionId);

            // If the lookup gets a 404, the list is empty and no DELETE is sent.
            var itemsForApp = await GetItemsForCollection(collectionId, appId);
            var itemsForAppList = itemsForApp.ToList();
            foreach (var item in itemsForAppList)
            {
                var uri = $"{COLLECTIONS_URL}/{collectionId}/items/{item.Id}";
                _logger.LogDebug("Deleting item {item_id} from collection {collection_id} in collection service with DELETE: {uri}", item.Id, collectionId, uri);

                var parameters = new Dictionary<string, string>();
                var requestUri = QueryHelper.CreateUri(uri, parameters);
                var request = new HttpRequest(HttpMethod.Delete, requestUri);

                await SendAsync(request);
            }
        }

        public async Task<ElasticItemEntity> AddItem(ItemRequestBody itemRequestBody)
        {
            // Ignoring nulls leaves unset ItemRequestBody fields out of the JSON, so the service
            // receives only the fields that were given.
            var ignoreNull = new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore};
            var json = JsonConvert.SerializeObject(itemRequestBody, ignoreNull);

            _logger.LogDebug("Add item to collection service with POST: {ITEMS_URL}", ITEMS_URL);

            var requestUri = QueryHelper.CreateUri(ITEMS_URL, new Dictionary<string, string>());
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = new HttpRequest(HttpMethod.Post, requestUri)
            {
                Content = content
            };
            var response = await SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync() ?? "{}";
            var result = JsonConvert.DeserializeObject<ElasticItemEntity>(responseContent);

            return result;
        }

        /// <summary>
        /// Uses the same null-free body as AddItem but sends PUT to the item's URI, and returns the
        /// item as the service sends it back.
        /// </summary>
        public async Task<ElasticItemEntity> UpdateItem(ItemRequestBody itemRequestBody, string id)
        {
            var ignoreNull = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var json = JsonConvert.SerializeObject(itemRequestBody, ignoreNull);

            var uri = $"{ITEMS_URL}/{id}";

            _logger.LogDebug("Update item with id {id} to collection service with PUT: {uri}", id, uri);

            var requestUri = QueryHelper.CreateUri($"{ITEMS_URL}/{id}", new Dictionary<string, string>());

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = new HttpRequest(HttpMethod.Put, requestUri)
            {
                Content = content
            };
            var response = await SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync() ?? "{}";
            var result = JsonConvert.DeserializeObject<ElasticItemEntity>(responseContent);

            return result;
        }

        /// <summary>
        /// Looks up the app's items, then pages through the collections of the item whose
        /// ResourceId equals appId. With no items, an empty list is returned without a second
        /// request.
        /// </summary>
        public async Task<IEnumerable<ElasticCollectionEntity>> GetCollectionsByAppId(string appId)
        {
            // This limit goes only with the first page of collections; later pages use NextUrl as
            // given.
            var parameters = new Dictionary<string, string>
            {
                 { "limit", COLLECTIONS_PAGE_LIMIT }
            };

            var items = (await GetItemsByAppId(appId)).ToList();

            // Single throws InvalidOperationException unless exactly one item has that ResourceId.
            // For example, two items for the same app make the call fail.
            return items.Any() ?
                        await GetCollectionsByItemId(parameters, items.Single(i => i.ResourceId == appId).Id) :
                        new List<ElasticCollectionEntity>();
        }

        /// <summary>
        /// Queries items by resourceId and the lowercased App resource type. A 404 means the app
        /// has no items and gives an empty list, not an error.
        /// </summary>
        public async Task<IEnumerable<ElasticItemEntity>> GetItemsByAppId(string appId)
        {
            var parameters = new Dictionary<string, string> { { "resourceId", appId }, { "resourceType", ResourceType.App.ToString().ToLower() } };
            var parametersForLog = string.Join(" ", parameters.Select(kv => kv.Key + ":" + kv.Value));

            _logger.LogDebug(
                "Get items by appid {appId} from collection service with GET: {ITEMS_URL} parameters: {parametersForLog}",
                appId,
                ITEMS_URL,
                parametersForLog
            );

            var requestUri = QueryHelper.CreateUri(ITEMS_URL, parameters);

            var request = new HttpRequest(HttpMethod.Get, requestUri);

            var response = await SendAsync(request, HttpStatusCode.NotFound);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogInformation("Could not find item for appid {appId}", appId);
                return new List<ElasticItemEntity>();
            }

            var responseContent = await response.Content.ReadAsStringAsync() ?? "{}";
            var result = JsonConvert.DeserializeObject<ElasticEntityListContainer<ElasticItemEntity>>(responseContent);

            // Only this first response's Data is returned; NextUrl is not followed for items.
            return result.Data;
        }

        /// <summary>
        /// Fetches one page. uri defaults to the collections endpoint for the first page and is
        /// replaced by the service's NextUrl for later pages.
        /// </summary>
        private async Task<ElasticEntityListContainer<ElasticCollectionEntity>> GetCollectionsPage(Dictionary<string, string> parameters, string uri = COLLECTIONS_URL)
        {
            var parametersForLog = string.Join(" ", parameters.Select(kv => kv.Key + ":" + kv.Value));

            _logger.LogDebug(
                "Get collections from collection service with GET: {uri} parameters: {parametersForLog}",
                uri,
                parametersForLog
            );

            var requestUri = QueryHelper.CreateUri(uri, parameters);

            var request = new HttpRequest(HttpMethod.Get, requestUri);
            var response = await SendAsync(request);

            var responseContent = await response.Content.ReadAsStringAsync() ?? "{}";
            var container = JsonConvert.DeserializeObject<ElasticEntityListContainer<ElasticCollectionEntity>>(responseContent);

            return container;
        }

        /// <summary>
        /// Gathers every page in order. The first request carries the caller's filters; each later
        /// one passes NextUrl with no extra parameters, so any query then comes only from NextUrl.
        /// </summary>
        private async Task<IEnumerable<ElasticCollectionEntity>> GetCollections(Dictionary<string, string> parameters)
        {
            var collections = new List<ElasticCollectionEntity>();

            try
            {
                var pagedResult = await GetCollectionsPage(parameters);
                collections.AddRange(pagedResult.Data);

                // The loop ends once NextUrl is empty, which marks the last page.
                while (pagedResult.NextUrl.IsNotEmpty())
                {
                    pagedResult = await GetCollectionsPage(new Dictionary<string, string>(), pagedResult.NextUrl);
                    collections.AddRange(pagedResult.Data);
                }
            }
            catch (Exception e)
            {
                // Logs, then rethrows with throw; so the original stack trace is kept and no
                // partial list is returned.
                _logger.LogError(e, "Could not get all collections because of an error when querying collections service: {message}", e.Message);
                throw;
            }

            return collections;
        }

        /// <summary>
        /// Narrows the items to one app within one collection. A 404 gives an empty list, so
        /// removing an app from a collection it is not in does nothing.
        /// </summary>
        private async Task<IEnumerable<ElasticItemEntity>> GetItemsForCollection(string collectionId, string resourceId)
        {
            var parameters = new Dictionary<string, string>
            {
                { "resourceId", resourceId },
                { "collectionId", collectionId },
                { "resourceType", ResourceType.App.ToString().ToLower() }
            };

            var parametersForLog = string.Join(" ", parameters.Select(kv => kv.Key + ":" + kv.Value));

            _logger.LogDebug(
                "Get items by collectionid from collection service with GET: {ITEMS_URL} parameters: {parametersForLog}",
                ITEMS_URL,
                parametersForLog
            );

            var requestUri = QueryHelper.CreateUri(ITEMS_URL, parameters);
            var request = new HttpRequest(HttpMethod.Get, requestUri);

            var response = await SendAsync(request, HttpStatusCode.NotFound);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new List<ElasticItemEntity>();
            }

            var responseContent = await response.Content.ReadAsStringAsync() ?? "{}";
            var result = JsonConvert.DeserializeObject<ElasticEntityListContainer<ElasticItemEntity>>(responseContent);

            return result.Data;
        }

        /// <summary>
        /// A 404 is logged at information level and swallowed, so deleting an item that is already
        /// gone still succeeds.
        /// </summary>
        private async Task DeleteItemByItemId(string itemId)
        {
            var uri = $"{ITEMS_URL}/{itemId}";

            _logger.LogDebug("Deleting item with id {itemId} from collection service with DELETE: {uri}", itemId, uri);

            var parameters = new Dictionary<string, string>();
            var requestUri = QueryHelper.CreateUri(uri, parameters);
            var request = new HttpRequest(HttpMethod.Delete, requestUri);

            var response = await SendAsync(request, HttpStatusCode.NotFound);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogInformation(
                    "App with item {item_id} does not exist in collections in collections service, nothing to delete. statusCode={statuscode}, reason={reason}",
                    itemId,
                    response.StatusCode,
                    response.ReasonPhrase
                );
            }
        }

        /// <summary>
        /// Reads a single page like GetCollectionsPage, but the URI is always passed in: first the
        /// item's collections endpoint, then each NextUrl.
        /// </summary>
        private async Task<ElasticEntityListContainer<ElasticCollectionEntity>> GetCollectionsPageByItemId(Dictionary<string, string> parameters, string uri)
        {
            var parametersForLog = string.Join(" ", parameters.Select(kv => kv.Key + ":" + kv.Value));

            _logger.LogDebug(
                "Get collections from collection service with GET: {uri} parameters: {parametersForLog}",
                uri,
                parametersForLog
            );

            var requestUri = QueryHelper.CreateUri(uri, parameters);

            var request = new HttpRequest(HttpMethod.Get, requestUri);
            var response = await SendAsync(request);

            var responseContent = await response.Content.ReadAsStringAsync() ?? "{}";
            var container = JsonConvert.DeserializeObject<ElasticEntityListContainer<ElasticCollectionEntity>>(responseContent);

            return container;
        }

        /// <summary>
        /// Pages through the collections linked to one item, with the same NextUrl loop and
        /// log-then-rethrow handling as GetCollections.
        /// </summary>
        private async Task<IEnumerable<ElasticCollectionEntity>> GetCollectionsByItemId(Dictionary<string, string> parameters, string itemId)
        {
            var uri = $"{ITEMS_URL}/{itemId}/collections";
            var collections = new List<ElasticCollectionEntity>();

            try
            {
                var pagedResult = await GetCollectionsPageByItemId(parameters, uri);
                collections.AddRange(pagedResult.Data);

                while (pagedResult.NextUrl.IsNotEmpty())
                {
                    pagedResult = await GetCollectionsPageByItemId(new Dictionary<string, string>(), pagedResult.NextUrl);
                    collections.AddRange(pagedResult.Data);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Could not get all collections because of an error when querying collections-service: {message}", e.Message);
                throw;
            }

            return collections;
        }
    }
}
