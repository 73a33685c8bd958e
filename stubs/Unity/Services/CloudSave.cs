// Stand-in for Unity Gaming Services Cloud Save (Unity.Services.CloudSave): each player's keys kept as a JSON file in the services folder; queries filter every player's record.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unity.Services.Authentication;
using Unity.Services.CloudSave.Models;
using Unity.Services.CloudSave.Models.Data.Player;
using Unity.Services.Core;
using UnityEngine.StandIn;

namespace Unity.Services.CloudSave
{
    public sealed class CloudSaveService
    {
        public static CloudSaveService Instance { get; } = new CloudSaveService();
        public CloudSaveDataApi Data { get; } = new CloudSaveDataApi();
    }

    public sealed class CloudSaveDataApi
    {
        public PlayerDataService Player { get; } = new PlayerDataService();
    }

    public sealed class PlayerDataService
    {
        /// <summary>Writes the given keys into the signed-in player's record; other keys stay.</summary>
        public async Task SaveAsync(IDictionary<string, object> data, SaveOptions options)
        {
            // The options are ignored here, so every key goes into the one record per player that
            // QueryAsync searches. Cloud Save keeps public data apart from the default, private
            // data.
            string playerId = AuthenticationService.Instance.PlayerId ?? throw new RequestFailedException("The player is not signed in.");
            var values = data.ToDictionary(kv => kv.Key, kv => JToken.FromObject(kv.Value));
            await Task.Run(() =>
            {
                string file = Path.Combine("cloudsave", playerId + ".json");
                JObject record = ServicesFolder.Read(file);
                foreach (var kv in values) record[kv.Key] = kv.Value;
                ServicesFolder.Write(file, record);
            });
        }

        /// <summary>Every player's record that passes all filters, with only the asked keys (the game asks no paging).</summary>
        public async Task<List<EntityData>> QueryAsync(Query query, QueryOptions options)
        {
            if (!AuthenticationService.Instance.IsSignedIn) throw new RequestFailedException("The player is not signed in.");
            return await Task.Run(() =>
            {
                string folder = Path.Combine(ServicesFolder.Path, "cloudsave");
                var found = new List<EntityData>();
                if (!Directory.Exists(folder)) return found;
                foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f))
                {
                    JObject record = ServicesFolder.Read(Path.Combine("cloudsave", Path.GetFileName(file)));
                    // Each filter is tested only for equality, and its Asc is ignored. Offset and
                    // Limit are never applied, unlike Cloud Save, which pages and sorts the
                    // results. Here matches come in file-name order.
                    if (!query.Fields.All(f => JToken.DeepEquals(record[f.Key], JToken.FromObject(f.Value)))) continue;
                    found.Add(new EntityData
                    {
                        Id = Path.GetFileNameWithoutExtension(file),
                        Data = record.Properties().Where(p => query.ReturnKeys == null || query.ReturnKeys.Contains(p.Name))
                            .Select(p => new Item { Key = p.Name, Value = new StoredValue(p.Value) }).ToList()
                    });
                }
                return found;
            });
        }
    }
}

namespace Unity.Services.CloudSave.Models
{
    public sealed class FieldFilter
    {
        /// <summary>Only equality is asked for by the game.</summary>
        public enum OpOptions { EQ }

        public string Key { get; }
        public object Value { get; }
        public OpOptions Op { get; }
        public bool Asc { get; }
        public FieldFilter(string key, object value, OpOptions op, bool asc) { Key = key; Value = value; Op = op; Asc = asc; }
    }

    public sealed class Query
    {
        public List<FieldFilter> Fields { get; }
        public HashSet<string> ReturnKeys { get; }
        public int Offset { get; }
        public int Limit { get; }
        public Query(List<FieldFilter> fields, HashSet<string> returnKeys = null, int offset = 0, int limit = 0) { Fields = fields; ReturnKeys = returnKeys; Offset = offset; Limit = limit; }
    }

    public sealed class EntityData
    {
        public string Id { get; set; }
        public List<Item> Data { get; set; }
    }

    public sealed class Item
    {
        public string Key { get; set; }
        public IDeserializable Value { get; set; }
    }

    public interface IDeserializable
    {
        T GetAs<T>();
    }

    sealed class StoredValue : IDeserializable
    {
        readonly JToken token;
        internal StoredValue(JToken token) => this.token = token;
        public T GetAs<T>() => token.ToObject<T>();
    }
}

namespace Unity.Services.CloudSave.Models.Data.Player
{
    public sealed class PublicWriteAccessClassOptions { }

    /// <summary>The game saves only public data, which is what queries search.</summary>
    public sealed class SaveOptions
    {
        public PublicWriteAccessClassOptions AccessClassOptions { get; }
        public SaveOptions(PublicWriteAccessClassOptions accessClassOptions) => AccessClassOptions = accessClassOptions;
    }

    public sealed class QueryOptions { }
}
