using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
namespace Brateno.Tests
{
  // Runs the BrateNo API stand-in while the tests run.
  public sealed class StandIn : IDisposable
  {
    /// <summary>
    /// Random.Next excludes its upper bound, so the port is in 20000–59999.
    /// </summary>
    public readonly string Url = "http://127.0.0.1:" + Random.Shared.Next(20000,60000);
    public readonly BratenoClient Client;
    private readonly Process process;
    public StandIn()
    {
      // BratenoApi.dll is expected in the test output directory, and the credentials are passed as
      // command-line configuration.
      process = Process.Start("dotnet",[Path.Combine(AppContext.BaseDirectory,"BratenoApi.dll"),"--urls",Url,"--KeyId","key_test","--Secret","secret_test"]);
      Client = new BratenoClient("key_test","secret_test",Url);
      // Attempts with i from 0 to 99 are caught and followed by a 100 ms pause, about 10 s in all;
      // at i == 100 the filter is false, so the AggregateException from Wait escapes and fixture
      // construction fails.
      for (var i = 0;;i++)
        try { Client.GetProjectAsync().Wait();return; }
        catch (AggregateException) when (i < 100) { Thread.Sleep(100); }
    }
    public void Dispose() => process.Kill();
  }

  public class ClientTests(StandIn standIn) : IClassFixture<StandIn>
  {
    private readonly BratenoClient client = standIn.Client;
    private static string Field(JsonNode node,string name) => (string)node![name]!;
    private async Task<string> NewMeeting() => Field(await client.CreateMeetingAsync(new { title = "Sync" }),"id");
    private static async Task Fails(int status,string code,Func<Task> call)
    {
      var e = await Assert.ThrowsAsync<BratenoApiException>(call);
      Assert.Equal((status,code),(e.Status,e.Code));
    }

    [Fact]
    public void ConstructorRefusesBaseUrlsItCannotUse()
    {
      // The cases cover a non-HTTP scheme, user info, a query and a fragment, and each must throw
      // from the constructor.
      foreach (var url in new[] { "ftp://a.example","https://u:p@a.example","https://a.example/?q=1","https://a.example/#f" })
        Assert.Throws<ArgumentException>(() => new BratenoClient("key","secret",url));
    }

    [Fact]
    public async Task MalformedIdsAreRefusedBeforeAnyRequest()
    {
      // Nothing is served on this port, so the test passes only if the client rejects the id
      // itself.
      using var offline = new BratenoClient("key","secret","http://127.0.0.1:9");
      var hex = new string('a',32);
      // The cases are uppercase hex, a short suffix, a missing prefix and an extra path segment.
      foreach (var id in new[] { "mtg_" + hex.ToUpper(),"mtg_abc","_" + hex,"mtg_" + hex + "/x" })
        await Assert.ThrowsAsync<ArgumentException>(() => offline.GetMeetingAsync(id));
    }

    [Fact]
    public void WebhookDeliveriesAreVerified()
    {
      var now = DateTimeOffset.UtcNow;var body = "{}"u8.ToArray();
      bool Verify(string secret,long age,byte[] sent,string duplicate = "x")
      {
        // The timestamp is now minus age in Unix seconds, so age 301 makes a delivery 301 s old.
        string id = "whe_" + new string('a',32),delivery = "whd_" + new string('b',32),timestamp = (now.ToUnixTimeSeconds() - age).ToString();
        // The signature is HMAC-SHA256 keyed with the UTF-8 secret over
        // "v1.{timestamp}.{delivery}.{id}." followed by the raw body, written as lowercase hex
        // after "v1=".
        var signature = "v1=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),Encoding.UTF8.GetBytes($"v1.{timestamp}.{delivery}.{id}.").Concat(body).ToArray()));
        // The header names differ in case; the default dictionary comparer is case-sensitive, so
        // "Brateno-timestamp" becomes a second timestamp header next to "brateno-timestamp".
        var headers = new Dictionary<string,IEnumerable<string>> { ["brateno-timestamp"] = [timestamp],["BRATENO-WEBHOOK-ID"] = [id],["Brateno-Delivery-Id"] = [delivery],["Brateno-Signature"] = [signature],[duplicate] = [timestamp] };
        return BratenoClient.VerifyWebhook(secret,headers,sent,now);
      }
      var key = new string('s',32);
      Assert.True(Verify(key,0,body));
      // The signature covers "{}" but "[]" is verified.
      Assert.False(Verify(key,0,"[]"u8.ToArray()));
      Assert.False(Verify(key,301,body));
      Assert.False(Verify(key,0,body,"Brateno-timestamp"));
      // Dropping the first character gives a 31-character secret that no longer matches.
      Assert.False(Verify(key[1..],0,body));
    }

    [Fact]
    public async Task MeetingsAreCreatedReadUpdatedAndListed()
    {
      var first = await NewMeeting();var second = await NewMeeting();
      Assert.Equal(first,Field(await client.GetMeetingAsync(first),"id"));
      // A new meeting has revision 1, so an update that sends 1 is expected to return 2.
      Assert.Equal(2,(long)(await client.UpdateMeetingAsync(second,new { title = "New",revision = 1 }))!["revision"]!);
      // xUnit runs the tests of one class one at a time, so no meeting appears after second before
      // this listing.
      Assert.Equal([second],(await client.ListMeetingsAsync(first))!["meetings"]!.AsArray().Select(m => Field(m,"id")));
      // The check is ≥ 2 because other tests add meetings to the same store.
      Assert.True((long)(await client.GetProjectAsync())!["meetings"]! >= 2);
    }

    [Fact]
    public async Task MeetingLifecycleFollowsStateAndRevision()
    {
      var id = await NewMeeting();
      // The new meeting is at revision 1, so revision 5 conflicts.
      await Fails(409,"revision_conflict",() => client.StartMeetingAsync(id,5));
      Assert.Equal("live",Field(await client.StartMeetingAsync(id,1),"state"));
      Assert.Equal("ended",Field(await client.EndMeetingAsync(id),"state"));
      // Once the meeting has ended, issuing a join token is expected to fail.
      await Fails(409,"invalid_state",() => client.IssueMeetingJoinTokenAsync(id,new { }));
      Assert.Equal("cancelled",Field(await client.CancelMeetingAsync(await NewMeeting(),1),"state"));
    }

    [Fact]
    public async Task JoinTokensAreIssuedForMeetingsAndTheProject()
    {
      var id = await NewMeeting();
      Assert.Equal(id,Field(await client.IssueMeetingJoinTokenAsync(id,new { }),"meeting_id"));
      Assert.NotEmpty(Field(await client.IssueJoinTokenAsync(new { meeting_id = id }),"token"));
    }

    [Fact]
    public async Task IngressNodesAreListedAndReserved()
    {
      var node = (await client.GetMeetingIngressNodesAsync(await NewMeeting()))!["nodes"]![0];
      Assert.Equal(standIn.Url,Field(node,"url"));
      Assert.True(JsonNode.DeepEquals(node,(await client.GetIngressNodesAsync())!["nodes"]![0]));
      Assert.True(JsonNode.DeepEquals(node,(await client.ReserveIngressAsync(new { meeting_id = await NewMeeting() }))!["node"]));
    }

    [Fact]
    public async Task InvitationsAreCreatedAndRevoked()
    {
      var id = await NewMeeting();
      var invitation = Field(await client.CreateMeetingInvitationAsync(id,new { email = "ann@example.com" }),"id");
      await client.RevokeMeetingInvitationAsync(id,invitation);
      // The first revoke removes the invitation, so a second one finds nothing.
      await Fails(404,"not_found",() => client.RevokeMeetingInvitationAsync(id,invitation));
    }

    [Fact]
    public async Task CrossMediaSessionsIssueTokensAndEnd()
    {
      var id = Field(await client.CreateCrossMediaSessionAsync(new { }),"id");
      Assert.Equal(id,Field(await client.IssueCrossMediaTokenAsync(id,new { }),"session_id"));
      Assert.Equal("ended",Field(await client.EndCrossMediaSessionAsync(id),"state"));
    }

    [Fact]
    public async Task WebhooksAreCreatedWithTheirSecret()
    {
      var webhook = await client.CreateWebhookAsync(new { url = "https://hooks.example" });
      // Joining the id and secret with a space lets one pattern check both: 32 lowercase hex
      // digits after whe_ and a 64-digit secret.
      Assert.Matches("^whe_[a-f0-9]{32} [a-f0-9]{64}$",Field(webhook,"id") + " " + Field(webhook,"secret"));
    }

    [Fact]
    public async Task FailedCallsThrowTheApiError()
    {
      using var wrong = new BratenoClient("key_test","wrong",standIn.Url);
      await Fails(401,"unauthorized",() => wrong.GetProjectAsync());
      // No route serves /v1/none, so the 404 has no error body and the expected code is
      // request_failed.
      await Fails(404,"request_failed",() => client.RequestAsync("GET","/v1/none"));
    }
  }
}
