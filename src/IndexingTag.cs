/*
 * Maps HTTP verbs on the tag routes to indexing-tag operations, each run through a new
 * CVWebHandlerIndexingTags with the user id taken from the session at construction. Create and
 * update both call CreateIndexingTag and differ only in the operation type set on the request.
 */
using GALLANIX.WebServer.Handlers;
using System;
using AppMsg;
using CommonMsg;
using Microsoft.AspNetCore.Mvc;

namespace GALLANIX.WebServer.Controllers
{
    public class IndexingTag : CVControllerBase
    {
        int       LoggedInUserId;
        string    LoggedInUsername;
        int       CurrentLocaleId;

        public IndexingTag(IServiceProvider provider) : base(provider)
        {
            int UserId;
            String Username;
            System.Guid SessionId;

            WebSessionInfo.GetLoggedInUserInfo(out SessionId, out UserId, out Username);

            LoggedInUserId = UserId;
            LoggedInUsername = Username;
            CurrentLocaleId = (int)WebSessionInfo.LocaleId;
        }

        [HttpGet("tag")]
        public IActionResult GetAllIndexingTag()
        {
            // Passes an empty id where GetIndexingTag passes the route id.
            return this.Ok(new CVWebHandlerIndexingTags().GetIndexingTags(LoggedInUserId, ""));
        }
        
        [HttpPost("tag")]
        public IActionResult CreateIndexingTag([FromBody] IndexingTagReq req)
        {
            // Overwrites any operation type the client sent, so POST always inserts; the body must
            // contain a tag object or this line throws.
            req.tag.operationType = OperationType.OP_INSERT;
            return this.Ok(new CVWebHandlerIndexingTags().CreateIndexingTag(LoggedInUserId, req));
        }
        
        [HttpGet("tag/{id}")]
        public IActionResult GetIndexingTag(string id)
        {
            return this.Ok(new CVWebHandlerIndexingTags().GetIndexingTags(LoggedInUserId, id));
        }
        
        [HttpPut("tag/{id}")]
        public IActionResult UpdateIndexingTag(string id, [FromBody] IndexingTagReq req)
        {
            // The route id replaces any GUID in the body, so the URL decides which tag is updated.
            req.tag.idxTagGUID = id;
            req.tag.operationType = OperationType.OP_UPDATE;
            return this.Ok(new CVWebHandlerIndexingTags().CreateIndexingTag(LoggedInUserId, req));
        }

        
        [HttpDelete("tag/{id}")]
        public IActionResult DeleteIndexingTag(string id)
        {
            // The argument order here is id first and user id second, the reverse of the other
            // handler calls.
            return this.Ok(new CVWebHandlerIndexingTags().DeleteIndexingTag(id, LoggedInUserId));
        }
    }
    
}
