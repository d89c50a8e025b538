// Stand-in for the Unity packages whose namespaces the game's files open without calling into them:
// the scene manager, the event system and collections.
namespace UnityEngine.SceneManagement { public static class SceneManager { } }
namespace UnityEngine.EventSystems { public class EventSystem : UnityEngine.MonoBehaviour { } }
namespace Unity.Collections { public enum Allocator { Invalid, None, Temp, TempJob, Persistent } }
