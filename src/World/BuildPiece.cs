/*
 * A scene component that holds one placed piece's id, shape, texture, collider mode, group, avatar
 * and mesh edit list, and turns that state into a serializable snapshot. Initialize sets every
 * field, resolves the definition from the catalog, names the object and only then calls
 * EnterWorld, so registration handlers see a complete piece. Capture reads the transform and
 * material colour, and copies raw geometry only when the mesh name contains "Editable". Destroying
 * the component calls ExitWorld, the counterpart of the EnterWorld call made in Initialize.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorreTor.World
{
    public sealed class BuildPiece : MonoBehaviour, IWorldObject
    {
        public string Id { get; private set; }
        public BuildShape Shape { get; private set; }
        /// <summary>
        /// Behavior is read only from the resolved definition, so with no definition it is None
        /// whatever behavior was passed to Initialize.
        /// </summary>
        public GameBehavior Behavior => Definition?.behavior ?? GameBehavior.None;
        public string TextureId { get; private set; }
        public string ModelSourcePath { get; private set; }
        public AvatarAppearance Avatar { get; private set; }
        public bool IsChibiAvatar => Avatar != null;
        public string GroupId { get; private set; }
        public ObjectColliderMode ColliderMode { get; private set; }
        public ObjectDefinition Definition { get; private set; }
        /// <summary>
        /// Initialize clears and refills this list, and Capture copies it so a saved snapshot does
        /// not share it with the live piece.
        /// </summary>
        public readonly List<MeshEditOperation> MeshEdits = new List<MeshEditOperation>();
        public string ObjectId => Id;
        public bool IsActive => gameObject.activeInHierarchy;

        public void Initialize(BuildShape shape, string id = null, GameBehavior behavior = GameBehavior.None, string textureId = null, string modelSourcePath = null, List<MeshEditOperation> meshEdits = null, ObjectColliderMode colliderMode = ObjectColliderMode.Default, string definitionId = null)
        {
            Shape = shape;
            TextureId = textureId ?? "None";
            ModelSourcePath = modelSourcePath;
            MeshEdits.Clear();
            if (meshEdits != null) MeshEdits.AddRange(meshEdits);
            // A null or blank id gets a new GUID in "N" format, which is 32 hex digits with no
            // hyphens.
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id;
            ColliderMode = colliderMode;
            // The behavior argument reaches the piece only through this data handed to the
            // catalog, because Behavior reads from Definition.
            Definition = DefinitionCatalog.Resolve(new BuildPieceData { id = Id, definitionId = definitionId, shape = shape, behavior = behavior, textureId = TextureId, modelSourcePath = modelSourcePath, colliderMode = colliderMode });
            // For example, a shape that prints as Cube with an id starting 3f2a9c gives the name
            // Cube_3f2a9c.
            name = $"{shape}_{Id.Substring(0, 6)}";
            // EnterWorld runs last so that handlers see the id, definition and name already set.
            EnterWorld();
        }

        public BuildPieceData Capture()
        {
            Renderer r = GetComponentInChildren<Renderer>();
            Material m = r?.material;
            // The colour comes from _Color if present, then _BaseColor, and is white when neither
            // exists or there is no renderer.
            Color c = m == null ? Color.white : m.HasProperty("_Color") ? m.color : m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
            // The avatar is cloned and the edit list copied, so later changes to the piece leave
            // this snapshot unchanged.
            BuildPieceData data = new BuildPieceData { id = Id, definitionId = Definition?.definitionId, shape = Shape, position = transform.position, rotation = transform.eulerAngles, scale = transform.localScale, color = c, behavior = Behavior, textureId = TextureId, modelSourcePath = ModelSourcePath, meshEdits = new List<MeshEditOperation>(MeshEdits), avatar = Avatar?.Clone(), groupId = GroupId, colliderMode = ColliderMode };
            MeshFilter filter = GetComponent<MeshFilter>();
            // Only meshes whose name contains "Editable" have their vertices, triangles, UVs and
            // colours stored; all other pieces save no raw geometry.
            if (filter != null && filter.sharedMesh != null && filter.sharedMesh.name.Contains("Editable"))
            {
                data.editedVertices.AddRange(filter.sharedMesh.vertices);
                data.editedTriangles.AddRange(filter.sharedMesh.triangles);
                data.editedUVs.AddRange(filter.sharedMesh.uv);
                data.editedColors.AddRange(filter.sharedMesh.colors);
            }
            return data;
        }

        public void SetTexture(string textureId) => TextureId = textureId ?? "None";

        public void AddMeshEdit(MeshEditOperation operation) => MeshEdits.Add(operation);

        public void SetGroup(string groupId) => GroupId = groupId;

        public void SetColliderMode(ObjectColliderMode mode) => ColliderMode = mode;

        /// <summary>
        /// Cloning keeps later changes to the caller's appearance out of the piece; null clears the
        /// avatar.
        /// </summary>
        public void SetAvatarAppearance(AvatarAppearance appearance) => Avatar = appearance?.Clone();

        /// <summary>
        /// The handlers are static and may be unset, in which case entering or leaving does
        /// nothing.
        /// </summary>
        public void EnterWorld() => WorldRuntime.EnterHandler?.Invoke(this);

        public void ExitWorld() => WorldRuntime.ExitHandler?.Invoke(this);

        public void ResetRuntimeState()
        {
            // Only collectible pieces are switched back on; other pieces keep their current active
            // state.
            if (Behavior == GameBehavior.Collectible) gameObject.SetActive(true);
        }

        private void OnDestroy() => ExitWorld();
    }
}
