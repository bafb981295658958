// Stand-in for UnityEngine namespaces the code only imports (Networking, Localization, EventSystems, Audio): one type each.
namespace UnityEngine.Networking
{
    public enum UnityWebRequestResult { InProgress = 0, Success = 1 }
}

namespace UnityEngine.Localization
{
    public class Locale : ScriptableObject { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
    public class AudioMixer : Object { }
}
