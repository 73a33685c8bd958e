// Stand-in for Unity's UI event system and the Input System's UI input module: components that only mark UI input as set up.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> live = new List<EventSystem>();
        /// <summary>The first enabled event system, or null.</summary>
        public static EventSystem current => live.Count > 0 ? live[0] : null;

        void OnEnable() => live.Add(this);
        void OnDisable() => live.Remove(this);
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour { }
}
