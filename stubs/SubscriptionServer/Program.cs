// Stand-in for the vendor's subscription web service: a plain sign-in and billing stand-in that
// serves the three calls SubscriptionManager makes. It never issues a license key, and every
// subscription it reports is unpaid.
// Usage: dotnet run --project stubs/SubscriptionServer -- --urls http://127.0.0.1:5080 --account email:password [--account ...]
using Stubs;

var url = "http://127.0.0.1:5080";
var accounts = new List<string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--urls")
        url = args[i + 1];
    else if (args[i] == "--account")
        accounts.Add(args[i + 1]);
}

await using var server = await SubscriptionServer.StartAsync(url, accounts);
Console.WriteLine($"Subscription stand-in listening on {server.Url}");
await server.WaitForShutdownAsync();
