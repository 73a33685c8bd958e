/*
 * Defines what a placed object is and how it reacts. DefinitionCatalog.Resolve turns a
 * BuildPieceData into an ObjectDefinition. A known catalog id, or one of two recognised model
 * paths, gets the catalog entry merged with the piece's own model, texture and collider; anything
 * else goes through FromLegacy, which builds a definition from the piece's fields. Each definition
 * carries rule ids from RuleCatalog.RulesFor, and RuleCatalog.Evaluate runs those ids against an
 * IWorldObject and a RuleContext, returning the first action that is not None.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorreTor.World
{
    [System.Serializable]
    public sealed class ObjectDefinition
    {
        public string definitionId;
        public string displayName;
        public BuildShape shape;
        public string modelSourcePath;
        public string defaultTextureId = "None";
        public ObjectColliderMode colliderMode;
        public GameBehavior behavior;
        public List<string> ruleIds = new List<string>();

        /// <summary>
        /// Accepts null data: every read is null-conditional, so a null piece yields displayName
        /// "Object", default enums and the id "legacy::primitive:". For shape CustomModel, no model
        /// path and behavior Hazard, the built id is "legacy:CustomModel:primitive:Hazard".
        /// </summary>
        public static ObjectDefinition FromLegacy(BuildPieceData data)
        {
            return new ObjectDefinition
            {
                definitionId = string.IsNullOrWhiteSpace(data?.definitionId) ? $"legacy:{data?.shape}:{data?.modelSourcePath ?? "primitive"}:{data?.behavior}" : data.definitionId,
                displayName = data?.shape.ToString() ?? "Object",
                shape = data?.shape ?? default(BuildShape),
                modelSourcePath = data?.modelSourcePath,
                defaultTextureId = string.IsNullOrWhiteSpace(data?.textureId) ? "None" : data.textureId,
                colliderMode = data?.colliderMode ?? default(ObjectColliderMode),
                behavior = data?.behavior ?? default(GameBehavior),
                ruleIds = RuleCatalog.RulesFor(data?.behavior ?? default(GameBehavior))
            };
        }
    }

    public static class DefinitionCatalog
    {
        public const string RoadsterCarId = "vehicle.roadster_car";
        public const string PogoBallId = "rideable.pogo_ball";

        /// <summary>
        /// These entries are templates; Resolve copies their fields and rule list into a new
        /// object, so changes to a returned definition do not reach the shared entry.
        /// </summary>
        private static readonly Dictionary<string, ObjectDefinition> ById = new Dictionary<string, ObjectDefinition>
        {
            [RoadsterCarId] = new ObjectDefinition { definitionId = RoadsterCarId, displayName = "Roadster Car", shape = BuildShape.CustomModel, behavior = GameBehavior.Vehicle, ruleIds = RuleCatalog.RulesFor(GameBehavior.Vehicle) },
            [PogoBallId] = new ObjectDefinition { definitionId = PogoBallId, displayName = "Pogo Ball", shape = BuildShape.CustomModel, behavior = GameBehavior.Rideable, ruleIds = RuleCatalog.RulesFor(GameBehavior.Rideable) }
        };

        public static ObjectDefinition Resolve(BuildPieceData data)
        {
            string definitionId = data?.definitionId;
            // A piece with a blank definitionId whose model path matches exactly is upgraded to
            // the catalog id, so it gets catalog behavior and rules.
            if (string.IsNullOrWhiteSpace(definitionId) && data?.modelSourcePath == "Resource:Models/Vehicles/RoadsterCar/Meshy_AI_Red_Toy_Roadster_0818135805_texture") definitionId = RoadsterCarId;
            if (string.IsNullOrWhiteSpace(definitionId) && data?.modelSourcePath == "FullPrefabResource:Models/Fun/PogoBall/Meshy_AI_Bouncy_Hopper_Hat_0818142948_texture") definitionId = PogoBallId;
            // A non-blank id missing from ById also falls back to FromLegacy, which keeps that id
            // verbatim but derives the other fields from the piece. A null piece always ends here,
            // so data is non-null below.
            if (string.IsNullOrWhiteSpace(definitionId) || !ById.TryGetValue(definitionId, out ObjectDefinition definition)) return ObjectDefinition.FromLegacy(data);
            // The template supplies identity, shape, behavior and rules; the piece supplies its
            // model path, texture (blank becomes "None") and collider mode.
            return new ObjectDefinition
            {
                definitionId = definition.definitionId,
                displayName = definition.displayName,
                shape = definition.shape,
                behavior = definition.behavior,
                ruleIds = new List<string>(definition.ruleIds),
                modelSourcePath = data.modelSourcePath,
                defaultTextureId = string.IsNullOrWhiteSpace(data.textureId) ? "None" : data.textureId,
                colliderMode = data.colliderMode
            };
        }
    }

    public readonly struct RuleContext
    {
        public readonly Vector3 actorPosition;
        public readonly int score;
        public RuleContext(Vector3 position, int score) { actorPosition = position; this.score = score; }
    }

    /// <summary>Reusable rule table.</summary>
    public static class RuleCatalog
    {
        private const string Collect = "interaction.collect", Hazard = "interaction.hazard", Goal = "interaction.goal", Drive = "interaction.drive", Ride = "interaction.ride", Patrol = "interaction.patrol";
        /// <summary>
        /// PatrolRuleId is the public form of the patrol id, and both tables below key on it.
        /// </summary>
        public const string PatrolRuleId = "interaction.patrol";
        /// <summary>
        /// Each call returns a new list, so callers may change it freely; behaviors not listed get
        /// an empty list, and their objects never trigger a rule.
        /// </summary>
        public static List<string> RulesFor(GameBehavior behavior) => behavior switch
        {
            GameBehavior.Collectible => new List<string> { Collect },
            GameBehavior.Hazard => new List<string> { Hazard },
            GameBehavior.Goal => new List<string> { Goal },
            GameBehavior.Vehicle => new List<string> { Drive },
            GameBehavior.Rideable => new List<string> { Ride },
            GameBehavior.MovingPlatform => new List<string> { PatrolRuleId },
            _ => new List<string>()
        };
        /// <summary>
        /// Radii are world-space distances: 1.4 for collect, hazard and goal, 2.4 for riding, 3 for
        /// entering a vehicle; patrol needs no distance.
        /// </summary>
        private static readonly Dictionary<string, IObjectRule> Rules = new Dictionary<string, IObjectRule>
        {
            [Collect] = new ProximityRule(Collect, RuleAction.Collect, 1.4f), [Hazard] = new ProximityRule(Hazard, RuleAction.Respawn, 1.4f), [Goal] = new ProximityRule(Goal, RuleAction.CompleteGoal, 1.4f), [Drive] = new ProximityRule(Drive, RuleAction.EnterVehicle, 3f), [Ride] = new ProximityRule(Ride, RuleAction.MountRideable, 2.4f), [PatrolRuleId] = new AlwaysRule(PatrolRuleId, RuleAction.Patrol)
        };
        private sealed class ProximityRule : IObjectRule
        {
            private readonly RuleAction action; private readonly float distance;
            public string Id { get; }
            public ProximityRule(string id, RuleAction action, float distance) { Id = id; this.action = action; this.distance = distance; }
            /// <summary>
            /// Only Component targets can fire, and the != null check uses Unity's overload, so
            /// destroyed objects return None. Example: an actor 1.2 from a collectible is within
            /// 1.4, so the result is Collect.
            /// </summary>
            public RuleAction Evaluate(IWorldObject target, RuleContext context) => target is Component component && component != null && Vector3.Distance(context.actorPosition, component.transform.position) <= distance ? action : RuleAction.None;
        }
        private sealed class AlwaysRule : IObjectRule
        {
            private readonly RuleAction action;
            public string Id { get; }
            public AlwaysRule(string id, RuleAction action) { Id = id; this.action = action; }
            /// <summary>
            /// Ignores both target and context, so a patrol object reports Patrol on every
            /// evaluation while it is active.
            /// </summary>
            public RuleAction Evaluate(IWorldObject target, RuleContext context) => action;
        }
        public static RuleAction Evaluate(IWorldObject target, RuleContext context)
        {
            // A null target, a missing definition or rule list, or an inactive target
            // short-circuits to None.
            if (target?.Definition?.ruleIds == null || !target.IsActive) return RuleAction.None;
            // The order of ruleIds is the priority: the first action that is not None wins, and
            // ids absent from Rules are skipped.
            foreach (string ruleId in target.Definition.ruleIds) if (Rules.TryGetValue(ruleId, out IObjectRule rule)) { RuleAction action = rule.Evaluate(target, context); if (action != RuleAction.None) return action; }
            return RuleAction.None;
        }
    }
}
