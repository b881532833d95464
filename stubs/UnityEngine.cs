// Stand-in for the Unity engine's core (UnityEngine): objects, components, transforms, life cycle, time, math, physics; Driver runs the frames.
namespace UnityEngine
{
    public struct Color { } public struct Color32 { } public struct Vector2 { } public struct Vector3 { } public struct Quaternion { } public struct Rect { } public struct Matrix4x4 { } public struct RaycastHit { }
    public class Object { } public class Component : Object { } public class Behaviour : Component { } public class MonoBehaviour : Behaviour { } public class GameObject : Object { } public class Transform : Component { } public class ScriptableObject : Object { }
    public class Rigidbody : Component { } public class Collider : Component { } public class BoxCollider : Collider { }
    public static class Time { } public static class Mathf { } public static class Debug { } public static class Physics { } public static class Resources { } public static class Application { } public static class Random { } public static class PlayerPrefs { }
    public enum ForceMode { } public enum Space { } public enum HideFlags { } public enum QueryTriggerInteraction { }
    public class DefaultExecutionOrderAttribute : System.Attribute { public DefaultExecutionOrderAttribute(int order) { } }
}
