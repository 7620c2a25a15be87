// Stand-in for the Unity engine (UnityEngine): a plain replacement written for the Birdheim example and tests.
namespace UnityEngine
{
    public class Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class GameObject : Object { }
    public class Transform : Component { }
    public class RectTransform : Transform { }
    public class ScriptableObject : Object { }
    public class Camera : Behaviour { }
    public class Light : Behaviour { }
    public class Animator : Behaviour { }
    public class AudioSource : Behaviour { }
    public class AudioClip : Object { }
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { }
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }
    public class Rigidbody : Component { }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class LODGroup : Component { }
    public class ParticleSystem : Component { }
    public class Mesh : Object { }
    public class Material : Object { }
    public class Shader : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Sprite : Object { }
    public class Gradient { }
    public class HumanPoseHandler { }
    public static class Time { }
    public static class Mathf { }
    public static class Physics { }
    public static class Random { }
    public static class Debug { }
    public static class Resources { }
    public static class Screen { }
    public static class Input { }
    public static class RenderSettings { }
    public static class Cursor { }
    public static class Application { }
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Color { }
    public struct Color32 { }
    public struct Matrix4x4 { }
    public struct Bounds { }
    public struct Ray { }
    public struct RaycastHit { }
    public struct Rect { }
    public struct LayerMask { }
    public struct HumanPose { }
    public struct Plane { }
    public enum HumanBodyBones { }
    public enum KeyCode { }
    public enum FindObjectsSortMode { }
    public enum FindObjectsInactive { }
    public enum QueryTriggerInteraction { }
    public enum TextureFormat { }
    public enum TextureWrapMode { }
    public enum FilterMode { }
    public enum LightType { }
    public enum LightShadows { }
    public enum RenderMode { }
    public enum HideFlags { }
    public enum ForceMode { }
}
