// Stand-in for the Unity engine (UnityEngine): only the members that src/ and the example call.
// There is no renderer, physics, animation or scene; EngineLoop.PlayFrame plays one frame by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine;

public class Object
{
    public virtual string name { get; set; } = "";

    // No scene is ever unloaded here, so every object already outlives one.
    public static void DontDestroyOnLoad(Object target) { }

    /// <summary>
    /// Returns the bare name, whereas Unity's Object.ToString adds the type in parentheses.
    /// </summary>
    public override string ToString() => name;
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = Attach(new Transform());
    }

    public Transform transform { get; }

    // As in the engine, a MonoBehaviour is live and has had its Awake once this returns.
    public T AddComponent<T>() where T : Component, new()
    {
        T component = Attach(new T());
        if (component is MonoBehaviour behaviour)
        {
            MonoBehaviour.Live.Add(behaviour);
            behaviour.Send("Awake");
        }
        return component;
    }

    public T GetComponent<T>() where T : Component
    {
        foreach (Component component in _components)
            if (component is T found)
                return found;
        return null;
    }

    private T Attach<T>(T component) where T : Component
    {
        component.gameObject = this;
        _components.Add(component);
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
}

// Position and rotation only; there is no scale.
public sealed class Transform : Component
{
    private readonly List<Transform> _children = new();
    private Quaternion _localRotation = Quaternion.identity;

    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public int childCount => _children.Count;

    public Quaternion localRotation
    {
        get => _localRotation;
        set => _localRotation = value.Normalized();
    }

    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
        set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
    }

    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 forward => rotation * Vector3.forward;

    public Transform GetChild(int index) => _children[index];

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        parent?._children.Remove(this);
        parent = newParent;
        newParent?._children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
        }
    }
}

public class MonoBehaviour : Component
{
    internal static readonly List<MonoBehaviour> Live = new();
    private readonly List<Coroutine> _coroutines = new();

    // Runs the routine to its first yield now; EngineLoop.PlayFrame steps it once a frame.
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine(routine);
        // Whatever the routine yields, it resumes on the next frame, whereas Unity honours the
        // yielded value, such as WaitForSeconds or another coroutine.
        if (routine.MoveNext())
            _coroutines.Add(coroutine);
        return coroutine;
    }

    public void StopCoroutine(Coroutine routine) => _coroutines.Remove(routine);

    internal void StepCoroutines()
    {
        foreach (Coroutine coroutine in _coroutines.ToArray())
            if (!coroutine.Routine.MoveNext())
                _coroutines.Remove(coroutine);
    }

    // Calls a message method (Awake, Update, LateUpdate) of any access level, if the class has one.
    internal void Send(string message)
    {
        for (Type type = GetType(); type != null; type = type.BaseType)
        {
            MethodInfo method = type.GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
            if (method != null)
            {
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }
}

public sealed class Coroutine
{
    internal Coroutine(IEnumerator routine) => Routine = routine;
    internal IEnumerator Routine { get; }
}

public static class EngineLoop
{
    // One frame in the engine's order: time, Update, coroutines, LateUpdate.
    public static void PlayFrame(float deltaTime = 1f / 60f)
    {
        // Only Awake (from AddComponent), Update and LateUpdate are ever sent, so unlike Unity
        // there is no Start, OnEnable or FixedUpdate. A coroutine started during this frame's
        // Update is stepped again before LateUpdate in the same frame, where Unity would wait for
        // the next frame.
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.frameCount++;
        MonoBehaviour[] live = MonoBehaviour.Live.ToArray();
        foreach (MonoBehaviour behaviour in live)
            behaviour.Send("Update");
        foreach (MonoBehaviour behaviour in live)
            behaviour.StepCoroutines();
        foreach (MonoBehaviour behaviour in live)
            behaviour.Send("LateUpdate");
    }
}

public static class Time
{
    public static float deltaTime { get; internal set; }
    public static float time { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Mathf
{
    public const float PI = (float)Math.PI;

    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Clamp01(float value) => Math.Min(Math.Max(value, 0f), 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 right => new(1f, 0f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);

    public float magnitude => Numeric.Length();

    internal N.Vector3 Numeric => new(x, y, z);
    internal static Vector3 Of(N.Vector3 v) => new(v.X, v.Y, v.Z);

    public static Vector3 operator +(Vector3 a, Vector3 b) => Of(a.Numeric + b.Numeric);
    public static Vector3 operator -(Vector3 a, Vector3 b) => Of(a.Numeric - b.Numeric);
    public static Vector3 operator *(Vector3 a, float d) => Of(a.Numeric * d);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
    private readonly N.Quaternion _q;

    private Quaternion(N.Quaternion q) => _q = q;

    public static Quaternion identity => new(N.Quaternion.Identity);

    // angle in degrees, turning by the same rule as the engine (a positive turn about up takes forward to right).
    public static Quaternion AngleAxis(float angle, Vector3 axis) =>
        new(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.Numeric), angle * Mathf.PI / 180f));

    public static Quaternion Inverse(Quaternion rotation) => new(N.Quaternion.Inverse(rotation._q));

    internal Quaternion Normalized() => new(N.Quaternion.Normalize(_q));

    public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => new(lhs._q * rhs._q);
    public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.Of(N.Vector3.Transform(point.Numeric, rotation._q));

    // Approximate, as in the engine: two rotations are equal when their dot product is close to 1.
    public static bool operator ==(Quaternion lhs, Quaternion rhs) => N.Quaternion.Dot(lhs._q, rhs._q) > 1f - 1e-6f;
    public static bool operator !=(Quaternion lhs, Quaternion rhs) => !(lhs == rhs);
    public override bool Equals(object other) => other is Quaternion q && _q.Equals(q._q);
    public override int GetHashCode() => _q.GetHashCode();

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3}, {3:F3})", _q.X, _q.Y, _q.Z, _q.W);
}

public class Animator : Component
{
    private readonly Dictionary<string, bool> _bools = new();

    /// <summary>
    /// An unknown parameter reads false without the warning Unity logs, and SetBool accepts any
    /// name rather than only the controller's parameters.
    /// </summary>
    public bool GetBool(string name) => _bools.TryGetValue(name, out bool value) && value;
    public void SetBool(string name, bool value) => _bools[name] = value;
}

public class AudioClip : Object
{
}

public class AudioSource : Component
{
    /// <summary>
    /// Prints the object's and clip's names in place of playing any sound.
    /// </summary>
    public void PlayOneShot(AudioClip clip) => Console.WriteLine($"[Audio] {gameObject.name} plays {clip.name}");
}

// No physics here: whoever moves the body says whether it stands on the ground.
public class CharacterController : Component
{
    public bool isGrounded { get; set; } = true;
}
