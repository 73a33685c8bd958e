/*
 * Keeps player accounts in one JSON file under the persistent data path and checks sign-in,
 * sign-up, password recovery, bans and soft deletes against an in-memory dictionary keyed by
 * username regardless of case. The constructor loads the file, adds two seeded accounts when they
 * are absent, fills in missing ids and creation times, then writes the file back. Each later
 * change calls Save, and sign-up and password reset undo their in-memory change when the write
 * fails. Passwords and security answers are stored as salted PBKDF2 strings; older plain SHA-256
 * values still verify and are replaced when a sign-in or reset succeeds. IdentityFactory turns the
 * signed-in account, or a Unity player id, into an ApplicationIdentity carrying its permissions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace TorreTor.Social
{
    [Serializable] public sealed class ApplicationIdentity
    {
        public string identityId;
        public string provider;
        public string providerSubject;
        public string displayName;
        public List<DomainPermission> permissions = new();
        /// <summary>
        /// A null permission list means no permission rather than an exception.
        /// </summary>
        public bool Can(DomainPermission permission) => permissions != null && permissions.Contains(permission);
    }

    public static class IdentityFactory
    {
        public static ApplicationIdentity Local(PlayerAccount account)
        {
            // Returns null for no account, so CurrentIdentity is null while nobody is signed in.
            if (account == null) return null;
            // A blank id is written back into the account, so later calls for the same account
            // return the same identityId; nothing is saved here.
            if (string.IsNullOrWhiteSpace(account.accountId)) account.accountId = Guid.NewGuid().ToString("N");
            var perms = new List<DomainPermission>
            {
                DomainPermission.Build,
                DomainPermission.PublishWorld,
            };
            // Every local account gets Build and PublishWorld, and only admin accounts also get
            // Moderate.
            if (account.isAdmin) perms.Add(DomainPermission.Moderate);
            return new ApplicationIdentity
            {
                identityId = account.accountId,
                provider = "local",
                providerSubject = account.username,
                displayName = string.IsNullOrWhiteSpace(account.displayName) ? account.username : account.displayName,
                permissions = perms,
            };
        }

        /// <summary>
        /// A blank player id gives null, and a blank name falls back to "Builder". The "unity:"
        /// prefix keeps these ids apart in form from the 32-hex-digit ids made for local accounts,
        /// and these identities never get Moderate.
        /// </summary>
        public static ApplicationIdentity Unity(string playerId, string displayName)
            => string.IsNullOrWhiteSpace(playerId) ? null : new ApplicationIdentity
            {
                identityId = "unity:" + playerId,
                provider = "unity-authentication",
                providerSubject = playerId,
                displayName = string.IsNullOrWhiteSpace(displayName) ? "Builder" : displayName,
                permissions = new List<DomainPermission> { DomainPermission.Build, DomainPermission.PublishWorld },
            };
    }

    [Serializable]
    public sealed class PlayerAccount
    {
        public string accountId;
        public string username;
        public string displayName;
        public string email;
        /// <summary>
        /// Either "pbkdf2$iterations$salt$key" with Base64 salt and key, or an older Base64 SHA-256
        /// digest with no prefix.
        /// </summary>
        public string passwordHash;
        public string[] securityQuestions;
        /// <summary>
        /// Matches securityQuestions by index; each entry hashes the answer after trimming and
        /// lower-casing.
        /// </summary>
        public string[] securityAnswerHashes;
        public bool isAdmin;
        /// <summary>
        /// UTC round-trip ("O") strings, like the other time fields.
        /// </summary>
        public string createdAt, lastLoginAt;
        public bool isBanned;
        public string bannedAt;
        public string banReason;
        /// <summary>
        /// A soft delete: the entry stays in the file and its username stays taken.
        /// </summary>
        public bool isDeleted;
        public string deletedAt;
    }
    /// <summary>
    /// JsonUtility needs an object at the root, so the list is wrapped.
    /// </summary>
    [Serializable] sealed class AccountStore { public List<PlayerAccount> accounts = new(); }

        [Serializable]
    public sealed class PlayerNotification
    {
        public string title;
        public string detail;
        public string category;
        public bool read;
        public string createdAt;
    }


    public sealed class LocalAccountService : IAuthenticationProvider
    {
        static string PathName => Path.Combine(Application.persistentDataPath, "TorreTor", "accounts.json");
        public PlayerAccount Current { get; private set; }
        public bool IsAuthenticated => Current != null;
        public ApplicationIdentity CurrentIdentity => IdentityFactory.Local(Current);
        /// <summary>
        /// Keys ignore case, so "builder" and "Builder" are one account; when the file holds both,
        /// the later entry wins.
        /// </summary>
        readonly Dictionary<string, PlayerAccount> accounts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set when the accounts file exists but could not be read; Save then leaves it as it is.
        /// </summary>
        bool storeUnreadable;

        public LocalAccountService()
        {
            // A missing, unreadable or malformed file leaves the dictionary empty instead of
            // failing construction; the seeded accounts below are then recreated. A file that
            // exists but cannot be read is never overwritten, so its accounts are not lost.
            try
            {
                if (File.Exists(PathName))
                {
                    var store = JsonUtility.FromJson<AccountStore>(File.ReadAllText(PathName));
                    if (store?.accounts != null)
                        foreach (var a in store.accounts)
                            if (a != null && !string.IsNullOrWhiteSpace(a.username)) accounts[a.username] = a;
                }

                
            }
            catch { storeUnreadable = true; }
            string now = DateTime.UtcNow.ToString("O");
            // Seeds are added only when no account of that name exists (case ignored), so a stored
            // account of the same name is kept as it is.
            if (!accounts.ContainsKey("Builder")) accounts["Builder"] = new PlayerAccount { username = "Builder", displayName = "Crystal Builder", passwordHash = Hash("play123"), createdAt = now };
            if (!accounts.ContainsKey("KingdomAdmin")) accounts["KingdomAdmin"] = new PlayerAccount { username = "KingdomAdmin", displayName = "Kingdom Administrator", passwordHash = Hash("admin123!"), isAdmin = true, createdAt = now };
            foreach (var account in accounts.Values)
            {
                if (string.IsNullOrWhiteSpace(account.createdAt)) account.createdAt = now;
                if (string.IsNullOrWhiteSpace(account.accountId)) account.accountId = Guid.NewGuid().ToString("N");
            }
            // Writes back the seeds and the filled-in ids; this does nothing when the file was
            // unreadable.
            Save();
        }

        /// <summary>
        /// A new list sorted by username on each call, but its elements are the stored account
        /// objects.
        /// </summary>
        public IReadOnlyList<PlayerAccount> Accounts => accounts.Values.OrderBy(a => a.username, StringComparer.OrdinalIgnoreCase).ToList();
        public int AccountCount => accounts.Count;
        /// <summary>
        /// Banned accounts still count; admins and deleted accounts do not, while AccountCount
        /// counts every entry.
        /// </summary>
        public int UserCount => accounts.Values.Count(a => !a.isAdmin && !a.isDeleted);

        const string HashPrefix = "pbkdf2$";
        const int HashIterations = 100000;

        /// <summary>
        /// A fresh 16-byte salt per call means hashing the same value twice gives different
        /// strings, so compare only through VerifyHash. The result is "pbkdf2$100000$", then 24
        /// Base64 characters of salt, "$", and 44 Base64 characters of key.
        /// </summary>
        static string Hash(string value)
        {
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(value ?? ""), salt, HashIterations, HashAlgorithmName.SHA256);
            return HashPrefix + HashIterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(kdf.GetBytes(32));
        }

        /// <summary>
        /// Unsalted; it is used only to check stored values that lack the prefix.
        /// </summary>
        static string LegacyHash(string value)
        {
            using var sha = SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")));
        }

        static bool IsCurrentHash(string stored) => stored != null && stored.StartsWith(HashPrefix, StringComparison.Ordinal);

        /// <summary>
        /// The iteration count, salt and key length are read from the stored string, so values made
        /// with other counts still verify. Malformed input returns false instead of throwing.
        /// </summary>
        static bool VerifyHash(string value, string stored)
        {
            if (string.IsNullOrEmpty(stored)) return false;
            if (!IsCurrentHash(stored))
                return FixedTimeEquals(Encoding.UTF8.GetBytes(LegacyHash(value)), Encoding.UTF8.GetBytes(stored));
            var parts = stored.Split('$');
            // "pbkdf2$100000$salt$key" splits into four parts, and Base64 never contains '$'.
            if (parts.Length != 4 || !int.TryParse(parts[1], out int iterations) || iterations <= 0) return false;
            try
            {
                byte[] salt = Convert.FromBase64String(parts[2]);
                byte[] expected = Convert.FromBase64String(parts[3]);
                if (expected.Length == 0) return false;
                using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(value ?? ""), salt, iterations, HashAlgorithmName.SHA256);
                return FixedTimeEquals(kdf.GetBytes(expected.Length), expected);
            }
            catch (FormatException) { return false; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// All byte differences are OR-ed together instead of stopping at the first mismatch, so
        /// the time taken does not depend on where they differ; only a length mismatch returns
        /// early.
        /// </summary>
        static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
        bool Save()
        {
            // Says whether the file was written; sign-up, password reset, ban and delete report a
            // failure, while a sign-in keeps going without its last-login time on disk.
            if (storeUnreadable) return false;
            // The whole dictionary is rewritten on every call.
            try { Directory.CreateDirectory(Path.GetDirectoryName(PathName)); File.WriteAllText(PathName, JsonUtility.ToJson(new AccountStore { accounts = new List<PlayerAccount>(accounts.Values) }, true)); return true; }
            catch { return false; }
        }
        public bool Login(string username, string password, out string error)
        {
            // An unknown name and a wrong password give the same message. The password is checked
            // before deleted and banned states, so those states are shown only to someone who
            // knows the password.
            if (!accounts.TryGetValue(username?.Trim() ?? "", out var found) || !VerifyHash(password, found.passwordHash))
            { error = "That username or password does not match."; return false; }
            if (found.isDeleted) { error = "This account has been deleted. Contact an administrator if you think this is a mistake."; return false; }
            if (found.isBanned) { error = "This account is banned" + (string.IsNullOrWhiteSpace(found.banReason) ? "." : ": " + found.banReason); return false; }
            // The plaintext is at hand only here, so a legacy hash is upgraded now and written by
            // the Save below.
            if (!IsCurrentHash(found.passwordHash)) found.passwordHash = Hash(password);
            // Sign-in succeeds even when Save fails.
            found.lastLoginAt = DateTime.UtcNow.ToString("O"); Current = found; Save(); error = ""; return true;
        }
        /// <summary>
        /// The checks run in order, and the first one that fails sets the message.
        /// </summary>
        public bool SignUp(string username, string displayName, string email, string password, string confirm, string[] questions, string[] answers, out string error)
        {
            username = username?.Trim(); displayName = displayName?.Trim(); email = email?.Trim();
            if (string.IsNullOrWhiteSpace(username) || username.Length < 3) { error = "Choose a username with at least 3 characters."; return false; }
            // Case is ignored, and deleted accounts still hold their names.
            if (accounts.ContainsKey(username)) { error = "That username is already being used."; return false; }
            if (string.IsNullOrWhiteSpace(displayName)) { error = "Add the name other players will see."; return false; }

            
            if (!string.IsNullOrWhiteSpace(email))
            {
                
                // A rough check only: "a@b" passes, while "@b" and "a@" fail.
                if (!email.Contains("@") || email.StartsWith("@") || email.EndsWith("@"))
                {
                    error = "Enter a valid email address, or leave it blank.";
                    return false;
                }
            }

            
            // Compared without regard to case; addresses of deleted accounts may be used again.
            if (!string.IsNullOrWhiteSpace(email) && accounts.Values.Any(a =>
                    !a.isDeleted &&
                    string.Equals(a.email, email, StringComparison.OrdinalIgnoreCase)))
            {
                error = "That email address is already being used.";
                return false;
            }
            if (string.IsNullOrEmpty(password) || password.Length < 6) { error = "Use a password with at least 6 characters."; return false; }
            if (password != confirm) { error = "The two passwords do not match."; return false; }
            // Exactly three distinct questions (compared with case), and three answers that are
            // not blank after trimming.
            if (questions == null || answers == null || questions.Length != 3 || answers.Length != 3 || questions.Any(string.IsNullOrWhiteSpace) || questions.Distinct().Count() != 3 || answers.Any(answer => string.IsNullOrWhiteSpace(answer?.Trim())))
            { error = "Choose three different security questions and answer all three."; return false; }

            string now = DateTime.UtcNow.ToString("O");
            Current = new PlayerAccount
            {
                accountId = Guid.NewGuid().ToString("N"),
                username = username,
                displayName = displayName,
                email = email,
                passwordHash = Hash(password),
                securityQuestions = questions.ToArray(),
                securityAnswerHashes = answers.Select(answer => Hash(answer.Trim().ToLowerInvariant())).ToArray(),
                createdAt = now,
                lastLoginAt = now
            };
            accounts[username] = Current;
            // The account is added before Save so that it is written. If the write fails it is
            // removed again and nobody is signed in.
            if (!Save()) { accounts.Remove(username); Current = null; error = "Your account could not be saved. Try again."; return false; }
            error = ""; return true;
        }
        public string[] GetSecurityQuestions(string username, out string error)
        {
            if (!accounts.TryGetValue(username?.Trim() ?? "", out var account)) { error = "Account not found."; return null; }
            if (account.securityQuestions == null || account.securityQuestions.Length != 3) { error = "This older account has no recovery questions. Contact an administrator."; return null; }
            // A copy, so callers cannot change the stored questions.
            error = ""; return account.securityQuestions.ToArray();
        }
        public bool ResetPassword(string username, string[] answers, string password, string confirm, out string error)
        {
            if (!accounts.TryGetValue(username?.Trim() ?? "", out var account)) { error = "Account not found."; return false; }
            if (account.securityAnswerHashes == null || account.securityAnswerHashes.Length != 3) { error = "This account has no security-question recovery configured."; return false; }
            // Answer k is checked against hash k, so answers must come in the order of the
            // questions.
            if (answers == null || answers.Length != 3 || answers.Where((answer, index) => !VerifyHash((answer ?? "").Trim().ToLowerInvariant(), account.securityAnswerHashes[index])).Any())
            { error = "One or more security answers did not match."; return false; }
            if (string.IsNullOrEmpty(password) || password.Length < 6) { error = "Use a password with at least 6 characters."; return false; }
            if (password != confirm) { error = "The two passwords do not match."; return false; }
            // Legacy answer hashes are replaced with new ones built from the answers just
            // verified.
            if (account.securityAnswerHashes.Any(hash => !IsCurrentHash(hash)))
                account.securityAnswerHashes = answers.Select(answer => Hash((answer ?? "").Trim().ToLowerInvariant())).ToArray();
            string previousHash = account.passwordHash;
            account.passwordHash = Hash(password);
            // On a failed write only the password is put back.
            if (!Save()) { account.passwordHash = previousHash; error = "The new password could not be saved. Try again."; return false; }
            error = "Password changed. You can now sign in."; return true;
        }

                public bool SetBan(string username, bool banned, string reason, out string error)
        {
            // Unlike sign-in, the name is not trimmed here; the lookup still ignores case.
            if (!accounts.TryGetValue(username ?? "", out var account)) { error = "Account not found."; return false; }
            if (account.isAdmin) { error = "Administrator accounts cannot be banned here."; return false; }
            if (account.isDeleted) { error = "Deleted accounts cannot be banned."; return false; }
            account.isBanned = banned;
            // Lifting a ban clears its time and reason.
            account.bannedAt = banned ? DateTime.UtcNow.ToString("O") : "";
            account.banReason = banned ? (reason ?? "").Trim() : "";
            // The in-memory change stays in place when the write fails.
            if (!Save()) { error = "Changed for this session only: the accounts file could not be saved."; return false; }
            error = "";
            return true;
        }

        public bool SoftDelete(string username, out string error)
        {
            if (!accounts.TryGetValue(username ?? "", out var account)) { error = "Account not found."; return false; }
            if (account.isAdmin) { error = "Administrator accounts cannot be deleted here."; return false; }
            if (account.isDeleted) { error = "This account is already deleted."; return false; }
            account.isDeleted = true;
            account.deletedAt = DateTime.UtcNow.ToString("O");
            // Any ban is cleared, so the account shows only as deleted.
            account.isBanned = false;
            account.bannedAt = "";
            account.banReason = "";
            if (!Save()) { error = "Changed for this session only: the accounts file could not be saved."; return false; }
            error = "";
            return true;
        }
/// <summary>
/// Only signs out in memory; nothing is written.
/// </summary>
public void Logout() => Current = null;
    }
}
