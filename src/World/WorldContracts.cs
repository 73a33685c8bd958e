/*
 * A rule evaluates a world object within a context and returns a RuleAction. WorldRuntime holds
 * assignable enter and exit callbacks.
 */
using System;

namespace TorreTor.World
{
    public interface IObjectRule
    {
        string Id { get; }
        RuleAction Evaluate(IWorldObject target, RuleContext context);
    }

    public interface IWorldObject
    {
        string ObjectId { get; }
        ObjectDefinition Definition { get; }
        bool IsActive { get; }
        void EnterWorld();
        void ExitWorld();
        void ResetRuntimeState();
    }

    public static class WorldRuntime
    {
        public static Action<BuildPiece> EnterHandler;
        public static Action<BuildPiece> ExitHandler;
    }
}
