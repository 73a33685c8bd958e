using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models;
using Unity.Services.CloudSave.Models.Data.Player;
using Unity.Services.Core;
using TorreTor.World;
using UnityEngine;

namespace TorreTor.Social
{
    /// <summary>
    /// Accounts + public world library, backed by Unity Gaming Services.
    ///
    /// • Accounts: UGS Authentication (username + password).
    ///
    /// • Publishing: each player gets one "Published world" record in UGS Cloud Save.
    ///   The finished design itself is bundled INSIDE that record as JSON (`pub_worldJson`), so
    ///   anyone can browse it and play a published world directly — no internet world file needed.
    ///
    /// All calls degrade gracefully when not signed in or offline.
    /// </summary>
    public static partial class CloudWorldService
    {
        // Keys inside the player's Cloud Save record.
        private const string KeyWorldName  = "pub_worldName";
        private const string KeyCreator    = "pub_creator";
        private const string KeyCategory   = "pub_category";
        private const string KeyDescription = "pub_description";
        private const string KeyPieceCount = "pub_pieceCount";
        private const string KeySavedAt    = "pub_savedAt";
        private const string KeyIsPublic   = "pub_isPublic";   // string "true"/"false" so UGS can filter on it
        private const string KeyWorldJson  = "pub_worldJson";

        public static bool ServicesReady  { get; private set; }
        public static bool IsSignedIn     => ServicesReady && AuthenticationService.Instance.IsSignedIn;
        public static string CloudPlayerId => IsSignedIn ? AuthenticationService.Instance.PlayerId : null;
        /// <summary>
        /// The player id is null when not signed in. PublishWorldAsync rejects a null identity.
        /// </summary>
        public static ApplicationIdentity CurrentIdentity => IdentityFactory.Unity(CloudPlayerId, LastCloudUsername);
        /// <summary>Username of the most recently signed-in cloud account, for display.</summary>
        public static string LastCloudUsername { get; private set; } = "";

        // ── Initialization ────────────────────────────────────────────────────

        /// <summary>Initializes UGS once per app session. Safe to call repeatedly.</summary>
        public static async Task<bool> EnsureInitializedAsync()
        {
            // The flag is only set after a successful init. A failed attempt leaves it false, so a
            // later call retries.
            if (ServicesReady) return true;
            try
            {
                await UnityServices.InitializeAsync();
                ServicesReady = true;
                return true;
            }
            catch (Exception e)
            {
                // The failure is logged and reported as false rather than thrown, so callers can
                // carry on offline.
                Debug.LogWarning("UGS initialization failed — cloud publishing is unavailable this session: " + e.Message);
                return false;
            }
        }

        /// <summary>Usernames: 3-20 chars, letters/digits plus . - @ _ (UGS-allowed subset).</summary>
        public static bool IsValidUsername(string username)
        {
            // The length check runs first so the regex never sees null. For example, "ab" fails at
            // 2 characters and "a.b" passes at 3.
            if (string.IsNullOrEmpty(username) || username.Length < 3 || username.Length > 20) return false;
            return System.Text.RegularExpressions.Regex.IsMatch(username, @"^[A-Za-z0-9._@-]+$");
        }

        // ── Accounts ──────────────────────────────────────────────────────────

        public static async Task<(bool ok, string message)> SignUpAsync(string username, string password)
        {
            if (!await EnsureInitializedAsync()) return (false, "Could not reach Unity Gaming Services. Check your connection and try again.");
            if (!IsValidUsername(username)) return (false, "Username must be 3-20 characters: letters, numbers, and . - @ _ only.");
            // IsValidPassword is checked locally before any network call, so a bad password
            // returns without contacting the service.
            if (!IsValidPassword(password)) return (false, "Password must be 8-30 characters with at least one uppercase letter, one lowercase letter, one number, and one symbol.");
            try
            {
                await AuthenticationService.Instance.SignUpWithUsernamePasswordAsync(username, password);
                // The username is only stored after the service accepts the sign-up. A thrown
                // exception leaves the previous value in place.
                LastCloudUsername = username;
                return (true, "");
            }
            catch (AuthenticationException e) { return (false, e.Message); }
            catch (RequestFailedException e) { return (false, e.Message); }
        }

        public static async Task<(bool ok, string message)> SignInAsync(string username, string password)
        {
            if (!await EnsureInitializedAsync()) return (false, "Could not reach Unity Gaming Services. Check your connection and try again.");
            try
            {
                await AuthenticationService.Instance.SignInWithUsernamePasswordAsync(username, password);
                LastCloudUsername = username;
                return (true, "");
            }
            catch (AuthenticationException e) { return (false, e.Message); }
            catch (RequestFailedException e) { return (false, e.Message); }
        }

        public static void SignOut()
        {
            // The service is only asked to sign out when it is initialized and signed in. The
            // display name is cleared in every case.
            if (ServicesReady && AuthenticationService.Instance.IsSignedIn) AuthenticationService.Instance.SignOut(false);
            LastCloudUsername = "";
        }

        // ── Publishing ────────────────────────────────────────────────────────

        /// <summary>
        /// Publishes the given world — as this player's single public library entry — with the
        /// world data bundled inside UGS Cloud Save so it's playable from the library.
        /// Re-saving overwrites the previously published world rather than creating a second entry.
        /// </summary>
        public static async Task<(bool ok, string message)> PublishWorldAsync(WorldData world, string creatorDisplayName)
        {
            if (!IsSignedIn) return (false, "Sign in to your TorreTor cloud account first.");

            try
            {
                // Permission is checked before the world is stamped with an owner. A refused
                // account leaves the passed world unchanged.
                var identity = CurrentIdentity;
                if (identity == null || !identity.Can(DomainPermission.PublishWorld))
                    return (false, "This account does not have permission to publish worlds.");
                // These owner fields are written into the world object before serialization, so
                // they travel inside the bundled JSON and also stay on the caller's instance.
                world.ownerIdentityId = identity.identityId;
                world.ownerProvider = identity.provider;
                string worldJson = JsonUtility.ToJson(world);

                // UGS Cloud Save caps each record value at 5 MB; leave headroom for the other fields.
                if (System.Text.Encoding.UTF8.GetByteCount(worldJson) > 4_500_000)
                    return (false, "This world is too large to publish to the cloud right now — try removing some pieces first.");

                var data = new Dictionary<string, object>
                {
                    [KeyWorldName]   = Truncate(world.worldName, 120),
                    [KeyCreator]     = Truncate(string.IsNullOrWhiteSpace(creatorDisplayName) ? "Builder" : creatorDisplayName, 120),
                    [KeyCategory]    = Truncate(string.IsNullOrWhiteSpace(world.category) ? "Other" : world.category, 32),
                    [KeyDescription] = Truncate(world.description ?? "", 200),
                    [KeyPieceCount]  = world.pieces?.Count ?? 0,
                    [KeySavedAt]     = DateTime.UtcNow.ToString("O"),
                    [KeyIsPublic]    = "true",
                    [KeyWorldJson]   = worldJson
                };

                // Saving to the public access class lets other players' queries read and filter
                // these keys. Every key is rewritten on each publish, so a republish replaces the
                // old entry and sets it visible again.
                await CloudSaveService.Instance.Data.Player.SaveAsync(data, new SaveOptions(new PublicWriteAccessClassOptions()));
                return (true, "");
            }
            catch (Exception e) { return (false, "Publish failed: " + e.Message); }
        }

        /// <summary>Hides this player's published world from the public library.</summary>
        public static async Task<(bool ok, string message)> UnpublishAsync()
        {
            if (!IsSignedIn) return (false, "Not signed in.");
            try
            {
                // Only the visibility flag is rewritten. The name, metadata and world JSON stay in
                // the record, so the browse filter alone hides the world.
                await CloudSaveService.Instance.Data.Player.SaveAsync(
                    new Dictionary<string, object> { [KeyIsPublic] = "false" },
                    new SaveOptions(new PublicWriteAccessClassOptions()));
                return (true, "");
            }
            catch (Exception e) { return (false, "Could not unpublish: " + e.Message); }
        }

        // ── Browsing ──────────────────────────────────────────────────────────

        /// <summary>Lists public worlds from all players.</summary>
        public static async Task<List<CloudWorldSummary>> BrowsePublicWorldsAsync()
        {
            var results = new List<CloudWorldSummary>();
            // Returns an empty list, never null, when services failed to start or nobody is signed
            // in. Callers can iterate without checks.
            if (!await EnsureInitializedAsync() || !IsSignedIn) return results;

            try
            {
                // Matches the exact string "true" that publish writes. UnpublishAsync's "false"
                // then drops a record without deleting it.
                var filters = new List<FieldFilter>
                {
                    new FieldFilter(KeyIsPublic, "true", FieldFilter.OpOptions.EQ, true)
                };

                // Project every field we need explicitly (including pub_worldJson) so Query never returns just the Id.
                var fields = new HashSet<string>
                {
                    KeyWorldName, KeyCreator, KeyCategory, KeyDescription, KeyPieceCount, KeySavedAt, KeyWorldJson
                };

                // The zero offset and limit are passed as they stand, so result count and paging
                // are left to the service.
                var query = new Query(filters, fields, 0, 0);

                var entries = await CloudSaveService.Instance.Data.Player.QueryAsync(query, new QueryOptions());
                foreach (var entity in entries)
                {
                    // Only the keys listed in the projection can arrive here. Unknown keys fall
                    // through the switch, and absent keys leave the summary field null or zero.
                    var summary = new CloudWorldSummary { playerId = entity.Id };
                    foreach (var item in entity.Data)
                    {
                        switch (item.Key)
                        {
                            case KeyWorldName:   summary.worldName   = item.Value.GetAs<string>(); break;
                            case KeyCreator:     summary.creator     = item.Value.GetAs<string>(); break;
                            case KeyCategory:    summary.category    = item.Value.GetAs<string>(); break;
                            case KeyDescription: summary.description = item.Value.GetAs<string>(); break;
                            // Piece count is saved as an int and read back as an int. Saving it as
                            // a string would break this read.
                            case KeyPieceCount:  summary.pieceCount  = item.Value.GetAs<int>();    break;
                            case KeySavedAt:     summary.savedAt     = item.Value.GetAs<string>(); break;
                            case KeyWorldJson:   summary.worldJson   = item.Value.GetAs<string>(); break;
                        }
                    }

                    // Skip records without a name or bundled world JSON — they can't be played from the library.
                    if (!string.IsNullOrWhiteSpace(summary.worldName) && !string.IsNullOrWhiteSpace(summary.worldJson))
                        results.Add(summary);
                }
            }
            catch (Exception e) { Debug.LogWarning("Could not browse published worlds: " + e.Message); }

            return results;
        }

        private static string Truncate(string value, int max)
        {
            // A null input becomes "", so record values are never null. Truncation cuts by UTF-16
            // code units.
            if (string.IsNullOrEmpty(value)) return value ?? "";
            return value.Length <= max ? value : value.Substring(0, max);
        }
    }
}
