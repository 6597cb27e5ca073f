// The online service stand-in (stubs/OnlineService; the game's online service is not in the repository):
// `dotnet run --project stubs/OnlineService -- --port PORT` serves, on 127.0.0.1:PORT and in memory, the
// routes the client calls; the Player reaches it with `-cc-online-origin http://127.0.0.1:PORT/`.
// Every call runs under one lock: the identity and party state, and every room's match host, are
// touched by one thread at a time.
using System;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace QuariRen.OnlineService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port") int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out port);
            if (port <= 0 || port > 65535) { Console.Error.WriteLine("usage: --port PORT"); return 2; }

            WebApplication app = WebApplication.CreateSlimBuilder().Build();
            var gate = new object();
            var identity = new Identity();
            var progress = new Progress();
            var party = new Party(progress);
            var play = new Play(gate, party, progress);
            identity.Deleted = account => { party.Leave(account.Owner); progress.Forget(account.Owner); };

            app.MapPost("/v1/accounts", (Credentials body) => { lock (gate) return identity.Register(body); });
            app.MapPost("/v1/sessions", (Credentials body) => { lock (gate) return identity.Login(body); });
            app.MapPost("/v1/sessions/refresh", (RefreshBody body) => { lock (gate) return identity.Refresh(body); });
            app.MapPost("/v1/sessions/logout", (HttpRequest request) => { lock (gate) return identity.Logout(request); });
            app.MapPost("/v1/recovery/redeem", (RecoveryBody body) => { lock (gate) return identity.Recover(body); });
            app.MapPost("/v1/account/delete", (HttpRequest request, DeleteBody body) => { lock (gate) return identity.Delete(request, body); });

            // The room routes take the bearer's account; without a current one the answer is 401.
            RouteGroupBuilder matches = app.MapGroup("/v1/matches");
            matches.MapPost("/rooms", (HttpRequest request, ModeBody body) => Signed(request, a => party.Create(a, body)));
            matches.MapPost("/rooms/join", (HttpRequest request, InviteBody body) => Signed(request, a => party.Join(a, body)));
            matches.MapGet("/room", (HttpRequest request) => Signed(request, party.Get));
            matches.MapPost("/room/ready", (HttpRequest request, ReadyBody body) => Signed(request, a => party.Ready(a, body)));
            matches.MapPost("/room/start", (HttpRequest request) => Signed(request, party.Start));
            matches.MapPost("/room/leave", (HttpRequest request) => Signed(request, party.Leave));
            matches.MapPost("/room/ticket", (HttpRequest request) => Signed(request, party.Ticket));
            app.MapGet("/v1/profile", (HttpRequest request) => Signed(request, progress.Profile));
            app.MapGet("/v1/leaderboard", (HttpRequest request) => Signed(request, a => progress.Leaderboard(request)));
            app.UseWebSockets();
            app.Map("/v1/play", play.Accept);

            IResult Signed(HttpRequest request, Func<Account, IResult> call)
            {
                lock (gate)
                {
                    Account account = identity.Authorized(request);
                    return account == null ? Results.StatusCode(401) : call(account);
                }
            }

            app.Run("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));
            return 0;
        }
    }
}
