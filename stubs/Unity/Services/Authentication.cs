// Stand-in for Unity Gaming Services Authentication (Unity.Services.Authentication): username/password accounts kept in the services folder.
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unity.Services.Core;
using UnityEngine.StandIn;

namespace Unity.Services.Authentication
{
    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public sealed class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public bool IsSignedIn => PlayerId != null;
        public string PlayerId { get; private set; }

        /// <summary>A new account is signed in at once, as with the real service.</summary>
        public async Task SignUpWithUsernamePasswordAsync(string username, string password) =>
            PlayerId = await Task.Run(() =>
            {
                // No username or password rules are checked here, unlike the real service, which
                // rejects passwords that lack 8 to 30 characters with upper- and lower-case
                // letters, a digit and a symbol.
                JObject accounts = ServicesFolder.Read("accounts.json");
                string key = username.ToLowerInvariant();
                if (accounts[key] != null) throw new AuthenticationException("Username already exists.");
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                string id = Guid.NewGuid().ToString("N");
                accounts[key] = new JObject { ["playerId"] = id, ["salt"] = Convert.ToBase64String(salt), ["hash"] = Hash(password, salt) };
                ServicesFolder.Write("accounts.json", accounts);
                return id;
            });

        /// <summary>An unknown name and a wrong password get the same answer.</summary>
        public async Task SignInWithUsernamePasswordAsync(string username, string password) =>
            PlayerId = await Task.Run(() =>
            {
                JObject account = ServicesFolder.Read("accounts.json")[username.ToLowerInvariant()] as JObject;
                if (account == null || (string)account["hash"] != Hash(password, Convert.FromBase64String((string)account["salt"])))
                    throw new AuthenticationException("Invalid username or password.");
                return (string)account["playerId"];
            });

        /// <summary>
        /// clearCredentials is ignored here, since no session token is kept.
        /// </summary>
        public void SignOut(bool clearCredentials = false) => PlayerId = null;

        static string Hash(string password, byte[] salt) =>
            Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 10000, HashAlgorithmName.SHA256, 32));
    }
}
