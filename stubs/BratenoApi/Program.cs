// Stand-in for the BrateNo API, not the service: the routes BratenoClient calls, kept in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var store = new OrderedDictionary<string,JsonObject>();
var gate = new SemaphoreSlim(1);
var api = app.MapGroup("/v1/project");
var ingressId = "ing_" + Guid.NewGuid().ToString("N");

BadHttpRequestException Fail(int status,string code) => new(code,status);
string RandomHex() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
JsonObject Find(string? id,string prefix) => id != null && id.StartsWith(prefix + "_") && store.TryGetValue(id,out var found) ? found : throw Fail(404,"not_found");
JsonObject Add(string prefix,JsonObject body,string? state = null)
{
  var id = prefix + "_" + Guid.NewGuid().ToString("N");
  body["id"] = id;
  if (state != null)
  {
    body["state"] = state;body["revision"] = 1L;
  }
  return store[id] = body;
}
JsonObject Change(string id,string prefix,JsonObject body,string? from = null,string? to = null)
{
  var item = Find(id,prefix);
  if (body["revision"] is { } revision && (long)revision != (long)item["revision"]!)
    throw Fail(409,"revision_conflict");
  if (from != null && (string?)item["state"] != from)
    throw Fail(409,"invalid_state");
  foreach (var (key,value) in body)
    item[key] = value?.DeepClone();
  if (to != null)
    item["state"] = to;
  item["revision"] = (long)item["revision"]! + 1;
  return item;
}
JsonObject Token(JsonObject owner,JsonObject body,string ownerField)
{
  if ((string?)owner["state"] is "ended" or "cancelled")
    throw Fail(409,"invalid_state");
  body["token"] = RandomHex();body[ownerField] = owner["id"]!.DeepClone();
  return body;
}
JsonObject Node() => new() { ["id"] = ingressId,["url"] = app.Urls.First() };
JsonObject Nodes() => new() { ["nodes"] = new JsonArray(Node()) };
JsonObject MeetingToken(JsonObject body) => Token(Find((string?)body["meeting_id"],"mtg"),body,"meeting_id");

app.Use(async (context,next) =>
{
  await gate.WaitAsync();
  try
  {
    if (context.Request.Headers.Authorization != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(app.Configuration["KeyId"] + ":" + app.Configuration["Secret"])))
      throw Fail(401,"unauthorized");
    await next(context);
  }
  catch (BadHttpRequestException e)
  {
    context.Response.StatusCode = e.StatusCode;
    await context.Response.WriteAsJsonAsync(new { error = e.Message });
  }
  finally
  {
    gate.Release();
  }
});

api.MapGet("",() => new { meetings = store.Keys.Count(id => id.StartsWith("mtg_")) });
api.MapPost("/meetings",(JsonObject body) => Add("mtg",body,"scheduled"));
api.MapGet("/meetings",(string? after) =>
{
  var meetings = store.Values.Where(m => ((string)m["id"]!).StartsWith("mtg_")).ToList();
  var skip = string.IsNullOrEmpty(after) ? 0 : meetings.IndexOf(Find(after,"mtg")) + 1;
  return new JsonObject { ["meetings"] = new JsonArray(meetings.Skip(skip).Select(m => m.DeepClone()).ToArray()) };
});
api.MapGet("/meetings/{id}",(string id) => Find(id,"mtg"));
api.MapPut("/meetings/{id}",(string id,JsonObject body) => Change(id,"mtg",body));
api.MapPost("/meetings/{id}/start",(string id,JsonObject body) => Change(id,"mtg",body,"scheduled","live"));
api.MapPost("/meetings/{id}/cancel",(string id,JsonObject body) => Change(id,"mtg",body,"scheduled","cancelled"));
api.MapPost("/meetings/{id}/end",(string id,JsonObject body) => Change(id,"mtg",body,"live","ended"));
api.MapPost("/meetings/{id}/join-tokens",(string id,JsonObject body) => Token(Find(id,"mtg"),body,"meeting_id"));
api.MapGet("/meetings/{id}/ingress-nodes",(string id) =>
{
  Find(id,"mtg");
  return Nodes();
});
api.MapPost("/meetings/{id}/invitations",(string id,JsonObject body) =>
{
  body["meeting_id"] = Find(id,"mtg")["id"]!.DeepClone();
  return Add("inv",body);
});
api.MapDelete("/meetings/{id}/invitations/{invitation}",(string id,string invitation) =>
{
  var revoked = Find(invitation,"inv");
  if ((string?)revoked["meeting_id"] != id)
    throw Fail(404,"not_found");
  store.Remove(invitation);
  revoked["state"] = "revoked";
  return revoked;
});
api.MapPost("/join-tokens",MeetingToken);
api.MapPost("/ingress-join-tokens",(JsonObject body) =>
{
  var reserved = MeetingToken(body);
  reserved["node"] = Node();
  return reserved;
});
api.MapGet("/ingress-nodes",Nodes);
api.MapPost("/cross-media/sessions",(JsonObject body) => Add("xms",body,"live"));
api.MapPost("/cross-media/sessions/{id}/join-tokens",(string id,JsonObject body) => Token(Find(id,"xms"),body,"session_id"));
api.MapPost("/cross-media/sessions/{id}/end",(string id,JsonObject body) => Change(id,"xms",body,"live","ended"));
api.MapPost("/webhooks",(JsonObject body) =>
{
  body["secret"] = RandomHex();
  return Add("whe",body);
});
app.Run();
