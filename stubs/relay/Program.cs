// Stand-in for the DokuView relay (the real one is a separate server): keeps sessions, service hosts and portal
// tickets in memory, checks the PIN verifiers, reports status to each side and relays the encrypted stream.
// Its licence endpoints always refuse. Listens where --urls says, by default on http://localhost:5080.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;

DokuView.Relay.RelayServer.Build(args).Run();

namespace DokuView.Relay
{
    public static class RelayServer
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://localhost:5080");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = 64 * 1024 * 1024);
            builder.Services.AddSingleton<Sessions>();
            var app = builder.Build();
            var sessions = app.Services.GetRequiredService<Sessions>();

            app.MapPost("/license/activate", () => Fail(403, "Codice licenza non riconosciuto: attivazione rifiutata."));
            app.MapPost("/license/validate", () => Results.Json(new { valid = false, expiresAt = 0 }));

            app.MapPost("/sessions", (Half half) => sessions.Create(half, null, null));
            app.MapPost("/sessions/{code}/join", (string code, Half half) => sessions.Join(code, half, service: false));
            app.MapPost("/sessions/{code}/status", (string code, Caller caller) => sessions.With(code, caller, session => Results.Json(new
            {
                closed = session.Closed, approved = session.Approved, paired = session.GuestToken is not null,
                peerPublicKey = caller.Role == "host" ? session.GuestKey : session.HostKey,
                peerProof = caller.Role == "host" ? session.GuestProof : session.HostProof,
            })));
            app.MapPost("/sessions/{code}/approve", (string code, Caller caller) => sessions.With(code, caller with { Role = "host" }, session => { session.Approved = true; return Results.Json(new { }); }));
            app.MapPost("/sessions/{code}/close", (string code, Caller caller) => sessions.With(code, caller, session => { session.Close(); return Results.Json(new { }); }));

            // The far side of a service host registers its session under a licence; it registers again after a take-over.
            app.MapPost("/services/register", (Registration host) =>
            {
                var created = sessions.Create(new(host.Code, host.Verifier, host.PublicKey, host.Proof), host.LicenseCode, host.HostId);
                sessions.HostCodes[host.HostId] = host.Code;
                return created;
            });
            app.MapPost("/services/{code}/join", (string code, Half half) => sessions.Join(code, half, service: true));
            app.MapPost("/services/{code}/takeover", (string code, Half half) =>
            {
                if (!sessions.ByCode.TryGetValue(code, out var session) || session.Closed || session.HostId is null) return Fail(404, "Host di servizio non trovato.");
                if (half.Verifier != session.Verifier) return Fail(403, "Codice licenza non valido per questo host.");
                var takeover = Sessions.NewToken();
                sessions.Takeovers[takeover] = session.HostId;
                session.Close();
                return Results.Json(new { takeover });
            });
            app.MapPost("/services/{code}/replacement", (string code, TakeOver request) =>
                !sessions.Takeovers.TryGetValue(request.Takeover, out var host) ? Fail(404, "Presa di controllo sconosciuta.")
                : Results.Json(new { code = sessions.HostCodes[host] is var current && current != code ? current : null }));

            // The portal issues a launch ticket for a service host's code; the program redeems it once.
            app.MapPost("/portal/tickets", (TicketRequest request) =>
            {
                if (!sessions.ByCode.TryGetValue(request.Code, out var session) || session.HostId is null) return Fail(404, "Host di servizio non trovato.");
                var ticket = Sessions.NewToken();
                sessions.Tickets[ticket] = request.Code;
                return Results.Json(new { ticket });
            });
            app.MapPost("/portal/redeem", (TicketRequest request) =>
                request.Ticket is not null && sessions.Tickets.TryRemove(request.Ticket, out var code) && sessions.ByCode.TryGetValue(code, out var session)
                    ? Results.Json(new { code, licenseCode = session.LicenseCode })
                    : Fail(410, "Il collegamento dal portale è scaduto o è già stato usato."));

            app.Use(async (context, next) =>
            {
                var query = context.Request.Query;
                if (context.Request.Path.StartsWithSegments("/stream") && sessions.Live(query["code"], query["role"], query["token"]) is null)
                { context.Response.StatusCode = 403; return; }
                await next();
            });
            app.MapHub<StreamHub>("/stream");
            return app;
        }

        internal static IResult Fail(int status, string error) => Results.Json(new { error }, statusCode: status);
    }

    public sealed record Half(string Code, string Verifier, string PublicKey, string Proof);
    public sealed record Caller(string Role, string Token);
    public sealed record Registration(string HostId, string LicenseCode, string Code, string Verifier, string PublicKey, string Proof);
    public sealed record TakeOver(string Takeover);
    public sealed record TicketRequest(string Code, string? Ticket);

    public sealed class Session(Half host, string? licenseCode, string? hostId)
    {
        public string Code { get; } = host.Code;
        public string HostToken { get; } = Sessions.NewToken();
        public string Verifier { get; } = host.Verifier;
        public string HostKey { get; } = host.PublicKey;
        public string HostProof { get; } = host.Proof;
        public string? LicenseCode { get; } = licenseCode;
        public string? HostId { get; } = hostId;
        public string? GuestToken, GuestKey, GuestProof;
        public bool Approved, Closed;
        public int Sequence;
        public readonly ConcurrentDictionary<string, HubCallerContext> Connections = new();

        public bool Admits(string? role, string? token)
            => token is not null && (role == "host" && token == HostToken || role == "guest" && token == GuestToken);

        public void Close()
        {
            Closed = true;
            foreach (var connection in Connections.Values) connection.Abort();
        }
    }

    public sealed class Sessions
    {
        public readonly ConcurrentDictionary<string, Session> ByCode = new();
        public readonly ConcurrentDictionary<string, string> HostCodes = new(), Takeovers = new(), Tickets = new();

        public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        public IResult Create(Half half, string? licenseCode, string? hostId)
        {
            var session = new Session(half, licenseCode, hostId);
            var added = ByCode.AddOrUpdate(half.Code, session, (_, old) => old.Closed ? session : old);
            return added == session ? Results.Json(new { token = session.HostToken }) : RelayServer.Fail(409, "ID sessione già in uso.");
        }

        public IResult Join(string code, Half guest, bool service)
        {
            if (!ByCode.TryGetValue(code, out var session) || session.Closed || service != session.HostId is not null)
                return RelayServer.Fail(404, service ? "Host di servizio non trovato." : "Sessione non trovata.");
            if (guest.Verifier != session.Verifier) return RelayServer.Fail(403, service ? "Codice licenza non valido per questo host." : "PIN non valido.");
            lock (session)
            {
                if (session.GuestToken is not null)
                    return service ? Results.StatusCode(423) : RelayServer.Fail(409, "La sessione è già collegata a un altro operatore.");
                (session.GuestKey, session.GuestProof, session.GuestToken) = (guest.PublicKey, guest.Proof, NewToken());
            }
            return Results.Json(new { token = session.GuestToken, peerPublicKey = session.HostKey, peerProof = session.HostProof });
        }

        public IResult With(string code, Caller caller, Func<Session, IResult> action)
            => !ByCode.TryGetValue(code, out var session) ? RelayServer.Fail(404, "Sessione non trovata.")
                : !session.Admits(caller.Role, caller.Token) ? RelayServer.Fail(403, "Token di sessione non valido.") : action(session);

        public Session? Live(string? code, string? role, string? token)
            => code is not null && ByCode.TryGetValue(code, out var session) && !session.Closed && session.Admits(role, token) ? session : null;
    }

    /// <summary>Relays each list of encrypted messages to the other side of the session as one numbered batch.</summary>
    public sealed class StreamHub(Sessions sessions) : Hub
    {
        public override async Task OnConnectedAsync()
        {
            var query = Context.GetHttpContext()!.Request.Query;
            string role = query["role"]!;
            var session = sessions.Live(query["code"], role, query["token"]);
            if (session is null) { Context.Abort(); return; }
            session.Connections[Context.ConnectionId] = Context;
            Context.Items["session"] = session;
            await Groups.AddToGroupAsync(Context.ConnectionId, session.Code + ":" + role);
            if (session.Closed) Context.Abort();
        }

        public async Task Send(List<byte[]> messages)
        {
            var session = (Session)Context.Items["session"]!;
            if (session.Closed) { Context.Abort(); return; }
            var other = Context.GetHttpContext()!.Request.Query["role"] == "host" ? "guest" : "host";
            await Clients.Group(session.Code + ":" + other).SendAsync("Receive", new { sequence = Interlocked.Increment(ref session.Sequence), messages });
        }

        public override Task OnDisconnectedAsync(Exception? exception)
        {
            if (Context.Items["session"] is Session session) session.Connections.TryRemove(Context.ConnectionId, out _);
            return Task.CompletedTask;
        }
    }
}
