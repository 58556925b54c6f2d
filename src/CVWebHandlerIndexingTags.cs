/*
 * Manages per-user indexing tags in IndexServer.Tags, keyed by user id and tag GUID, so each call
 * reaches only that user's tags. It shares the lock with the collection handlers and reports
 * failures through Fail.
 */
using AppMsg;
using CommonMsg;
using static GALLANIX.WebServer.Handlers.CVWebHandlerCVIndexingMessage;

namespace GALLANIX.WebServer.Handlers;

public class CVWebHandlerIndexingTags
{
    public IndexingTagResp GetIndexingTags(int userId, string id) => Locked(() =>
    {
        // An empty id lists all of the user's tags. A given id that matches nothing is reported as
        // unknown.
        var tags = IndexServer.Tags.Where(t => t.Key.userId == userId && (id == "" || t.Key.guid == id)).Select(t => t.Value).ToList();
        return id != "" && tags.Count == 0 ? Unknown(id) : new IndexingTagResp { tags = tags };
    });

    public IndexingTagResp CreateIndexingTag(int userId, IndexingTagReq req)
    {
        var tag = req.tag;
        lock (IndexServer.Lock)
        {
            // Inserts need a name and get a fresh GUID. Any other operation must name an existing
            // tag of this user and replaces it whole.
            if (tag.operationType == OperationType.OP_INSERT)
            {
                if (string.IsNullOrEmpty(tag.name))
                {
                    return Fail<IndexingTagResp>("the tag has no name");
                }
                tag.idxTagGUID = Guid.NewGuid().ToString();
            }
            else if (!IndexServer.Tags.ContainsKey((userId, tag.idxTagGUID)))
            {
                return Unknown(tag.idxTagGUID);
            }
            IndexServer.Tags[(userId, tag.idxTagGUID)] = tag;
            return new IndexingTagResp { tags = { tag } };
        }
    }

    /// <summary>
    /// Remove with an out parameter returns the removed tag, so the reply can echo it.
    /// </summary>
    public IndexingTagResp DeleteIndexingTag(string id, int userId) => Locked(() => IndexServer.Tags.Remove((userId, id), out var tag) ? new IndexingTagResp { tags = { tag } } : Unknown(id));

    static IndexingTagResp Unknown(string id) => Fail<IndexingTagResp>("unknown tag " + id);
}
