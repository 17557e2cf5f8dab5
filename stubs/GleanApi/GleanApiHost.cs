// Stand-in for the app's backend, in memory on loopback: its API, its website's sign-in pages and
// the translate endpoint. Billing always answers unpaid (every account is Free; only a test's call
// to SetTier changes a plan). The translate endpoint hands its work on to apertium and WordNet
// (see Translator).
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace GleanApi
{
    /// <summary>Builds and runs the stand-in; tests start it in process on a free loopback port.</summary>
    public sealed class GleanApiHost : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly GleanStore _store;

        private GleanApiHost(WebApplication app, GleanStore store, string baseUrl)
        {
            _app = app;
            _store = store;
            BaseUrl = baseUrl;
        }

        /// <summary>The address the server is bound to, e.g. http://127.0.0.1:41234.</summary>
        public string BaseUrl { get; }

        /// <summary>The stand-in's settings; a test may change one while it runs.</summary>
        public IConfiguration Settings => _app.Configuration;

        /// <summary>Runs until stopped; honours --urls and other host arguments.</summary>
        public static async Task RunAsync(string[] args)
        {
            var (app, _) = Build(args, null, quiet: false);
            await app.RunAsync();
        }

        /// <summary>Starts the stand-in; <paramref name="settings"/> override its configuration keys.</summary>
        public static async Task<GleanApiHost> StartAsync(IDictionary<string, string?>? settings = null)
        {
            var (app, store) = Build([], settings, quiet: true);
            app.Urls.Add("http://127.0.0.1:0");
            await app.StartAsync();
            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!;
            return new GleanApiHost(app, store, addresses.Addresses.First());
        }

        /// <summary>Sets an account's plan (no HTTP route does) and pushes it to the account's open event streams.</summary>
        public void SetTier(string email, string tier) => _store.SetTier(email, tier);

        /// <summary>The source texts of the history entries the account has posted, oldest first.</summary>
        public IReadOnlyList<string> HistoryOf(string email) => _store.HistoryOf(email);

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        /// <summary>Maps every route; <paramref name="quiet"/> drops the startup lines, which tests do not need.</summary>
        private static (WebApplication App, GleanStore Store) Build(string[] args, IDictionary<string, string?>? settings, bool quiet)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args });
            builder.Configuration.AddInMemoryCollection(settings ?? new Dictionary<string, string?>());
            builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", quiet ? LogLevel.Warning : LogLevel.Information);
            var app = builder.Build();
            var store = new GleanStore();
            var config = app.Configuration;

            IResult WithUser(HttpRequest request, Func<Account, IResult> handle) =>
                store.UserOf(request.Headers.Authorization) is { } account ? handle(account) : Results.Unauthorized();

            static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

            // Accounts and tokens.
            app.MapPost("/api/auth/logout", (HttpRequest req) => WithUser(req, _ =>
            {
                store.Revoke(req.Headers.Authorization);
                return Results.NoContent();
            }));
            app.MapGet("/api/auth/me", (HttpRequest req) => WithUser(req, a => Results.Json(store.Profile(a))));
            app.MapPatch("/api/auth/me", (HttpRequest req, Rename body) => WithUser(req, a =>
                string.IsNullOrWhiteSpace(body.DisplayName) ? Results.BadRequest() : Results.Json(store.Rename(a, body.DisplayName))));
            app.MapPost("/api/auth/change-password", (HttpRequest req, PasswordChange body) => WithUser(req, a =>
                store.ChangePassword(a, body.CurrentPassword ?? string.Empty, body.NewPassword ?? string.Empty) ? Results.NoContent() : Results.BadRequest()));
            app.MapPost("/api/auth/web-session", (HttpRequest req) => WithUser(req, _ =>
                Results.Json(new { ott = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) })));

            // Browser sign-in: a bare form binds a token to the state the app polls with.
            app.MapGet("/api/auth/google", (string? state) => Pages.SignInForm(state, register: false));
            app.MapGet("/login", (string? state) => Pages.SignInForm(state, register: false));
            app.MapGet("/register", (string? state) => Pages.SignInForm(state, register: true));
            app.MapPost("/login", (HttpRequest req) => SubmitAsync(req, store, register: false));
            app.MapPost("/register", (HttpRequest req) => SubmitAsync(req, store, register: true));
            app.MapGet("/api/auth/callback", (string? state) =>
                Results.Json(new { token = string.IsNullOrEmpty(state) ? null : store.SignInToken(state) }));

            // Plan, usage and billing.
            app.MapGet("/api/subscription", (HttpRequest req) => WithUser(req, a => Results.Json(store.Subscription(a))));
            app.MapGet("/api/subscription/events", (HttpContext ctx) => StreamTierAsync(ctx, store, app.Lifetime.ApplicationStopping));
            app.MapGet("/api/usage", (HttpRequest req) => WithUser(req, a => Results.Json(store.Usage(a, increment: false))));
            app.MapPost("/api/usage/increment", (HttpRequest req) => WithUser(req, a => Results.Json(store.Usage(a, increment: true))));
            app.MapPost("/api/checkout/create-session", (HttpRequest req) => WithUser(req, _ =>
                Results.Json(new { url = Base(req) + "/checkout" })));
            app.MapGet("/checkout", () => Pages.Notice("Checkout", "Billing is a stand-in here: no payment is taken and no plan changes."));

            // Settings, history and updates.
            app.MapGet("/api/config", () =>
            {
                var raw = config["MonetizationEnabled"];
                object value = raw is null ? true : bool.TryParse(raw, out var flag) ? flag : raw;
                return Results.Json(new { monetizationEnabled = value });
            });
            app.MapPost("/api/history", (HttpRequest req, JsonElement body) => WithUser(req, a =>
            {
                if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("sourceText", out var source) || source.ValueKind != JsonValueKind.String)
                {
                    return Results.BadRequest();
                }

                store.AddHistory(a, source.GetString()!);
                return Results.NoContent();
            }));
            app.MapGet("/api/updates/latest", (HttpRequest req) => Results.Json(new
            {
                version = config["LatestVersion"] ?? "1.0.0",
                downloadUrl = config["DownloadUrl"] ?? Base(req) + "/download",
            }));
            app.MapGet("/download", () => Pages.Notice("Download", "Downloads are not part of the stand-in."));

            app.MapGet("/translate_a/single", (HttpRequest req) => Translator.AnswerAsync(req));

            // Any other website page (pricing, account, history, feedback) is only a notice.
            app.MapFallback((HttpRequest req) => req.Path.StartsWithSegments("/api")
                ? Results.NotFound()
                : Pages.Notice("Website page", $"The page {req.Path} is not part of the stand-in."));

            return (app, store);
        }

        /// <summary>Signs in (or registers) from the posted form and binds the token to the state.</summary>
        private static async Task<IResult> SubmitAsync(HttpRequest request, GleanStore store, bool register)
        {
            if (!request.HasFormContentType)
            {
                return Results.BadRequest();
            }

            var form = await request.ReadFormAsync();
            string? state = request.Query["state"];
            var email = form["email"].ToString();
            var password = form["password"].ToString();
            string? token;
            string? error;
            if (register)
            {
                (var result, token) = store.Register(email, password, form["displayName"]);
                error = result.ErrorMessage;
            }
            else
            {
                var result = store.Login(email, password);
                (token, error) = (result.AuthToken, result.ErrorMessage);
            }

            if (token is null)
            {
                return Pages.SignInForm(state, register, email, error);
            }

            if (!string.IsNullOrEmpty(state))
            {
                store.BindSignIn(state, token);
            }

            return Pages.SignedIn(email);
        }

        /// <summary>Server-sent events: a "data: tier:&lt;Tier&gt;" line each time the account's plan changes.</summary>
        private static async Task StreamTierAsync(HttpContext ctx, GleanStore store, CancellationToken stopping)
        {
            var account = store.UserOf(ctx.Request.Headers.Authorization);
            if (account is null)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            var stream = store.OpenTierStream(account);
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
            try
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.Headers.CacheControl = "no-cache";
                await ctx.Response.Body.FlushAsync(stop.Token);
                await foreach (var tier in stream.Reader.ReadAllAsync(stop.Token))
                {
                    await ctx.Response.WriteAsync($"data: tier:{tier}\n\n", stop.Token);
                    await ctx.Response.Body.FlushAsync(stop.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // The client left or the stand-in is stopping.
            }
            finally
            {
                store.CloseTierStream(account, stream);
            }
        }

        private sealed record Rename(string? DisplayName);

        private sealed record PasswordChange(string? CurrentPassword, string? NewPassword);
    }
}
