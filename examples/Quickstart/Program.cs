// Creates, starts, joins and ends a meeting.
using Brateno;

// The key id and secret come only from the environment, while the base URL falls back to a fixed
// address when BRATENO_URL is unset; `using var` disposes the client when the program ends.
using var client = new BratenoClient(Environment.GetEnvironmentVariable("BRATENO_KEY_ID"),Environment.GetEnvironmentVariable("BRATENO_SECRET"),Environment.GetEnvironmentVariable("BRATENO_URL") ?? "https://api.meetingcloud.example");
try
{
  var meeting = await client.CreateMeetingAsync(new { title = args.FirstOrDefault() ?? "Quickstart" });
  Console.WriteLine(meeting);
  var id = (string)meeting!["id"]!;
  // Start receives the revision read from the create response, so it matches unless the meeting
  // changed in between.
  Console.WriteLine(await client.StartMeetingAsync(id,(long)meeting["revision"]!));
  Console.WriteLine(await client.IssueMeetingJoinTokenAsync(id,new { display_name = "Guest" }));
  Console.WriteLine(await client.EndMeetingAsync(id));
}
catch (BratenoApiException e)
{
  // Only BratenoApiException is caught and turned into exit code 1; any other exception
  // propagates.
  Console.WriteLine($"BrateNo API call failed: {e.Status} {e.Code}");
  return 1;
}
return 0;
