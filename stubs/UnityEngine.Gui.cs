// Stand-in for Unity's immediate-mode GUI, input and UI (UnityEngine GUI/Event/Input, UnityEngine.UI): records what is drawn.
namespace UnityEngine
{
    public class GUIStyle { } public class GUIContent { } public class Event { } public static class GUI { } public static class GUIUtility { } public static class Input { } public static class Screen { } public static class Cursor { }
    public class Texture : Object { } public class Texture2D : Texture { } public class Sprite : Object { } public class Font : Object { } public class RectTransform : Transform { } public class Canvas : Behaviour { } public static class RectTransformUtility { }
    public enum KeyCode { } public enum TextAnchor { } public enum FontStyle { } public enum FilterMode { } public enum TextureWrapMode { } public enum TextureFormat { } public enum EventType { } public enum CursorLockMode { } public enum TextClipping { } public enum RenderMode { }
}
namespace UnityEngine.UI { public class Text : Behaviour { } }
