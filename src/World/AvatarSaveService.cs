using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TorreTor.World
{
    [Serializable]
    public sealed class SavedAvatarLook
    {
        public string id;
        public string name = "My Look";
        public AvatarAppearance appearance;
        public string savedAt;
    }

    [Serializable]
    internal sealed class SavedAvatarLookStore
    {
        public List<SavedAvatarLook> looks = new List<SavedAvatarLook>();
    }

    public sealed class AvatarSaveService
    {
        /// <summary>
        /// Resolves to persistentDataPath/TorreTor/avatar_looks.json.
        /// </summary>
        private string PathName => Path.Combine(Application.persistentDataPath, "TorreTor", "avatar_looks.json");
        /// <summary>
        /// Set by the last List when the file exists but could not be read; Persist then leaves it as it is.
        /// </summary>
        private bool storeUnreadable;

        /// <summary>
        /// A missing file, unreadable file or bad JSON gives an empty list. Only a read failure is
        /// logged. Each call reads the file again.
        /// </summary>
        public List<SavedAvatarLook> List()
        {
            storeUnreadable = false;
            try
            {
                if (File.Exists(PathName))
                {
                    SavedAvatarLookStore store = JsonUtility.FromJson<SavedAvatarLookStore>(File.ReadAllText(PathName));
                    if (store?.looks != null) return store.looks;
                }
            }
            catch (Exception exception) { storeUnreadable = true; Debug.LogWarning("Could not load saved avatar looks: " + exception.Message); }
            return new List<SavedAvatarLook>();
        }

        public void Save(string name, AvatarAppearance appearance)
        {
            // If loading fails, the list starts empty and the write below is skipped, so the
            // stored looks are not replaced by only the new look.
            List<SavedAvatarLook> looks = List();
            // The newest look goes first. A blank name becomes "My Look". savedAt is UTC in
            // round-trip "O" format. A null appearance throws here.
            looks.Insert(0, new SavedAvatarLook { id = Guid.NewGuid().ToString("N"), name = string.IsNullOrWhiteSpace(name) ? "My Look" : name.Trim(), appearance = appearance.Clone(), savedAt = DateTime.UtcNow.ToString("O") });
            Persist(looks);
        }

        public void Delete(string id)
        {
            List<SavedAvatarLook> looks = List();
            // An unknown id leaves the list as it was, but the file is still rewritten.
            looks.RemoveAll(look => look.id == id);
            Persist(looks);
        }

        /// <summary>
        /// Write failures are only logged, as is the read failure that skips the write; callers get
        /// no signal.
        /// </summary>
        private void Persist(List<SavedAvatarLook> looks)
        {
            if (storeUnreadable) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                File.WriteAllText(PathName, JsonUtility.ToJson(new SavedAvatarLookStore { looks = looks }, true));
            }
            catch (Exception exception) { Debug.LogWarning("Could not save avatar look: " + exception.Message); }
        }
    }
}
