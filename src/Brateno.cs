#if !NETSTANDARD2_0 && !NETSTANDARD2_1
#nullable enable
#endif
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace Brateno
{
  public sealed class BratenoApiException : Exception
  {
    public int Status { get;
    }
    public string Code { get;
    }
    public BratenoApiException(int status,string code) : base($"BrateNo API error {status}: {code}")
    {
      Status = status;Code = code;
    }
  }

  public sealed class BratenoClient : IDisposable
  {
    private readonly HttpClient http;
    private readonly string endpoint;
    private readonly AuthenticationHeaderValue auth;
    public BratenoClient(string keyId, string secret, string baseUrl = "https://api.meetingcloud.example", TimeSpan? timeout = null)
    {
      var u = new Uri(baseUrl);
      if (u.Scheme != "http" && u.Scheme != "https" || u.UserInfo != "" || u.Query != "" || u.Fragment != "")
        throw new ArgumentException("Invalid API base URL");
      endpoint = baseUrl.TrimEnd('/');
      auth = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(keyId + ":" + secret)));
      http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = timeout ?? TimeSpan.FromSeconds(10) };
    }
    private static string Id(string id)
    {
      if (!Regex.IsMatch(id,"^[a-z]+_[a-f0-9]{32}$"))
        throw new ArgumentException("Invalid resource ID");
      return Uri.EscapeDataString(id);
    }
    public async Task<JsonNode?> RequestAsync(string method,string path,object? body = null,CancellationToken ct = default)
    {
      using var req = new HttpRequestMessage(new HttpMethod(method),endpoint + path);
      req.Headers.Authorization = auth;req.Headers.UserAgent.ParseAdd("brateno-server-dotnet/1.0.0");
      if (body != null)
        req.Content = new StringContent(JsonSerializer.Serialize(body,new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }),Encoding.UTF8,"application/json");
      using var res = await http.SendAsync(req,ct);
      var text = await res.Content.ReadAsStringAsync(ct);
      JsonNode? data;
      try { data = text.Length == 0 ? null : JsonNode.Parse(text); }
      catch (JsonException)
      {
        if (!res.IsSuccessStatusCode)
          throw new BratenoApiException((int)res.StatusCode, "request_failed");
        throw new InvalidOperationException("Invalid BrateNo API response");
      }
      if (!res.IsSuccessStatusCode)
        throw new BratenoApiException((int)res.StatusCode, data is JsonObject ? data["error"]?.ToString() ?? "request_failed" : "request_failed");
      return data;
    }
    public Task<JsonNode?> GetProjectAsync(CancellationToken ct = default) => RequestAsync("GET","/v1/project",null,ct);
    public Task<JsonNode?> CreateMeetingAsync(object body,CancellationToken ct = default) => RequestAsync("POST","/v1/project/meetings",body,ct);
    public Task<JsonNode?> ListMeetingsAsync(string after = "",CancellationToken ct = default) => RequestAsync("GET","/v1/project/meetings?after=" + Uri.EscapeDataString(after),null,ct);
    public Task<JsonNode?> GetMeetingAsync(string id,CancellationToken ct = default) => RequestAsync("GET","/v1/project/meetings/" + Id(id),null,ct);
    public Task<JsonNode?> UpdateMeetingAsync(string id,object body,CancellationToken ct = default) => RequestAsync("PUT","/v1/project/meetings/" + Id(id),body,ct);
    public Task<JsonNode?> StartMeetingAsync(string id,long revision,CancellationToken ct = default) => RequestAsync("POST","/v1/project/meetings/" + Id(id) + "/start",new { revision },ct);
    public Task<JsonNode?> CancelMeetingAsync(string id,long revision,CancellationToken ct = default) => RequestAsync("POST","/v1/project/meetings/" + Id(id) + "/cancel",new { revision },ct);
    public Task<JsonNode?> EndMeetingAsync(string id,CancellationToken ct = default) => RequestAsync("POST","/v1/project/meetings/" + Id(id) + "/end",new { },ct);
    public Task<JsonNode?> IssueMeetingJoinTokenAsync(string id,object body,CancellationToken ct = default) => RequestAsync("POST","/v1/project/meetings/" + Id(id) + "/join-tokens",body,ct);
    public Task<JsonNode?> GetMeetingIngressNodesAsync(string id,CancellationToken ct = default) => RequestAsync("GET","/v1/project/meetings/" + Id(id) + "/ingress-nodes",null,ct);
    public Task<JsonNode?> CreateMeetingInvitationAsync(string id,object body,CancellationToken ct = default) => RequestAsync("POST","/v1/project/meetings/" + Id(id) + "/invitations",body,ct);
    public Task<JsonNode?> RevokeMeetingInvitationAsync(string id,string invitation,CancellationToken ct = default) => RequestAsync("DELETE","/v1/project/meetings/" + Id(id) + "/invitations/" + Id(invitation),null,ct);
    public Task<JsonNode?> IssueJoinTokenAsync(object body,CancellationToken ct = default) => RequestAsync("POST","/v1/project/join-tokens",body,ct);
    public Task<JsonNode?> ReserveIngressAsync(object body,CancellationToken ct = default) => RequestAsync("POST","/v1/project/ingress-join-tokens",body,ct);
    public Task<JsonNode?> GetIngressNodesAsync(CancellationToken ct = default) => RequestAsync("GET","/v1/project/ingress-nodes",null,ct);
    public Task<JsonNode?> CreateCrossMediaSessionAsync(object body,CancellationToken ct = default) => RequestAsync("POST","/v1/project/cross-media/sessions",body,ct);
    public Task<JsonNode?> IssueCrossMediaTokenAsync(string id,object body,CancellationToken ct = default) => RequestAsync("POST","/v1/project/cross-media/sessions/" + Id(id) + "/join-tokens",body,ct);
    public Task<JsonNode?> EndCrossMediaSessionAsync(string id,CancellationToken ct = default) => RequestAsync("POST","/v1/project/cross-media/sessions/" + Id(id) + "/end",new { },ct);
    public Task<JsonNode?> CreateWebhookAsync(object body,CancellationToken ct = default) => RequestAsync("POST","/v1/project/webhooks",body,ct);
    public static bool VerifyWebhook(string secret,IEnumerable<KeyValuePair<string,IEnumerable<string>>> headers,byte[] body,DateTimeOffset now)
    {
      var values = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
      foreach (var h in headers)
      {
        var v = h.Value.ToArray();
        if (v.Length != 1 || !values.TryAdd(h.Key,v[0]))
          return false;
      }
      string Get(string n) => values.GetValueOrDefault(n,"");
      var timestamp = Get("Brateno-Timestamp");var id = Get("Brateno-Webhook-Id");var delivery = Get("Brateno-Delivery-Id");
      if (secret.Length < 32 || secret.Length > 128 || body.Length > 524288 || !Regex.IsMatch(id,"\\Awhe_[a-f0-9]{32}\\z") || !Regex.IsMatch(delivery,"\\Awhd_[a-f0-9]{32}\\z") ||
        !Regex.IsMatch(timestamp,"\\A(0|[1-9][0-9]*)\\z") || !long.TryParse(timestamp,out var parsed) || parsed < now.ToUnixTimeSeconds() - 300 || parsed > now.ToUnixTimeSeconds() + 300)
        return false;
      var prefix = Encoding.UTF8.GetBytes($"v1.{timestamp}.{delivery}.{id}.");
      var signed = new byte[prefix.Length + body.Length];prefix.CopyTo(signed,0);body.CopyTo(signed,prefix.Length);
      var expected = "v1=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),signed)).ToLowerInvariant();
      return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected),Encoding.UTF8.GetBytes(Get("Brateno-Signature")));
    }
    public void Dispose() => http.Dispose();
  }
}
