/*
 * Message contracts exchanged as JSON. They use public fields, which serialize because Program
 * enables IncludeFields. Every response type derives from GenericResp.
 */
using CommonMsg;
using DM2ContentIndexingMsg;

namespace CommonMsg
{
    public enum OperationType { OP_INSERT, OP_UPDATE }

    /// <summary>
    /// errorCode 0 (the default) means success; Fail sets 1 and a message.
    /// </summary>
    public class GenericResp { public int errorCode; public string errorMessage; }
}

namespace AppMsg
{
    public class IdxTag { public string idxTagGUID, name; public OperationType operationType; }

    public class IndexingTagReq { public IdxTag tag; }

    public class IndexingTagResp : GenericResp { public List<IdxTag> tags = new(); }

    /// <summary>
    /// deleted marks a soft-deleted item that searches skip unless told otherwise.
    /// </summary>
    public class CVIndexItem { public string guid; public Dictionary<string, string> properties = new(); public List<string> tags = new(); public bool deleted; }

    public class CVCentralIndexItemReq { public string collectionName; public List<CVIndexItem> items = new(); }

    public class CVCentralIndexItemResp : GenericResp { public List<string> guids = new(); }
}

namespace DM2ContentIndexingMsg
{
    /// <summary>
    /// Holds both the creation request and the stored collection info; properties also receive
    /// config updates.
    /// </summary>
    public class CloudCollectionReq { public int cloudId, datasourceId, indexserverClientId; public string collectionName, sourceType, subSourceType, roleName; public Dictionary<string, string> properties = new(); }

    public class CloudCollectionBulkReq { public List<CloudCollectionReq> collections = new(); }

    public class CollectionInfoResp : GenericResp { public List<CloudCollectionReq> collections = new(); }

    public class DeleteCollectionRequest { public int cloudId; public string collectionName; }

    public class CVImportIndexReq { public string collectionName; public List<AppMsg.CVIndexItem> items = new(); }

    public class IndexOperationStatus : GenericResp { public string token, collectionName; public int itemCount; }

    public class SaveTagReq { public string collectionName; public List<string> guids = new(), addTags = new(), removeTags = new(); }

    public class SaveTagResp : GenericResp { public List<string> guids = new(); }

    public class CVSearchReq { public string collectionName, keyword; }

    public class CVSearchResp : GenericResp { public int totalHits; public List<AppMsg.CVIndexItem> items = new(); public ulong jobId; }

    public class CVSimpleSearchResp : GenericResp { public int totalHits; public List<string> guids = new(); }

    public class SEDataSourceRoute { public int datasourceId; public string collectionName; }

    public class SEDataSourceRoutes : GenericResp { public List<SEDataSourceRoute> routes = new(); }

    public class SEGetDataSourceRoutesReq { public List<int> datasourceIds = new(); }
}

namespace com.pelvevel.biz.indexing.datacontract
{
    public class ConfigRequest { public string collectionName; public Dictionary<string, string> config = new(); }

    public class SchemaRequest : GenericResp { public string collectionName; public Dictionary<string, string> fields = new(); }

    /// <summary>
    /// These subclasses add no fields; Create uses the two role types to require roleName.
    /// </summary>
    public class CollectionReq : CloudCollectionReq { }

    public class RoleCollectionReq : CloudCollectionReq { }

    public class DeleteCollectionReq : DeleteCollectionRequest { }
}

namespace DM2ContentIndexingDataContract
{
    public class RoleCollectionRequest : CloudCollectionReq { }
}

namespace CVDM2WebBusinessLib
{
}

namespace DM2WebLib
{
    public static class ThreadSpecific
    {
        /// <summary>
        /// AsyncLocal keeps a separate jobId for each async flow, so concurrent requests do not see
        /// each other's value.
        /// </summary>
        static readonly AsyncLocal<ulong> jobId = new();

        public static ulong JobId { get => jobId.Value; set => jobId.Value = value; }
    }
}
