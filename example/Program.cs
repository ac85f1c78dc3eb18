// Example caller: plays the application's part, handing in its own device identifier and
// configuration. Usage: dotnet run --project example -- SERVER_URL [EMAIL PASSWORD]
using Licensing.Interfaces;
using Licensing.Models;
using Licensing.Services;

if (args.Length == 0)
{
    Console.WriteLine("Usage: Example SERVER_URL [EMAIL PASSWORD]");
    return;
}

var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LicensingExample");
Directory.CreateDirectory(dataDir);

var config = new LicenseConfiguration
{
    ProductId = "example-app",
    // Public half only; the private half was never kept.
    PublicKey = "<RSAKeyValue><Modulus>i+F+jj4kXSwnNF2yM1VQwA3ktRbobmi3hmUR0yZkGPYfJNjsxHDP0Xo2BMvpvKcfEfbJ31b2bP70cRQBhZ3/aRYWWSrAxCTsJIX9pgbq5Hz1zn+YxTWurYEwtLauDB48YqhuXPTwKrp48o1E4VZOZFhJb2bZIBTEakGAH/SMJ4xPxEWSORzl0ZsW0okzsEVN9zGRqqM1PEnhX16fYTP6ULqwzimi5YLdKYUsohYYieCEeQIsJ3wAdA+ojPRi7AMELj6wrB3j+zYnZMNlm40Pd3h3CqEUtI7LC8p9bFQG5CWyjLGUP1YyXZOinhLOGym7INrXhawmEVU2MlxeZqI5Dw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
    PurchaseUrl = "https://example.com/buy",
    EncryptionSalt = "example-app-salt",
    TrialDays = 14
};

using var subscription = SubscriptionManager.Create(config.ProductId, dataDir, new MachineDevice(), config, args[0]);

if (args.Length >= 3)
{
    var login = await subscription.LoginAsync(args[1], args[2]);
    Console.WriteLine($"Login: {login.Status} {login.ErrorMessage}");
}

Console.WriteLine($"License valid: {await subscription.EnsureLicenseValidAsync()}");
Console.WriteLine($"Logged in: {subscription.IsLoggedIn} {subscription.UserEmail}");
var license = await subscription.LicenseService.GetCurrentLicenseAsync();
Console.WriteLine($"License type: {license.LicenseType}, trial days left: {await subscription.LicenseService.GetTrialDaysRemainingAsync()}");
var status = await subscription.CheckSubscriptionAsync();
Console.WriteLine($"Subscription: {status.Status} (active: {status.IsActive}) {status.ErrorMessage}");

/// <summary>
/// The application's own device identifier: this machine and user.
/// </summary>
internal class MachineDevice : IDeviceIdentifier
{
    public string GetDeviceId() => $"{Environment.MachineName}/{Environment.UserName}";
}
