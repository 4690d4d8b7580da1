// Stand-in for the Unity engine: only the members that the scripts under src/Assets and the host in
// example/ call. One scene of boxes, no rendering (Gizmos print a line each) and no forces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class SerializeField : Attribute { }

public class Header : Attribute
{
    public Header(string header) { }
}

public record struct Vector3(float x, float y, float z)
{
    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    public override string ToString() => $"({x:F3}, {y:F3}, {z:F3})";
}

public record struct Quaternion(float x, float y, float z, float w)
{
    public static Quaternion identity => new Quaternion(0, 0, 0, 1);

    // Unity turns about z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) => Turn(y, 0, 1, 0) * Turn(x, 1, 0, 0) * Turn(z, 0, 0, 1);

    static Quaternion Turn(float degrees, float x, float y, float z)
    {
        float half = degrees * MathF.PI / 360f, sin = MathF.Sin(half);
        return new Quaternion(x * sin, y * sin, z * sin, MathF.Cos(half));
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        // v + 2w(u x v) + 2u x (u x v), with u the vector part of q
        var t = new Vector3(q.y * v.z - q.z * v.y, q.z * v.x - q.x * v.z, q.x * v.y - q.y * v.x) * 2;
        return v + t * q.w + new Vector3(q.y * t.z - q.z * t.y, q.z * t.x - q.x * t.z, q.x * t.y - q.y * t.x);
    }

    // The angles that Euler turns back into this rotation, each in [0, 360).
    public Vector3 eulerAngles => new Vector3(
        Degrees(MathF.Asin(Math.Clamp(2 * (w * x - y * z), -1, 1))),
        Degrees(MathF.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y))),
        Degrees(MathF.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z))));

    static float Degrees(float radians) => (radians * 180f / MathF.PI % 360f + 360f) % 360f;
}

public static class Mathf
{
    public static float DeltaAngle(float current, float target)
    {
        float delta = ((target - current) % 360f + 360f) % 360f;
        return delta > 180f ? delta - 360f : delta;
    }

    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
}

public static class Random
{
    static readonly System.Random random = new System.Random();

    /// <summary>
    /// NextDouble stays below 1, so max is never returned here, while Unity's float Range can
    /// return it.
    /// </summary>
    public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
}

public record struct Color(float r, float g, float b, float a)
{
    public static Color red => new Color(1, 0, 0, 1);
    public static Color cyan => new Color(0, 1, 1, 1);
    public static Color green => new Color(0, 1, 0, 1);
}

public struct LayerMask
{
    public int value;

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new LayerMask { value = value };
}

public enum KeyCode { W, A, S, D, Space, LeftShift, L, J, I, K, E, Q }

public static class Input
{
    // The keys that the host holds down during the current step.
    public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

    public static bool GetKey(KeyCode key) => held.Contains(key);

    /// <summary>
    /// Any axis name but Horizontal reads S and W here, with no arrow keys, where Unity throws for
    /// an axis it has no setup for.
    /// </summary>
    public static float GetAxisRaw(string axisName) => axisName == "Horizontal"
        ? Axis(KeyCode.A, KeyCode.D)
        : Axis(KeyCode.S, KeyCode.W);

    static float Axis(KeyCode negative, KeyCode positive) => (GetKey(positive) ? 1 : 0) - (GetKey(negative) ? 1 : 0);
}

public static class Time
{
    public static float deltaTime = 0.02f;
    public static float fixedDeltaTime = 0.02f;
}

public class Object
{
    // The scene: every GameObject made and not destroyed.
    internal static readonly List<GameObject> scene = new List<GameObject>();

    /// <summary>
    /// Removes at once, and only GameObjects; Unity destroys at the end of the frame and destroys
    /// components too.
    /// </summary>
    public static void Destroy(Object obj) => scene.Remove(obj as GameObject);

    public static T[] FindObjectsOfType<T>() where T : Object =>
        scene.OfType<T>().Concat(scene.SelectMany(o => o.GetComponents<T>())).ToArray();
}

public class GameObject : Object
{
    readonly List<Component> components = new List<Component>();

    /// <summary>
    /// Any string is taken as a tag here, where Unity throws for a tag that is not defined.
    /// </summary>
    public string tag = "Untagged";
    public int layer;
    public Transform transform { get; }

    public GameObject()
    {
        transform = AddComponent<Transform>();
        scene.Add(this);
    }

    public static GameObject FindWithTag(string tag) => FindObjectsOfType<GameObject>().FirstOrDefault(o => o.tag == tag);

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        return component;
    }

    public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();

    public IEnumerable<T> GetComponents<T>() => components.OfType<T>();

    // Calls the method of that name, private ones too, on each of the object's scripts, as Unity does.
    public void SendMessage(string methodName, object value = null)
    {
        foreach (var behaviour in GetComponents<MonoBehaviour>())
        {
            var method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A script without the method is passed over silently, where Unity's default
            // SendMessage logs an error when no script has it.
            method?.Invoke(behaviour, method.GetParameters().Length == 0 ? null : new[] { value });
        }
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component { }

// No parenting here, so local is world.
public class Transform : Component
{
    Quaternion orientation = Quaternion.identity;

    public Vector3 position { get; set; }
    public Vector3 localPosition { get => position; set => position = value; }
    public Quaternion localRotation { get => rotation; set => rotation = value; }

    // Normalised as it is set; a zero quaternion is no rotation and leaves NaN.
    public Quaternion rotation
    {
        get => orientation;
        set
        {
            float length = MathF.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w);
            orientation = new Quaternion(value.x / length, value.y / length, value.z / length, value.w / length);
        }
    }

    public Vector3 forward => rotation * new Vector3(0, 0, 1);
    public Vector3 right => rotation * new Vector3(1, 0, 0);
    public Vector3 up => rotation * new Vector3(0, 1, 0);

    public void Rotate(float xAngle, float yAngle, float zAngle) => rotation = rotation * Quaternion.Euler(xAngle, yAngle, zAngle);
}

public class Rigidbody : Component
{
    public Vector3 velocity;
    /// <summary>
    /// Stored but never read by Simulate, so bodies don't turn from it, unlike Unity's physics;
    /// there is no gravity or drag either.
    /// </summary>
    public Vector3 angularVelocity;

    public Vector3 position { get => transform.position; set => transform.position = value; }

    /// <summary>
    /// Moves at once, where Unity applies MovePosition during the next physics step.
    /// </summary>
    public void MovePosition(Vector3 position) => this.position = position;
}

public class Collider : Component { }

// An axis-aligned box around its object's position.
public class BoxCollider : Collider
{
    public Vector3 size = new Vector3(1, 1, 1);
}

public struct Ray
{
    public Vector3 origin, direction;

    public Ray(Vector3 origin, Vector3 direction)
    {
        float length = MathF.Sqrt(direction.x * direction.x + direction.y * direction.y + direction.z * direction.z);
        this.origin = origin;
        this.direction = direction / length;
    }
}

public struct RaycastHit
{
    public float distance;
}

public static class Physics
{
    // The pairs (body's box, other box) that overlap now, so that each contact is entered once.
    static readonly HashSet<(BoxCollider, BoxCollider)> contacts = new HashSet<(BoxCollider, BoxCollider)>();

    // The nearest box on a layer in the mask, within maxDistance; a box that the ray starts inside is passed over.
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
        hitInfo = new RaycastHit { distance = float.PositiveInfinity };
        foreach (var box in Object.FindObjectsOfType<BoxCollider>())
        {
            if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
            Vector3 from = ray.origin - box.transform.position, half = box.size / 2;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Slab(from.x, ray.direction.x, half.x, ref enter, ref exit);
            Slab(from.y, ray.direction.y, half.y, ref enter, ref exit);
            Slab(from.z, ray.direction.z, half.z, ref enter, ref exit);
            if (enter > 0 && enter <= exit && enter <= maxDistance && enter < hitInfo.distance) hitInfo.distance = enter;
        }
        return hitInfo.distance <= maxDistance;
    }

    static void Slab(float from, float direction, float half, ref float enter, ref float exit)
    {
        float a = (-half - from) / direction, b = (half - from) / direction;
        enter = Math.Max(enter, Math.Min(a, b));
        exit = Math.Min(exit, Math.Max(a, b));
    }

    // Moves each body by its velocity, then sends OnTriggerEnter(other) to a body whose box starts to overlap another.
    public static void Simulate(float step)
    {
        var boxes = Object.FindObjectsOfType<BoxCollider>();
        var entered = new List<(BoxCollider, BoxCollider)>();
        foreach (var body in Object.FindObjectsOfType<Rigidbody>())
        {
            body.position += body.velocity * step;
            var own = body.GetComponent<BoxCollider>();
            foreach (var other in boxes.Where(other => other != own))
            {
                if (!Overlap(own, other)) contacts.Remove((own, other));
                else if (contacts.Add((own, other))) entered.Add((own, other));
            }
        }
        // Only the moving body's scripts get the call, and colliders have no trigger flag; Unity
        // sends OnTriggerEnter to both objects, and only when one collider is a trigger.
        foreach (var (own, other) in entered) own.gameObject.SendMessage("OnTriggerEnter", other);
    }

    static bool Overlap(BoxCollider a, BoxCollider b)
    {
        Vector3 apart = a.transform.position - b.transform.position, reach = (a.size + b.size) / 2;
        return Math.Abs(apart.x) < reach.x && Math.Abs(apart.y) < reach.y && Math.Abs(apart.z) < reach.z;
    }
}

// The renderer's stand-in: each call is one line of text.
public static class Gizmos
{
    public static Color color;

    public static void DrawLine(Vector3 from, Vector3 to) => Console.WriteLine($"gizmo {color} line {from} {to}");

    public static void DrawSphere(Vector3 center, float radius) => Console.WriteLine($"gizmo {color} sphere {center} {radius}");
}
