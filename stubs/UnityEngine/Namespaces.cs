// Stand-in for the Unity packages whose namespaces the game's files open: the scene manager, event system,
// collections, transport and the Unity Gaming Services that the online code signs in through.
namespace UnityEngine.SceneManagement { public static class SceneManager { } }
namespace UnityEngine.EventSystems { public class EventSystem : UnityEngine.MonoBehaviour { } }
namespace Unity.Collections { public enum Allocator { Invalid, None, Temp, TempJob, Persistent } }
namespace Unity.Networking.Transport { public struct NetworkEndpoint { } }
namespace Unity.Services.Core { public static class UnityServices { } }
namespace Unity.Services.Authentication { public static class AuthenticationService { } }
