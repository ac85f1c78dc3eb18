/*
 * Runs SubscriptionManager against an in-process SubscriptionServer that is started on a free
 * loopback port before each test and disposed after it. The tests cover login, checks that rely on
 * credentials saved in DataDir, and results against an address where nothing listens. They also
 * cover wiping the saved login when the server does not know the token or the file is unreadable,
 * and renewal, which this server always refuses, so the trial remains.
 */
using System.Net;
using System.Net.Sockets;
using Licensing.Models;
using Licensing.Services;
using Stubs;
using Xunit;

namespace Licensing.Tests
{
    /// <summary>
    /// xUnit calls InitializeAsync and DisposeAsync around each test, so every test gets its own
    /// server and accounts.
    /// </summary>
    public class SubscriptionManagerTests : TestSetup, IAsyncLifetime
    {
        private const string Email = "demo@example.com";
        private const string Password = "secret";
        private SubscriptionServer _server = null!;

        public async Task InitializeAsync() => _server = await StartServerAsync();

        public async Task DisposeAsync() => await _server.DisposeAsync();

        /// <summary>
        /// Port 0 lets the system pick a free port, and the server's Url reports the one chosen.
        /// </summary>
        private static Task<SubscriptionServer> StartServerAsync() =>
            SubscriptionServer.StartAsync("http://127.0.0.1:0", [$"{Email}:{Password}"]);

        private SubscriptionManager NewManager(string? url = null) =>
            SubscriptionManager.Create("test-app", DataDir, Device, Config(), url ?? _server.Url);

        /// <summary>
        /// Binds a free loopback port and releases it at once, so connections to the returned
        /// address are refused and the manager takes its offline path.
        /// </summary>
        private static string UnreachableUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}";
        }

        /// <summary>
        /// This is the file the manager saves the login to, checked directly for deletion.
        /// </summary>
        private string CredentialsFile => Path.Combine(DataDir, ".subscription.dat");

        [Fact]
        public async Task LoginReportsServerStatusOrError()
        {
            using var manager = NewManager();

            var wrong = await manager.LoginAsync(Email, "wrong");
            // A wrong password gets the server's 401, which becomes this message and leaves the
            // manager logged out.
            Assert.Equal("Email ou mot de passe incorrect", wrong.ErrorMessage);
            Assert.False(manager.IsLoggedIn);

            var status = await manager.LoginAsync(Email, Password);
            Assert.True(status.IsOnlineResult);
            Assert.False(status.IsActive);
            Assert.Equal("none", status.Status);
            Assert.True(manager.IsLoggedIn);
            Assert.Equal(Email, manager.UserEmail);
            // The server derives the username from the part of the email before '@'.
            Assert.Equal("demo", manager.Username);

            using var offline = NewManager(UnreachableUrl());
            // A login that cannot reach the server reports "error", not "offline".
            Assert.Equal("error", (await offline.LoginAsync(Email, Password)).Status);
        }

        [Fact]
        public async Task CheckUsesSavedLogin()
        {
            using (var manager = NewManager())
            {
                // Before any login, the check reports "not_logged_in" without a usable token.
                Assert.Equal("not_logged_in", (await manager.CheckSubscriptionAsync()).Status);
                await manager.LoginAsync(Email, Password);
            }

            // A new manager on the same DataDir loads the saved login and checks online with its
            // token.
            using var restarted = NewManager();
            var status = await restarted.CheckSubscriptionAsync();
            Assert.Equal("none", status.Status);
            Assert.True(status.IsOnlineResult);
            Assert.Equal(Email, restarted.UserEmail);

            using var offline = NewManager(UnreachableUrl());
            // With a saved login but no server, the check falls back to "offline".
            Assert.Equal("offline", (await offline.CheckSubscriptionAsync()).Status);
        }

        [Fact]
        public async Task TokenUnknownToServerWipesSavedLogin()
        {
            using (var manager = NewManager())
                await manager.LoginAsync(Email, Password);

            // A second server never issued this token, so it answers 401. The manager reports
            // "token_expired" and deletes the saved login.
            await using var otherServer = await StartServerAsync();
            using var other = NewManager(otherServer.Url);
            Assert.Equal("token_expired", (await other.CheckSubscriptionAsync()).Status);
            Assert.False(File.Exists(CredentialsFile));
            using var restarted = NewManager();
            Assert.Equal("not_logged_in", (await restarted.CheckSubscriptionAsync()).Status);
        }

        [Fact]
        public async Task RenewalIsRefusedAndTrialStays()
        {
            using var manager = NewManager();
            var trial = await manager.LicenseService.GetCurrentLicenseAsync();
            // Renewal fails both before login and after it, because this server answers the
            // license call with 403.
            Assert.False(await manager.RenewLicenseAsync());

            await manager.LoginAsync(Email, Password);
            Assert.False(await manager.RenewLicenseAsync());

            // A separate service reads the stored license to confirm that the refused renewals
            // left the trial untouched.
            var stored = await new LicenseService(DataDir, Device, Config()).GetCurrentLicenseAsync();
            Assert.Equal(LicenseType.Trial, stored.LicenseType);
            Assert.Equal(trial.ExpirationDate, stored.ExpirationDate);
        }

        [Fact]
        public async Task LogoutForgetsSavedLogin()
        {
            using var manager = NewManager();
            await manager.LoginAsync(Email, Password);

            await manager.LogoutAsync();

            Assert.False(manager.IsLoggedIn);
            Assert.False(File.Exists(CredentialsFile));
            using var restarted = NewManager();
            Assert.Equal("not_logged_in", (await restarted.CheckSubscriptionAsync()).Status);
        }

        [Fact]
        public async Task ActiveSubscriptionWithoutKeyFallsBackToTrial()
        {
            // The subscription is active, but no license key is ever issued, so renewal still
            // fails.
            _server.MarkSubscriptionActive(Email);
            using var manager = NewManager();

            var status = await manager.LoginAsync(Email, Password);
            Assert.True(status.IsActive);
            Assert.Equal("active", status.Status);
            Assert.False(await manager.RenewLicenseAsync());

            // The license is valid only through the trial, not a Pro license.
            Assert.True(await manager.EnsureLicenseValidAsync());
            Assert.False(await manager.LicenseService.HasProLicenseAsync());
        }

        [Fact]
        public async Task CorruptCredentialsFileIsDeleted()
        {
            using (var manager = NewManager())
                await manager.LoginAsync(Email, Password);
            // Overwrites the saved login with bytes the manager cannot read. The test expects it
            // to be treated as logged out and the file removed.
            File.WriteAllBytes(CredentialsFile, new byte[48]);

            using var restarted = NewManager();
            Assert.Equal("not_logged_in", (await restarted.CheckSubscriptionAsync()).Status);
            Assert.False(File.Exists(CredentialsFile));
        }
    }
}
