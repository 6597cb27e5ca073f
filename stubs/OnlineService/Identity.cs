// Part of the online service stand-in (stubs/OnlineService; the game's online service is not in the
// repository), written from the client's calls (Platform's IdentityAdapter): accounts with PBKDF2-hashed
// passwords, sessions of random access and refresh tokens with real expiries, one-use recovery codes.
// Every call runs under the service's one lock.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace QuariRen.OnlineService
{
    public sealed class Account
    {
        public string Id, Name;
        public long Owner, Generation = 1;
        public byte[] Salt, Hash;
        public List<byte[]> RecoveryHashes = new List<byte[]>();
    }

    sealed class Session
    {
        public Account Account;
        public string Access, Refresh;
        public DateTimeOffset AccessExpires, RefreshExpires;
    }

    public sealed record Credentials(string Username, string Password);
    public sealed record RefreshBody(string RefreshToken);
    public sealed record RecoveryBody(string Username, string RecoveryCode, string NewPassword);
    public sealed record DeleteBody(string Password);

    public sealed class Identity
    {
        // The client clamps to 15 minutes and 7 days and refuses more than 5 s beyond them.
        static readonly TimeSpan AccessLife = TimeSpan.FromMinutes(15), RefreshLife = TimeSpan.FromDays(7);
        const int Iterations = 100000;

        readonly Dictionary<string, Account> byName = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Session> byAccess = new Dictionary<string, Session>(StringComparer.Ordinal);
        readonly Dictionary<string, Session> byRefresh = new Dictionary<string, Session>(StringComparer.Ordinal);
        long lastOwner;

        /// <summary>Raised as an account goes, so its room place goes with it.</summary>
        public Action<Account> Deleted;

        public IResult Register(Credentials body)
        {
            if (body == null || !ValidName(body.Username) || !ValidPassword(body.Password)) return Results.StatusCode(400);
            if (byName.ContainsKey(body.Username)) return Results.StatusCode(409);
            var account = new Account { Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), Owner = ++lastOwner, Name = body.Username };
            SetPassword(account, body.Password);
            var codes = new string[4];
            for (int i = 0; i < codes.Length; i++) { codes[i] = Token(); account.RecoveryHashes.Add(SHA256.HashData(Encoding.ASCII.GetBytes(codes[i]))); }
            byName.Add(account.Name, account);
            return Results.Json(new { session = Open(account), recoveryCodes = codes }, statusCode: 201);
        }

        public IResult Login(Credentials body)
        {
            if (body == null || body.Username == null || body.Password == null) return Results.StatusCode(400);
            Account account;
            if (!byName.TryGetValue(body.Username, out account) || !Verify(account, body.Password)) return Results.StatusCode(401);
            return Results.Json(Open(account));
        }

        /// <summary>A refresh token is used once: the reply is a new session of the same account.</summary>
        public IResult Refresh(RefreshBody body)
        {
            Session old;
            if (body == null || body.RefreshToken == null || !byRefresh.TryGetValue(body.RefreshToken, out old)) return Results.StatusCode(401);
            Close(old);
            if (DateTimeOffset.UtcNow >= old.RefreshExpires) return Results.StatusCode(401);
            return Results.Json(Open(old.Account));
        }

        public IResult Logout(HttpRequest request)
        {
            Session session = Bearer(request);
            if (session == null) return Results.StatusCode(401);
            Close(session);
            return Results.NoContent();
        }

        /// <summary>A recovery code sets a new password once; the account's sessions end.</summary>
        public IResult Recover(RecoveryBody body)
        {
            if (body == null || body.Username == null || body.RecoveryCode == null || !ValidPassword(body.NewPassword)) return Results.StatusCode(400);
            Account account;
            if (!byName.TryGetValue(body.Username, out account)) return Results.StatusCode(401);
            byte[] hash = SHA256.HashData(Encoding.ASCII.GetBytes(body.RecoveryCode));
            int index = account.RecoveryHashes.FindIndex(h => CryptographicOperations.FixedTimeEquals(h, hash));
            if (index < 0) return Results.StatusCode(401);
            account.RecoveryHashes.RemoveAt(index);
            SetPassword(account, body.NewPassword);
            CloseAll(account);
            account.Generation++;
            return Results.NoContent();
        }

        public IResult Delete(HttpRequest request, DeleteBody body)
        {
            Session session = Bearer(request);
            if (session == null || body == null || body.Password == null || !Verify(session.Account, body.Password)) return Results.StatusCode(401);
            CloseAll(session.Account);
            byName.Remove(session.Account.Name);
            Deleted?.Invoke(session.Account);
            return Results.NoContent();
        }

        /// <summary>The account of the request's current access token, or null.</summary>
        public Account Authorized(HttpRequest request) { return Bearer(request)?.Account; }

        Session Bearer(HttpRequest request)
        {
            string header = request.Headers.Authorization;
            Session session;
            if (header == null || !header.StartsWith("Bearer ", StringComparison.Ordinal) ||
                !byAccess.TryGetValue(header.Substring(7), out session) || DateTimeOffset.UtcNow >= session.AccessExpires) return null;
            return session;
        }

        object Open(Account account)
        {
            // Whole seconds, so the expiry written is the one kept.
            DateTimeOffset now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var session = new Session { Account = account, Access = Token(), Refresh = Token(), AccessExpires = now + AccessLife, RefreshExpires = now + RefreshLife };
            byAccess.Add(session.Access, session);
            byRefresh.Add(session.Refresh, session);
            return new
            {
                account = new { accountId = account.Id, ownerId = account.Owner, username = account.Name, generation = account.Generation },
                accessToken = session.Access, refreshToken = session.Refresh,
                accessExpiresAt = Time(session.AccessExpires), refreshExpiresAt = Time(session.RefreshExpires)
            };
        }

        void Close(Session session) { byAccess.Remove(session.Access); byRefresh.Remove(session.Refresh); }

        void CloseAll(Account account)
        {
            foreach (Session session in new List<Session>(byAccess.Values)) if (session.Account == account) Close(session);
        }

        static void SetPassword(Account account, string password)
        {
            account.Salt = RandomNumberGenerator.GetBytes(16);
            account.Hash = Rfc2898DeriveBytes.Pbkdf2(password, account.Salt, Iterations, HashAlgorithmName.SHA256, 32);
        }

        static bool Verify(Account account, string password)
        {
            return CryptographicOperations.FixedTimeEquals(account.Hash, Rfc2898DeriveBytes.Pbkdf2(password, account.Salt, Iterations, HashAlgorithmName.SHA256, 32));
        }

        /// <summary>43 characters: 32 random bytes in unpadded base64url.</summary>
        public static string Token() { return Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)); }

        public static string Time(DateTimeOffset value) { return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }

        /// <summary>The client's one rule for a name: 3-24 ASCII letters, digits or '_'.</summary>
        static bool ValidName(string value)
        {
            if (value == null || value.Length < 3 || value.Length > 24) return false;
            foreach (char c in value) if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_')) return false;
            return true;
        }

        static bool ValidPassword(string value) { return value != null && value.Length >= 6 && value.Length <= 128; }
    }
}
