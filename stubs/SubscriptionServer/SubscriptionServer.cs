// Stand-in for the vendor's subscription web service (sign-in and billing are not rebuilt).
// Accounts are given at start; tokens are random and kept in memory. Every subscription answers
// unpaid, and the license call always refuses, as no license server is here.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Stubs
{
    /// <summary>
    /// In-process subscription web service on the framework's own web server.
    /// </summary>
    public sealed class SubscriptionServer : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, Account> _tokens = new();

        private SubscriptionServer(string url, IEnumerable<string> accounts)
        {
            foreach (var entry in accounts)
            {
                var parts = entry.Split(':', 2);
                if (parts.Length != 2)
                    throw new ArgumentException($"Account must be email:password, got '{entry}'");
                _accounts[parts[0]] = new Account(_accounts.Count + 1, parts[0], parts[1]);
            }

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            _app = builder.Build();
            _app.Urls.Add(url);

            _app.MapPost("/api/subscription/authenticate", (LoginRequest login) =>
            {
                if (!_accounts.TryGetValue(login.Email ?? string.Empty, out var account) || account.Password != login.Password)
                    return Results.Unauthorized();
                var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                _tokens[token] = account;
                return Results.Ok(new
                {
                    token,
                    expiresAt = DateTime.UtcNow.AddDays(30),
                    user = new { id = account.Id, email = account.Email, username = account.Email.Split('@')[0] },
                    subscription = account.Subscription()
                });
            });

            _app.MapGet("/api/subscription/check", (HttpRequest request) =>
                FindAccount(request) is { } account ? Results.Ok(account.Subscription()) : Results.Unauthorized());

            _app.MapPost("/api/subscription/license", (HttpRequest request) =>
                FindAccount(request) is null ? Results.Unauthorized() : Results.StatusCode(StatusCodes.Status403Forbidden));
        }

        /// <summary>
        /// Starts a server on the given address (port 0 picks a free one) with "email:password" accounts.
        /// </summary>
        public static async Task<SubscriptionServer> StartAsync(string url, IEnumerable<string> accounts)
        {
            var server = new SubscriptionServer(url, accounts);
            await server._app.StartAsync();
            return server;
        }

        /// <summary>The address the server listens on.</summary>
        public string Url => _app.Urls.First();

        /// <summary>
        /// Marks an account's subscription as paid for 30 days. Only tests call this.
        /// </summary>
        public void MarkSubscriptionActive(string email) => _accounts[email].PeriodEnd = DateTime.UtcNow.AddDays(30);

        /// <summary>Waits until the server is stopped.</summary>
        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        /// <inheritdoc />
        public ValueTask DisposeAsync() => _app.DisposeAsync();

        private Account? FindAccount(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && _tokens.TryGetValue(header["Bearer ".Length..], out var account) ? account : null;
        }

        private sealed record LoginRequest(string? Email, string? Password);

        private sealed class Account(int id, string email, string password)
        {
            public int Id => id;
            public string Email => email;
            public string Password => password;
            public DateTime? PeriodEnd { get; set; }

            public object Subscription()
            {
                var now = DateTime.UtcNow;
                return new
                {
                    isActive = PeriodEnd > now,
                    status = PeriodEnd > now ? "active" : "none",
                    currentPeriodEnd = PeriodEnd,
                    daysRemaining = PeriodEnd is { } end ? (int?)(end - now).Days : null,
                    cancelAtPeriodEnd = false
                };
            }
        }
    }
}
