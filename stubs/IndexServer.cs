// Stand-in for the index server cloud and its database: it holds the data in memory; the handlers do the work under Lock.
using AppMsg;
using DM2ContentIndexingMsg;

namespace GALLANIX.WebServer.Handlers;

public class IndexCollection
{
    public CloudCollectionReq info;
    public string owner;
    public Dictionary<string, string> schema = new();
    public Dictionary<string, CVIndexItem> items = new();
}

public static class IndexServer
{
    public static readonly object Lock = new();
    public static readonly Dictionary<string, IndexCollection> Collections = new();
    public static readonly Dictionary<string, IndexOperationStatus> Operations = new();
    public static readonly Dictionary<int, SEDataSourceRoute> Routes = new();
    public static readonly Dictionary<(int userId, string guid), IdxTag> Tags = new();
}
