/*
 * Implements indexing operations against the shared in-memory IndexServer store: creating,
 * deleting and configuring collections, storing and changing index items, tagging, searching and
 * data-source routing. Every access to the store runs under IndexServer.Lock. Locked takes the
 * lock directly, WithCollection takes it and resolves a collection by name, ForItems builds on
 * WithCollection, and Each applies a batch inside the lock. Failures come back as responses with
 * errorCode 1 and a message from Fail, not as exceptions. Batches applied through Each keep the
 * items that pass and join the refusal reasons with "; ", so one response can carry both results
 * and an error.
 */
using System.Xml.Serialization;
using AppMsg;
using CommonMsg;
using com.pelvevel.biz.indexing.datacontract;
using DM2ContentIndexingDataContract;
using DM2ContentIndexingMsg;

namespace GALLANIX.WebServer.Handlers;

public class CVWebHandlerCVIndexingMessage
{
    /// <summary>
    /// Filter for GetCollectionInfoByProperties. Is and Has treat a zero number or an empty string
    /// as "any value", so an empty request matches every collection.
    /// </summary>
    public class GetCollectionInfoByPropertiesReq
    {
        public int indexserverClientId, cloudId, datasourceId;
        public string propertyName, propertyValue, sourceType, subSourceType, propertyName2, propertyValue2;
    }

    /// <summary>
    /// Every create variant funnels into Create as a one-element or bulk sequence. Only the Uns
    /// variants record an owner, and DeleteCollectionUns later compares against that owner.
    /// </summary>
    public CollectionInfoResp CreateCollection(CloudCollectionReq req) => Create([req], null);

    public CollectionInfoResp CreateBatchCollection(CloudCollectionBulkReq req) => Create(req.collections, null);

    public CollectionInfoResp CreateCollectionInternal(CollectionReq req) => Create([req], null);

    public CollectionInfoResp CreateRoleCollection(RoleCollectionReq req) => Create([req], null);

    public CollectionInfoResp CreateCollectionUns(CloudCollectionReq req, string owner) => Create([req], owner);

    public CollectionInfoResp CreateBatchCollectionUns(CloudCollectionBulkReq req, string owner) => Create(req.collections, owner);

    public CollectionInfoResp CreateRoleCollectionUns(RoleCollectionRequest req, string owner) => Create([req], owner);

    public GenericResp DeleteCollection(DeleteCollectionReq req) => Delete(req, c => true);

    /// <summary>
    /// A collection made by a non-Uns create has a null owner, so this delete removes it only when
    /// the given owner is also null.
    /// </summary>
    public GenericResp DeleteCollectionUns(DeleteCollectionRequest req, string owner) => Delete(req, c => c.owner == owner);

    /// <summary>
    /// Config entries are merged into the collection's info.properties, which
    /// GetCollectionInfoByProperties filters on through Has. Existing keys are overwritten and all
    /// other keys are kept.
    /// </summary>
    public GenericResp UpdateIndexingConfig(ConfigRequest req) => WithCollection(req.collectionName, c => Merge(c.info.properties, req.config));

    public GenericResp UpdateIndexingSchema(SchemaRequest req) => WithCollection(req.collectionName, c => Merge(c.schema, req.fields));

    /// <summary>
    /// Find compares cloudId as text, so "31" matches a collection with cloudId 31 but "031" does
    /// not. The reply carries the stored creation request.
    /// </summary>
    public CollectionInfoResp GetLeaderNode(string cloudId, string collectionName) => Locked(() => Find(cloudId, collectionName) is { } c ? new CollectionInfoResp { collections = { c.info } } : Fail<CollectionInfoResp>($"no collection {collectionName} in cloud {cloudId}"));

    /// <summary>
    /// For example, cloudId=31 with all other fields zero or empty returns every collection in
    /// cloud 31. A propertyName with no propertyValue only requires that the property exists.
    /// </summary>
    public CollectionInfoResp GetCollectionInfoByProperties(GetCollectionInfoByPropertiesReq r) => Locked(() => new CollectionInfoResp
    {
        collections = IndexServer.Collections.Values.Select(c => c.info).Where(i => Is(r.cloudId, i.cloudId) && Is(r.datasourceId, i.datasourceId)
            && Is(r.indexserverClientId, i.indexserverClientId) && Is(r.sourceType, i.sourceType) && Is(r.subSourceType, i.subSourceType)
            && Has(i, r.propertyName, r.propertyValue) && Has(i, r.propertyName2, r.propertyValue2)).ToList()
    });

    /// <summary>
    /// Picks the first matching collection in dictionary order and returns a copy of its schema, so
    /// callers cannot alter the stored dictionary.
    /// </summary>
    public SchemaRequest GetSchema(string datasourceId) => Locked(() => IndexServer.Collections.Values.FirstOrDefault(c => c.info.datasourceId.ToString() == datasourceId) is { } c
        ? new SchemaRequest { collectionName = c.info.collectionName, fields = new(c.schema) }
        : Fail<SchemaRequest>("no collection has datasourceId " + datasourceId));

    public IndexOperationStatus ImportIndex(CVImportIndexReq req) => WithCollection(req.collectionName, c =>
    {
        // Checked before anything is stored, so a batch with one guid-less item stores none of its
        // items.
        if (req.items.Any(i => string.IsNullOrEmpty(i.guid)))
        {
            return Fail<IndexOperationStatus>("an item has no guid; nothing was stored");
        }
        // An existing guid is overwritten, and a guid repeated within the batch keeps its last
        // item. itemCount still counts every request item.
        req.items.ForEach(i => c.items[i.guid] = i);
        var status = new IndexOperationStatus { token = Guid.NewGuid().ToString(), collectionName = req.collectionName, itemCount = req.items.Count };
        // The status is filed under a fresh GUID token for GetIndexOperationStatus. The assignment
        // expression yields that same status as the reply.
        return IndexServer.Operations[status.token] = status;
    });

    /// <summary>
    /// Null is mapped to "" because a Dictionary lookup throws on a null key.
    /// </summary>
    public IndexOperationStatus GetIndexOperationStatus(string token) => Locked(() => IndexServer.Operations.GetValueOrDefault(token ?? "") ?? Fail<IndexOperationStatus>("unknown token " + token));

    /// <summary>
    /// This is a soft delete: the item stays stored and searchable with includeDeleted until
    /// ProcessRetentionRules purges it. Every stored item given in the request is reported.
    /// </summary>
    public CVCentralIndexItemResp DeleteItems(CVCentralIndexItemReq req) => ForItems(req, (c, stored, given) => stored.deleted = true);

    /// <summary>
    /// Only items that really were deleted are reported back as restored.
    /// </summary>
    public CVCentralIndexItemResp RestoreDeletedItems(CVCentralIndexItemReq req) => ForItems(req, (c, stored, given) =>
    {
        var wasDeleted = stored.deleted;
        stored.deleted = false;
        return wasDeleted;
    });

    /// <summary>
    /// Removes the item outright; Remove returns true, so each stored guid is reported.
    /// </summary>
    public CVCentralIndexItemResp DeleteCollectResponse(CVCentralIndexItemReq req) => ForItems(req, (c, stored, given) => c.items.Remove(given.guid));

    public CVCentralIndexItemResp DeleteProperties(CVCentralIndexItemReq req) => ForItems(req, (c, stored, given) =>
    {
        // Only the property names in the request matter; their values are ignored.
        foreach (var name in given.properties.Keys)
        {
            stored.properties.Remove(name);
        }
        return true;
    });

    public CVCentralIndexItemResp ProcessRetentionRules(CVCentralIndexItemReq req) => WithCollection(req.collectionName, c =>
    {
        // The guid list is built with ToList before removal, because removing from the dictionary
        // while enumerating its values would throw.
        var removed = c.items.Values.Where(i => i.deleted).Select(i => i.guid).ToList();
        removed.ForEach(guid => c.items.Remove(guid));
        return new CVCentralIndexItemResp { guids = removed };
    });

    /// <summary>
    /// An item matches when every key/value pair of the given properties is present with equal
    /// value. Empty properties match all items, deleted ones included. Results are concatenated per
    /// given item, so a guid can appear more than once.
    /// </summary>
    public CVCentralIndexItemResp FetchGUID(CVCentralIndexItemReq req) => WithCollection(req.collectionName, c => new CVCentralIndexItemResp
    {
        guids = req.items.SelectMany(given => c.items.Values.Where(i => given.properties.All(i.properties.Contains)).Select(i => i.guid)).ToList()
    });

    public SaveTagResp doTagging(SaveTagReq req) => WithCollection(req.collectionName, c =>
    {
        // Guids not present in the collection are skipped and left out of the reply.
        var items = req.guids.Where(c.items.ContainsKey).Select(guid => c.items[guid]).ToList();
        // Union runs before Except, so a tag in both lists ends up removed. Example: add [hot,new]
        // and remove [new] gives [hot]. Union also drops duplicate tags.
        items.ForEach(i => i.tags = i.tags.Union(req.addTags).Except(req.removeTags).ToList());
        return new SaveTagResp { guids = items.Select(i => i.guid).ToList() };
    });

    public CVSearchResp Search(CVSearchReq req, bool includeDeleted, bool isReviewSetSearch) => WithCollection(req.collectionName, c =>
    {
        // Matching is a case-insensitive substring test on property values, extended to tags for
        // review-set searches. jobId comes from the per-async-flow ThreadSpecific value.
        var items = Match(c, req.keyword, includeDeleted, i => isReviewSetSearch ? i.properties.Values.Concat(i.tags) : i.properties.Values);
        return new CVSearchResp { totalHits = items.Count, items = items, jobId = DM2WebLib.ThreadSpecific.JobId };
    });

    public CVSimpleSearchResp SearchType(CVSearchReq req, string searchtype) => WithCollection(req.collectionName, c =>
    {
        // Only the value of the property named searchtype is tested, and deleted items are always
        // excluded.
        var guids = Match(c, req.keyword, false, i => i.properties.Where(p => p.Key == searchtype).Select(p => p.Value)).Select(i => i.guid).ToList();
        return new CVSimpleSearchResp { totalHits = guids.Count, guids = guids };
    });

    public CVSearchResp getSearchResultRestoreVector(string searchReqXml)
    {
        try
        {
            // Malformed XML surfaces from XmlSerializer as InvalidOperationException and becomes a
            // failed response. This search includes deleted items.
            return Search((CVSearchReq)new XmlSerializer(typeof(CVSearchReq)).Deserialize(new StringReader(searchReqXml)), true, false);
        }
        catch (InvalidOperationException e)
        {
            return Fail<CVSearchResp>(e.Message);
        }
    }

    public SEDataSourceRoutes CreateDataSourceRoutes(SEDataSourceRoutes routes)
    {
        var resp = new SEDataSourceRoutes();
        // A route is refused when its collection is unknown. An accepted route replaces any
        // earlier route for the same datasourceId.
        return Each(resp, routes.routes, route => IndexServer.Collections.ContainsKey(route.collectionName ?? "") ? null : $"datasource {route.datasourceId}: unknown collection {route.collectionName}",
            route => resp.routes.Add(IndexServer.Routes[route.datasourceId] = route));
    }

    /// <summary>
    /// Ids without a route are skipped silently rather than reported as errors.
    /// </summary>
    public SEDataSourceRoutes GetDataSourceRoutes(SEGetDataSourceRoutesReq req) => Locked(() => new SEDataSourceRoutes { routes = req.datasourceIds.Where(IndexServer.Routes.ContainsKey).Select(id => IndexServer.Routes[id]).ToList() });

    /// <summary>
    /// Builds a failed response of any GenericResp type with errorCode 1; a new response otherwise
    /// has errorCode 0.
    /// </summary>
    public static T Fail<T>(string why) where T : GenericResp, new() => new() { errorCode = 1, errorMessage = why };

    public static T Locked<T>(Func<T> act)
    {
        lock (IndexServer.Lock)
        {
            return act();
        }
    }

    static CollectionInfoResp Create(IEnumerable<CloudCollectionReq> reqs, string owner)
    {
        var resp = new CollectionInfoResp();
        // Refusal checks run in order: missing name, name taken, then a role collection without
        // roleName. Each kept request is inserted before the next one is checked, so a name
        // repeated in one batch keeps the first and refuses the rest.
        return Each(resp, reqs, req => string.IsNullOrEmpty(req.collectionName) ? "no collectionName"
            : IndexServer.Collections.ContainsKey(req.collectionName) ? req.collectionName + ": the name is taken"
            : req is RoleCollectionReq or RoleCollectionRequest && string.IsNullOrEmpty(req.roleName) ? req.collectionName + ": no roleName" : null,
            req => resp.collections.Add((IndexServer.Collections[req.collectionName] = new IndexCollection { info = req, owner = owner }).info));
    }

    /// <summary>
    /// refusal returns null to accept an item, or a reason to reject it. keep runs only for
    /// accepted items, and the whole loop holds the lock.
    /// </summary>
    static T Each<T, TItem>(T resp, IEnumerable<TItem> items, Func<TItem, string> refusal, Action<TItem> keep) where T : GenericResp
    {
        lock (IndexServer.Lock)
        {
            foreach (var item in items)
            {
                var why = refusal(item);
                if (why == null)
                {
                    keep(item);
                }
                else
                {
                    resp.errorCode = 1;
                    // Reasons accumulate: two refusals give "a; b" with errorCode 1.
                    resp.errorMessage = resp.errorMessage == null ? why : resp.errorMessage + "; " + why;
                }
            }
        }
        return resp;
    }

    static GenericResp Delete(DeleteCollectionRequest req, Func<IndexCollection, bool> allowed) => Locked(() =>
    {
        // A request without cloudId carries 0, so it matches only collections in cloud 0.
        var c = Find(req.cloudId.ToString(), req.collectionName);
        if (c == null || !allowed(c))
        {
            return Fail<GenericResp>(c == null ? $"no collection {req.collectionName} in cloud {req.cloudId}" : "UserId is not the owner of " + req.collectionName);
        }
        IndexServer.Collections.Remove(req.collectionName);
        return new GenericResp();
    });

    /// <summary>
    /// The name alone selects the entry; the cloudId must then match as text, or the result is
    /// null.
    /// </summary>
    static IndexCollection Find(string cloudId, string name) => IndexServer.Collections.GetValueOrDefault(name ?? "") is { } c && c.info.cloudId.ToString() == cloudId ? c : null;

    static T WithCollection<T>(string name, Func<IndexCollection, T> act) where T : GenericResp, new() => Locked(() => IndexServer.Collections.GetValueOrDefault(name ?? "") is { } c ? act(c) : Fail<T>("unknown collection " + name));

    /// <summary>
    /// The handler's bool decides whether a found guid is reported. Guids that are missing or not
    /// stored never reach the handler.
    /// </summary>
    static CVCentralIndexItemResp ForItems(CVCentralIndexItemReq req, Func<IndexCollection, CVIndexItem, CVIndexItem, bool> act) => WithCollection(req.collectionName, c => new CVCentralIndexItemResp
    {
        guids = req.items.Where(given => c.items.GetValueOrDefault(given.guid ?? "") is { } stored && act(c, stored, given)).Select(given => given.guid).ToList()
    });

    /// <summary>
    /// An empty keyword matches every item that the deleted filter lets through.
    /// </summary>
    static List<CVIndexItem> Match(IndexCollection c, string keyword, bool includeDeleted, Func<CVIndexItem, IEnumerable<string>> values) => c.items.Values.Where(i => (includeDeleted || !i.deleted)
        && (string.IsNullOrEmpty(keyword) || values(i).Any(v => v.Contains(keyword, StringComparison.OrdinalIgnoreCase)))).ToList();

    static GenericResp Merge(Dictionary<string, string> target, Dictionary<string, string> entries)
    {
        foreach (var (name, value) in entries)
        {
            target[name] = value;
        }
        return new GenericResp();
    }

    /// <summary>
    /// Zero means "any" for numeric filters.
    /// </summary>
    static bool Is(int wanted, int value) => wanted == 0 || wanted == value;

    static bool Is(string wanted, string value) => string.IsNullOrEmpty(wanted) || wanted == value;

    /// <summary>
    /// An empty name skips the check. Otherwise the property must exist, and its value must match
    /// unless value is empty.
    /// </summary>
    static bool Has(CloudCollectionReq info, string name, string value) => string.IsNullOrEmpty(name) || (info.properties.TryGetValue(name, out var found) && Is(value, found));
}
