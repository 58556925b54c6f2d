/*
 * Exposes content-indexing operations as HTTP endpoints. Each action binds its input from the
 * body, the route or request parameters and passes it to the one CVWebHandlerCVIndexingMessage
 * created in the constructor. Most actions wrap the handler's result in Ok, and GetSchema returns
 * it through Json. The UNS variants also read a value keyed UserId from the request headers and
 * pass it next to the body. Two search actions and the restore-vector action first copy a job id
 * from request parameters into thread-specific state, so it is in place before the handler runs.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

using GALLANIX.WebServer.Handlers;
using AppMsg;
using DM2ContentIndexingMsg;
using DM2ContentIndexingDataContract;
using com.pelvevel.biz.indexing.datacontract;
using System.ServiceModel;
using CVDM2WebBusinessLib;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Controllers
{
    public class CVIndexingMessage : CVControllerBase
    {
        /// <summary>
        /// Caller identity and locale, read from the session once when the controller is
        /// constructed.
        /// </summary>
        int LoggedInUserId;
        string LoggedInUsername;
        int CurrentLocaleId;

        /// <summary>
        /// Get-only, so it can be assigned only in the constructor, and every action on this
        /// controller instance shares this one handler.
        /// </summary>
        private CVWebHandlerCVIndexingMessage cvIndexingMessageHandler
        {
            get;
        }

        public CVIndexingMessage(IServiceProvider provider) : base(provider)
        {
            int UserId;
            String Username;
            System.Guid SessionId;

            // The session id comes back through the out parameter but is not stored; only the user
            // id, user name and locale are kept.
            WebSessionInfo.GetLoggedInUserInfo(out SessionId, out UserId, out Username);

            this.LoggedInUserId = UserId;
            this.LoggedInUsername = Username;
            this.CurrentLocaleId = (int)WebSessionInfo.LocaleId;

            cvIndexingMessageHandler = new CVWebHandlerCVIndexingMessage();
        }

        [HttpPost, Route("indexing/collection")]
        public IActionResult CreateCollection([FromBody] DM2ContentIndexingMsg.CloudCollectionReq collectionReq)
        {          
            return this.Ok(cvIndexingMessageHandler.CreateCollection(collectionReq));
        }

        [HttpPost, Route("indexing/collection/batch")]
        public IActionResult CreateBatchCollection([FromBody]DM2ContentIndexingMsg.CloudCollectionBulkReq collectionBatchReq)
        {
            return this.Ok(cvIndexingMessageHandler.CreateBatchCollection(collectionBatchReq));
        }

        [HttpPost, Route("indexing/config/update")]
        public IActionResult UpdateIndexingConfig([FromBody] ConfigRequest requestMsg)
        {
            return this.Ok(cvIndexingMessageHandler.UpdateIndexingConfig(requestMsg));
        }

        [HttpPost, Route("indexing/createcollection")]
        public IActionResult CreateCollectionInternal([FromBody] CollectionReq collReq)
        {          
            return this.Ok(cvIndexingMessageHandler.CreateCollectionInternal(collReq));
        }

        [HttpPost, Route("indexing/deletecollection")]
        public IActionResult DeleteCollection([FromBody] DeleteCollectionReq collReq)
        {
            return this.Ok(cvIndexingMessageHandler.DeleteCollection(collReq));
        }

        //UNS API implementation
        [HttpPost, Route("/indexing/uns/deletecollection")]
        public IActionResult DeleteCollectionUns([FromBody] DM2ContentIndexingMsg.DeleteCollectionRequest collReq)
        {
            // The header value read under the name UserId travels to the handler as a separate
            // argument beside the body.
            string UniqueIdentifierGUID = GetConvertHeaderValue<string>("UserId", "DeleteCollectionUns");
            
            return this.Ok(cvIndexingMessageHandler.DeleteCollectionUns(collReq, UniqueIdentifierGUID));
        }

        [HttpGet, Route ("indexing/leaderinfo/{cloudId}/{collectionName}")]
        public IActionResult GetLeaderNode(string cloudId, string collectionName)
        {
            return this.Ok(cvIndexingMessageHandler.GetLeaderNode(cloudId, collectionName));
        }

        [HttpPost, Route("indexing/role/collection")]
        public IActionResult CreateRoleCollection([FromBody] RoleCollectionReq requestMsg)
        {
            return this.Ok(cvIndexingMessageHandler.CreateRoleCollection(requestMsg));
        }

        [HttpPost, Route("indexing/schema/update")]
        public IActionResult UpdateIndexingSchema([FromBody] SchemaRequest schRequest)
        {
            return this.Ok(cvIndexingMessageHandler.UpdateIndexingSchema(schRequest));
        }

        /// <summary>
        /// Unlike the other actions, the result goes out through Json rather than Ok, and
        /// datasourceId reaches the handler as the raw route string.
        /// </summary>
        [HttpPost, Route("indexing/schema/{datasourceId}")]
        public JsonResult GetSchema(string datasourceId)
        {
            return this.Json(cvIndexingMessageHandler.GetSchema(datasourceId));
        }

        [HttpPost, Route("indexing/uns/collection")]
        public IActionResult CreateCollectionUns([FromBody] DM2ContentIndexingMsg.CloudCollectionReq collectionReq)
        {         
            // Same header lookup as DeleteCollectionUns; the UNS routes differ from their plain
            // counterparts by this extra argument.
            string UniqueIdentifierGUID = GetConvertHeaderValue<string>("UserId", "CreateCollectionUns");
            return this.Ok(cvIndexingMessageHandler.CreateCollectionUns(collectionReq, UniqueIdentifierGUID));
        }
        
        [HttpPost, Route("indexing/uns/collection/batch")]
        public IActionResult CreateBatchCollectionUns([FromBody]DM2ContentIndexingMsg.CloudCollectionBulkReq collectionBatchReq)
        {
            string UniqueIdentifierGUID = GetConvertHeaderValue<string>("UserId", "CreateBatchCollectionUns");
            return this.Ok(cvIndexingMessageHandler.CreateBatchCollectionUns(collectionBatchReq, UniqueIdentifierGUID));
        }

        [HttpPost, Route("indexing/uns/import")]
        public IActionResult ImportIndex([FromBody]DM2ContentIndexingMsg.CVImportIndexReq requestMsg)
        {
            return this.Ok(cvIndexingMessageHandler.ImportIndex(requestMsg));
        }

        [HttpPost, Route("indexing/uns/role/collection")]
        public IActionResult CreateRoleCollectionUns([FromBody] RoleCollectionRequest requestMsg)
        {
            string UniqueIdentifierGUID = GetConvertHeaderValue<string>("UserId", "CreateRoleCollectionUns");
            return this.Ok(cvIndexingMessageHandler.CreateRoleCollectionUns(requestMsg, UniqueIdentifierGUID));
        }

        /// <summary>
        /// A template that begins with a slash ignores any controller-level route prefix, which is
        /// also true of the other routes here that start with /indexing.
        /// </summary>
        [HttpGet, Route("/indexing/collectioninfo")]
        public IActionResult GetCollectionInfoByProperties()
        {
            // Every field is read from a request parameter with a fallback, so an absent number
            // becomes 0 and an absent string becomes empty; for example, a request with only
            // cloudId=5 and propertyName=x gives cloudId 5, propertyName "x", and zeros or empty
            // strings everywhere else.
            CVWebHandlerCVIndexingMessage.GetCollectionInfoByPropertiesReq propertyReq = new CVWebHandlerCVIndexingMessage.GetCollectionInfoByPropertiesReq()
            {
                indexserverClientId = GetConvertParameter<int>("indexserverClientId", 0, "GetCollectionInfoByProperties"),
                propertyName = GetConvertParameter<string>("propertyName", string.Empty, "GetCollectionInfoByProperties"),
                propertyValue = GetConvertParameter<string>("propertyValue", string.Empty, "GetCollectionInfoByProperties"),
                cloudId = GetConvertParameter<int>("cloudId", 0, "GetCollectionInfoByProperties"),
                sourceType = GetConvertParameter<string>("sourceType", string.Empty, "GetCollectionInfoByProperties"),
                subSourceType = GetConvertParameter<string>("subSourceType", string.Empty, "GetCollectionInfoByProperties"),
                propertyName2 = GetConvertParameter<string>("propertyName2", string.Empty, "GetCollectionInfoByProperties"),
                propertyValue2 = GetConvertParameter<string>("propertyValue2", string.Empty, "GetCollectionInfoByProperties"),
                datasourceId = GetConvertParameter<int>("datasourceId", 0, "GetCollectionInfoByProperties"),
            };

            return this.Ok(cvIndexingMessageHandler.GetCollectionInfoByProperties(propertyReq));
        }

        /// <summary>
        /// These route templates have no leading slash, unlike the absolute /indexing routes.
        /// </summary>
        [ HttpPost("DeleteCollectResponse") ]
        public IActionResult DeleteCollectResponse([ FromBody ] AppMsg.CVCentralIndexItemReq requestMsg)
        {
            return this.Ok(cvIndexingMessageHandler.DeleteCollectResponse(requestMsg));
        }
        
        [ HttpPost("DeleteItems") ]
        public IActionResult DeleteItems([ FromBody ] AppMsg.CVCentralIndexItemReq deleteReq)
        {
            return this.Ok(cvIndexingMessageHandler.DeleteItems(deleteReq));
        }

        [ HttpPost("DeleteProperties") ]
        public IActionResult DeleteProperties([ FromBody ] AppMsg.CVCentralIndexItemReq updateReq)
        {
            return this.Ok(cvIndexingMessageHandler.DeleteProperties(updateReq));
        }

        [HttpPost("Indexing/AddRemoveTags")]
        public IActionResult PerformTagging([FromBody] DM2ContentIndexingMsg.SaveTagReq saveTagRequest)
        {
            DM2ContentIndexingMsg.SaveTagResp saveTagResponse = cvIndexingMessageHandler.doTagging(saveTagRequest);
            return this.Ok(saveTagResponse);
        }

        [HttpPost("doWebSearch")]
        public IActionResult Search([FromBody]DM2ContentIndexingMsg.CVSearchReq searchReq) 
        {
            // The isReviewSetSearch parameter is read twice, once as int and once as bool, and the
            // two readings are ORed. A numeric value such as 2 turns on review-set search through
            // 2 > 0, and a boolean true turns it on directly.
            int isReviewSet= GetConvertParameter<int>("isReviewSetSearch", 0, "Search"); //Only assigns the value if the post contains isReviewSet
            bool isReviewSetSearch = GetConvertParameter<bool>("isReviewSetSearch", false, "Search") || (isReviewSet > 0); //This tells the handler if we are doing a review set search
            ReadSearchApiOptionalParams(); // To read the job id from the URL and assign to thread session parameters
            CVSearchResp searchResp = cvIndexingMessageHandler.Search(searchReq, false, isReviewSetSearch);
            
            return this.Ok(searchResp);
        }

        [HttpPost("doWebSearch/{searchtype}")]
        public IActionResult Search([FromBody]DM2ContentIndexingMsg.CVSearchReq searchReq, string searchtype)
        {
            // This overload is chosen when the route has a searchtype segment; it does not call
            // ReadSearchApiOptionalParams, so no job id is taken from the request on this path.
            DM2ContentIndexingMsg.CVSimpleSearchResp simpleSearchResp = cvIndexingMessageHandler.SearchType(searchReq, searchtype);
            
            return this.Ok(simpleSearchResp);
        }

        [HttpPost("Stream/doWebSearch/CaseManager")]
        public IActionResult getSearchResultRestoreVector([FromBody]string searchReqXml)
        {
            ReadSearchApiOptionalParams(); // To read the job id from the URL and assign to thread session parameters
            return this.Ok(cvIndexingMessageHandler.getSearchResultRestoreVector(searchReqXml));
        }

        /// <summary>
        /// jobid takes precedence over browsejobid. With jobid=7 and browsejobid=42 the thread job
        /// id becomes 7, and with jobid=0 and browsejobid=42 it becomes 42. When both are 0 or
        /// absent, JobId is left at whatever value it already had on this thread.
        /// </summary>
        void ReadSearchApiOptionalParams()
        {
            // These parameters are optional, if the job id supplied in the file restore path a search job type can be started.
            // Otherwise, search will be considered as part of a browse job
            ulong restoreJobId = GetConvertParameter<ulong>("jobid", 0, "ReadSearchApiOptionalParams");
            ulong browserestoreJobId = GetConvertParameter<ulong>("browsejobid", 0, "ReadSearchApiOptionalParams");
            if (restoreJobId > 0)
            {
                DM2WebLib.ThreadSpecific.JobId = restoreJobId;
            }
            else
            {
                if (browserestoreJobId > 0)
                {
                    DM2WebLib.ThreadSpecific.JobId = browserestoreJobId;
                }
            }
        }
        [HttpPost("FetchGuid")]
        public IActionResult FetchGuid([FromBody] AppMsg.CVCentralIndexItemReq itemReq)
        {
            return this.Ok(cvIndexingMessageHandler.FetchGUID(itemReq));
        }

        [HttpPost("ProcessRetentionRules")]
        public IActionResult ProcessRetentionRules([FromBody] AppMsg.CVCentralIndexItemReq itemReq)
        {
            return this.Ok(cvIndexingMessageHandler.ProcessRetentionRules(itemReq));
        }

        [HttpPost("RestoreDeletedItems")]
        public IActionResult RestoreDeletedItems([FromBody] AppMsg.CVCentralIndexItemReq itemReq)
        {
            return this.Ok(cvIndexingMessageHandler.RestoreDeletedItems(itemReq));
        }

        [HttpGet, Route ("/indexing/OperationStatus")]
        public IActionResult GetIndexOperationStatus([FromQuery] string token)
        {
            return this.Ok(cvIndexingMessageHandler.GetIndexOperationStatus(token));
        }

        [HttpPost, Route("/indexing/CreateDataSourceRoutes")]
        public IActionResult CreateDataSourceRoutes([FromBody] DM2ContentIndexingMsg.SEDataSourceRoutes routes)
        {
            // The route list arrives as a single body object and is handed over whole; nothing is
            // checked in the controller.
            return this.Ok(cvIndexingMessageHandler.CreateDataSourceRoutes(routes));
        }

        [HttpPost, Route("/indexing/getdsroutes")]
        public IActionResult GetDataSourceRoutes([FromBody] DM2ContentIndexingMsg.SEGetDataSourceRoutesReq getRoutesReq)
        {
            return this.Ok(cvIndexingMessageHandler.GetDataSourceRoutes(getRoutesReq));
        }
    }
}
