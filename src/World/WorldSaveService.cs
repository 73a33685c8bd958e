using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorreTor.Social;
using UnityEngine;

namespace TorreTor.World
{
    /// <summary>
    /// Local world storage: each world is persistentDataPath/TorreTor/Worlds/&lt;id&gt;.json, with its
    /// thumbnail beside it as &lt;id&gt;.png. Each call reads the files again, except that List
    /// keeps what it parsed while a file is unchanged.
    /// </summary>
    public sealed class WorldSaveService
    {
        // The Worlds panel lists the saves on every GUI pass, and a world with a starter lawn is
        // megabytes of JSON: parsing them all each time would stall every frame.
        private readonly Dictionary<string, ((DateTime, long) file, WorldData world)> listed = new Dictionary<string, ((DateTime, long), WorldData)>();

        private static string Folder => Path.Combine(Application.persistentDataPath, "TorreTor", "Worlds");

        private static string PathOf(string id, string extension) => Path.Combine(Folder, id + extension);

        public void Save(string id, string worldName, string description, string category, string creator, float worldWidth, float worldDepth, Vector3 groundCenter, GroundStyle groundStyle, WorldVisibility visibility, List<BuildPiece> pieces, List<GameLogicNode> logicNodes, Vector3 cameraFocus, float yaw, float pitch, float distance, EnvironmentSettings environment, ApplicationIdentity identity)
        {
            // Built as CaptureWorldData builds a snapshot, so a saved world reopens like an undo
            // step restores one. A world keeps the owner it has; the saving identity becomes the
            // owner only of a world that has none, and no identity leaves it unowned.
            WorldData saved = Load(id);
            bool owned = !string.IsNullOrEmpty(saved?.ownerIdentityId);
            WorldData data = new WorldData { id = id, worldName = worldName, description = description, category = category, creator = creator ?? "", worldWidth = worldWidth, worldDepth = worldDepth, groundCenter = groundCenter, groundStyle = groundStyle, visibility = visibility, savedAt = DateTime.UtcNow.ToString("O"), cameraFocus = cameraFocus, cameraYaw = yaw, cameraPitch = pitch, cameraDistance = distance, environment = environment?.Clone(), ownerIdentityId = owned ? saved.ownerIdentityId : identity?.identityId, ownerProvider = owned ? saved.ownerProvider : identity?.provider };
            foreach (BuildPiece piece in pieces.Where(piece => piece != null)) data.pieces.Add(piece.Capture());
            foreach (GameLogicNode node in logicNodes) data.logicNodes.Add(node.Clone());
            Write(id, ".json", path => File.WriteAllText(path, JsonUtility.ToJson(data, true)));
        }

        /// <summary>
        /// Null for an unknown id; an unreadable file is logged and also gives null.
        /// </summary>
        public WorldData Load(string id)
        {
            try { return File.Exists(PathOf(id, ".json")) ? JsonUtility.FromJson<WorldData>(File.ReadAllText(PathOf(id, ".json"))) : null; }
            catch (Exception exception) { Debug.LogWarning("Could not load world " + id + ": " + exception.Message); return null; }
        }

        /// <summary>
        /// Newest save first, so Load() opens the latest world. Without an identity every world;
        /// with one, the worlds it may open: its own, unowned ones and public ones.
        /// </summary>
        public List<WorldData> List(ApplicationIdentity identity = null)
        {
            if (!Directory.Exists(Folder)) return new List<WorldData>();
            return Directory.GetFiles(Folder, "*.json").Select(Listed)
                .Where(world => world != null && (identity == null || Owns(world, identity) || world.visibility == WorldVisibility.Public))
                .OrderByDescending(world => world.savedAt, StringComparer.Ordinal).ToList();
        }

        private WorldData Listed(string path)
        {
            FileInfo info = new FileInfo(path);
            (DateTime, long) file = (info.LastWriteTimeUtc, info.Length);
            if (!listed.TryGetValue(path, out var entry) || entry.file != file) listed[path] = entry = (file, Load(Path.GetFileNameWithoutExtension(path)));
            return entry.world;
        }

        /// <summary>
        /// False, deleting nothing, when another identity owns the world or there is no such world.
        /// </summary>
        public bool Delete(string id, ApplicationIdentity identity)
        {
            WorldData world = Load(id);
            if (world == null || !Owns(world, identity)) return false;
            File.Delete(PathOf(id, ".json"));
            File.Delete(PathOf(id, ".png"));
            return true;
        }

        public void SaveThumbnail(string id, byte[] png) => Write(id, ".png", path => File.WriteAllBytes(path, png));

        /// <summary>
        /// Null when the world has no thumbnail or it is not a readable image.
        /// </summary>
        public Texture2D LoadThumbnail(string id)
        {
            if (!File.Exists(PathOf(id, ".png"))) return null;
            Texture2D texture = new Texture2D(2, 2) { name = id + " Thumbnail" };
            // LoadImage resizes the texture to the stored image.
            return texture.LoadImage(File.ReadAllBytes(PathOf(id, ".png"))) ? texture : null;
        }

        /// <summary>
        /// A world saved without an identity belongs to nobody, so anyone may delete it.
        /// </summary>
        private static bool Owns(WorldData world, ApplicationIdentity identity) => string.IsNullOrEmpty(world.ownerIdentityId) || world.ownerIdentityId == identity?.identityId;

        /// <summary>
        /// As for avatar looks, write failures are only logged; callers get no signal.
        /// </summary>
        private static void Write(string id, string extension, Action<string> write)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                write(PathOf(id, extension));
            }
            catch (Exception exception) { Debug.LogWarning("Could not save world " + id + ": " + exception.Message); }
        }
    }
}
