/*
 * End-to-end tests that drive the indexing and tag endpoints over HTTP through an in-process test
 * server. Each assertion reads one field of the JSON reply, most often errorCode. The store is
 * shared by all tests, so each test uses its own collection names.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

public class ApiTests
{
    /// <summary>
    /// One server and client serve all tests, so store state persists between them.
    /// </summary>
    static readonly HttpClient client = new WebApplicationFactory<Program>().CreateClient();

    [Fact]
    public async Task Collections()
    {
        // The second c1 is refused because the name is taken, while the first c1 is kept.
        Assert.Equal("1", await Call("indexing/collection/batch", """{"collections":[{"collectionName":"c1","cloudId":31,"datasourceId":32},{"collectionName":"c1"}]}"""));
        Assert.Contains("\"c1\"", await Call("indexing/collectioninfo?cloudId=31&datasourceId=32", field: "collections"));
        Assert.Equal("0", await Call("indexing/leaderinfo/31/c1"));
        Assert.Equal("1", await Call("indexing/role/collection", """{"collectionName":"c2"}"""));
        // Ownership comes from the UserId header: another user's delete fails and the owner's
        // succeeds.
        await Call("indexing/uns/collection", """{"collectionName":"c3"}""", userId: "u1");
        Assert.Equal("1", await Call("indexing/uns/deletecollection", """{"collectionName":"c3"}""", userId: "u2"));
        Assert.Equal("0", await Call("indexing/uns/deletecollection", """{"collectionName":"c3"}""", userId: "u1"));
        Assert.Equal("0", await Call("indexing/deletecollection", """{"collectionName":"c1","cloudId":31}"""));
        Assert.Equal("1", await Call("indexing/leaderinfo/31/c1"));
    }

    [Fact]
    public async Task ConfigAndSchema()
    {
        await Call("indexing/collection", """{"collectionName":"s1","datasourceId":21}""");
        await Call("indexing/config/update", """{"collectionName":"s1","config":{"k":"v21"}}""");
        Assert.Contains("s1", await Call("indexing/collectioninfo?propertyName=k&propertyValue=v21", field: "collections"));
        await Call("indexing/schema/update", """{"collectionName":"s1","fields":{"title":"text"}}""");
        Assert.Equal("""{"title":"text"}""", await Call("indexing/schema/21", "", "fields"));
        Assert.Equal("1", await Call("indexing/schema/99", ""));
    }

    [Fact]
    public async Task ImportAndStatus()
    {
        var token = await Import("i1", "token");
        Assert.Equal("3", await Call("indexing/OperationStatus?token=" + token, field: "itemCount"));
        // One guid-less item makes the whole import fail, so guid 4 is never stored and the search
        // finds nothing.
        Assert.Equal("1", await Call("indexing/uns/import", """{"collectionName":"i1","items":[{"guid":"4","properties":{"name":"four"}},{}]}"""));
        Assert.Equal("0", await Call("doWebSearch", """{"collectionName":"i1","keyword":"four"}""", "totalHits"));
        Assert.Equal("1", await Call("indexing/OperationStatus?token=none"));
    }

    [Fact]
    public async Task ItemOperations()
    {
        await Import("o1");
        // Tracing the fixture: 2 and 3 are soft-deleted, 2 is restored, retention purges 3, and 1
        // is removed outright. That leaves only item 2, which then loses its color property, so
        // the green filter finds nothing.
        Assert.Equal("""["2","3"]""", await Call("DeleteItems", """{"collectionName":"o1","items":[{"guid":"2"},{"guid":"3"}]}""", "guids"));
        Assert.Equal("""["2"]""", await Call("RestoreDeletedItems", """{"collectionName":"o1","items":[{"guid":"2"}]}""", "guids"));
        Assert.Equal("""["3"]""", await Call("ProcessRetentionRules", """{"collectionName":"o1"}""", "guids"));
        Assert.Equal("""["1"]""", await Call("DeleteCollectResponse", """{"collectionName":"o1","items":[{"guid":"1"}]}""", "guids"));
        await Call("DeleteProperties", """{"collectionName":"o1","items":[{"guid":"2","properties":{"color":""}}]}""");
        Assert.Equal("""["2"]""", await Call("FetchGuid", """{"collectionName":"o1","items":[{"properties":{"name":"pear"}}]}""", "guids"));
        Assert.Equal("[]", await Call("FetchGuid", """{"collectionName":"o1","items":[{"properties":{"color":"green"}}]}""", "guids"));
        Assert.Equal("1", await Call("DeleteItems", """{"collectionName":"none"}"""));
    }

    [Fact]
    public async Task Tagging()
    {
        await Import("g1");
        // Guid 9 is not stored, so only 1 is reported, and "new" is both added and removed.
        Assert.Equal("""["1"]""", await Call("Indexing/AddRemoveTags", """{"collectionName":"g1","guids":["1","9"],"addTags":["hot","new"],"removeTags":["new"]}""", "guids"));
        Assert.Contains("""tags":["hot"]""", await Call("doWebSearch", """{"collectionName":"g1","keyword":"apple"}""", "items"));
    }

    [Fact]
    public async Task WebSearch()
    {
        await Import("w1");
        // The keyword match ignores case. The deleted item "sky" is never found by a normal
        // search.
        Assert.Equal("1", await Call("doWebSearch", """{"collectionName":"w1","keyword":"APPLE"}""", "totalHits"));
        Assert.Equal("0", await Call("doWebSearch", """{"collectionName":"w1","keyword":"sky"}""", "totalHits"));
        const string urgent = """{"collectionName":"w1","keyword":"urgent"}""";
        // "urgent" exists only as a tag on item 2, so only review-set searches find it.
        Assert.Equal("0", await Call("doWebSearch", urgent, "totalHits"));
        Assert.Equal("1", await Call("doWebSearch?isReviewSetSearch=1", urgent, "totalHits"));
        Assert.Equal("1", await Call("doWebSearch?isReviewSetSearch=true", urgent, "totalHits"));
        Assert.Equal("42", await Call("doWebSearch?jobid=42", urgent, "jobId"));
        Assert.Equal("0", await Call("doWebSearch", urgent, "jobId"));
    }

    [Fact]
    public async Task SearchTypeAndRestoreVector()
    {
        await Import("v1");
        Assert.Equal("""["1"]""", await Call("doWebSearch/name", """{"collectionName":"v1","keyword":"apple"}""", "guids"));
        Assert.Equal("[]", await Call("doWebSearch/color", """{"collectionName":"v1","keyword":"apple"}""", "guids"));
        // Through the XML route the deleted item 3 is included, and truncated XML fails with
        // errorCode 1.
        var xml = "\"<CVSearchReq><collectionName>v1</collectionName><keyword>sky</keyword></CVSearchReq>\"";
        Assert.Contains("\"guid\":\"3\"", await Call("Stream/doWebSearch/CaseManager", xml, "items"));
        Assert.Equal("1", await Call("Stream/doWebSearch/CaseManager", "\"<CVSearchReq>\""));
    }

    [Fact]
    public async Task DataSourceRoutes()
    {
        await Call("indexing/collection/batch", """{"collections":[{"collectionName":"d1"},{"collectionName":"d2"}]}""");
        await Call("indexing/CreateDataSourceRoutes", """{"routes":[{"datasourceId":81,"collectionName":"d1"},{"datasourceId":82,"collectionName":"d1"}]}""");
        // Route 82 moves to d2 even though the batch fails on the unknown collection of 83.
        Assert.Equal("1", await Call("indexing/CreateDataSourceRoutes", """{"routes":[{"datasourceId":82,"collectionName":"d2"},{"datasourceId":83,"collectionName":"none"}]}"""));
        Assert.Equal("""[{"datasourceId":81,"collectionName":"d1"},{"datasourceId":82,"collectionName":"d2"}]""", await Call("indexing/getdsroutes", """{"datasourceIds":[81,82,83]}""", "routes"));
    }

    [Fact]
    public async Task IndexingTags()
    {
        // The created tag's GUID is read from the reply to address it in later calls.
        var id = JsonSerializer.Deserialize<JsonElement>(await Call("tag", """{"tag":{"name":"red"}}""", "tags"))[0].GetProperty("idxTagGUID").GetString();
        await Call("tag", """{"tag":{"name":"blue"}}""");
        Assert.Matches("red.*blue", await Call("tag", field: "tags"));
        await Call("tag/" + id, """{"tag":{"name":"crimson"}}""", method: "PUT");
        Assert.Contains("crimson", await Call("tag/" + id, field: "tags"));
        await Call("tag/" + id, method: "DELETE");
        // A nameless insert fails, and after the delete every call on the old id fails.
        Assert.Equal("1", await Call("tag", """{"tag":{}}"""));
        Assert.Equal("1", await Call("tag/" + id));
        Assert.Equal("1", await Call("tag/" + id, """{"tag":{"name":"x"}}""", method: "PUT"));
        Assert.Equal("1", await Call("tag/" + id, method: "DELETE"));
    }

    /// <summary>
    /// Creates a collection and imports three items, one of them tagged urgent and one
    /// soft-deleted. It returns the requested reply field, such as the token.
    /// </summary>
    async Task<string> Import(string collection, string field = "errorCode")
    {
        await Call("indexing/collection", $$"""{"collectionName":"{{collection}}"}""");
        return await Call("indexing/uns/import", $$$"""{"collectionName":"{{{collection}}}","items":[{"guid":"1","properties":{"name":"apple","color":"red"}},{"guid":"2","properties":{"name":"pear","color":"green"},"tags":["urgent"]},{"guid":"3","properties":{"name":"sky"},"deleted":true}]}""", field);
    }

    /// <summary>
    /// Sends GET when there is no body and POST otherwise, unless a method is given. It returns the
    /// chosen field's JSON text, so strings come back bare and arrays as raw JSON.
    /// </summary>
    async Task<string> Call(string url, string body = null, string field = "errorCode", string method = null, string userId = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method ?? (body == null ? "GET" : "POST")), url);
        request.Content = body == null ? null : new StringContent(body, null, "application/json");
        request.Headers.Add("UserId", userId);
        var answer = await (await client.SendAsync(request)).Content.ReadFromJsonAsync<JsonElement>();
        return answer.GetProperty(field).ToString();
    }
}
