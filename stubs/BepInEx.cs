// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): paths, the .cfg config file and the log.
namespace BepInEx { public class BaseUnityPlugin : UnityEngine.MonoBehaviour { } public class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) { } } public static class Paths { } }
namespace BepInEx.Configuration { public class ConfigFile { } public class ConfigEntry<T> { } public struct KeyboardShortcut { } public class ConfigDescription { } public class AcceptableValueRange<T> { } public class AcceptableValueList<T> { } }
namespace BepInEx.Logging { public class ManualLogSource { } }
