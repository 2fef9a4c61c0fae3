// Stand-in for the game server: the few engine (UnityEngine) types the agent uses, as plain managed code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public HideFlags hideFlags { get; set; }
        public string name { get; set; }
        public static void DestroyImmediate(Object obj) { if (obj != null) obj.destroyed = true; }
        /// <summary>
        /// Destroy marks the object destroyed at once in this stub, whereas Unity defers the
        /// destruction until after the current Update loop and only DestroyImmediate acts at once.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.destroyed = true; }
        /// <summary>
        /// Only this bool conversion sees a destroyed object; == and != are not overloaded here, so
        /// a destroyed object still compares unequal to null, unlike Unity, where == null is true
        /// for it.
        /// </summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
    }

    public class Component : Object { }
    public class Behaviour : Component { }

    public class Coroutine
    {
        internal System.Collections.IEnumerator Routine;
        internal bool Stopped;
        internal Coroutine(System.Collections.IEnumerator routine) { Routine = routine; }
    }

    /// <summary>Runs coroutines one step per host tick (see ThreadManager.RunMainThreadTasks).</summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        /// <summary>
        /// The routine is only queued here and gets its first step on the next Step call, unlike
        /// Unity, which runs it at once up to its first yield.
        /// </summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var c = new Coroutine(routine);
            lock (Running) Running.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Stopped = true; lock (Running) Running.Remove(routine); } }
        /// <summary>
        /// Running is static, so this stops the coroutines of every behaviour, unlike Unity, which
        /// stops only those started on this behaviour.
        /// </summary>
        public void StopAllCoroutines() { lock (Running) { foreach (var c in Running) c.Stopped = true; Running.Clear(); } }

        /// <summary>Advances every running coroutine one step; nested enumerators run inline.</summary>
        internal static void Step()
        {
            Coroutine[] list;
            lock (Running) list = Running.ToArray();
            foreach (var c in list)
            {
                bool more;
                try { more = StepOne(c.Routine); }
                catch (Exception ex) { Log.Exception(ex); more = false; }
                if (!more) lock (Running) Running.Remove(c);
            }
        }
        private static bool StepOne(System.Collections.IEnumerator e)
        {
            if (e.Current is System.Collections.IEnumerator inner && StepOne(inner)) return true;
            return e.MoveNext();
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 left => new Vector3(-1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Euler(float x, float y, float z)
        {
            double d = Math.PI / 360.0;
            double cx = Math.Cos(x * d), sx = Math.Sin(x * d), cy = Math.Cos(y * d), sy = Math.Sin(y * d), cz = Math.Cos(z * d), sz = Math.Sin(z * d);
            // Z, then X, then Y rotation order.
            return new Quaternion(
                (float)(sx * cy * cz + cx * sy * sz),
                (float)(cx * sy * cz - sx * cy * sz),
                (float)(cx * cy * sz - sx * sy * cz),
                (float)(cx * cy * cz + sx * sy * sz));
        }
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;
        /// <summary>
        /// This is real time read on each access, so it changes within a frame, unlike Unity, where
        /// time is fixed at the start of the frame and follows the time scale.
        /// </summary>
        public static float time => realtimeSinceStartup;
        /// <summary>Seconds of the last host tick (set by the host through ThreadManager.RunMainThreadTasks).</summary>
        public static float deltaTime { get; set; } = 0.05f;
        public static int frameCount { get; set; }
    }

    public static class Random
    {
        private static System.Random _rng = new System.Random();
        public static float value => (float)_rng.NextDouble();
        public static int Range(int min, int max) => _rng.Next(min, max);
        /// <summary>
        /// NextDouble is below 1, so max is never returned, unlike Unity, whose float Range and
        /// value may return the maximum.
        /// </summary>
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
        public static void InitState(int seed) { _rng = new System.Random(seed); }
    }

    /// <summary>A plain mesh: lists of vertex data by channel.</summary>
    public class Mesh : Object
    {
        public readonly List<Vector3> vertexList = new List<Vector3>();
        public readonly List<Vector3> normalList = new List<Vector3>();
        public readonly List<Vector4> tangentList = new List<Vector4>();
        public readonly List<Color> colorList = new List<Color>();
        public readonly List<Vector2>[] uvLists = { new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector2>() };
        public readonly List<List<int>> triangleLists = new List<List<int>> { new List<int>() };
        public Mesh() { }
        public int vertexCount => vertexList.Count;
        public int subMeshCount
        {
            get => triangleLists.Count;
            set { while (triangleLists.Count < value) triangleLists.Add(new List<int>()); while (triangleLists.Count > value && value >= 0) triangleLists.RemoveAt(triangleLists.Count - 1); }
        }
        public Vector3[] vertices { get => vertexList.ToArray(); set { vertexList.Clear(); vertexList.AddRange(value); } }
        public void Clear(bool keepVertexLayout)
        {
            vertexList.Clear(); normalList.Clear(); tangentList.Clear(); colorList.Clear();
            foreach (var l in uvLists) l.Clear();
            triangleLists.Clear(); triangleLists.Add(new List<int>());
        }
        public void Clear() => Clear(true);
        public void SetTriangles(int[] triangles, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); triangleLists[submesh].Clear(); triangleLists[submesh].AddRange(triangles); }
        public int[] GetTriangles(int submesh) => triangleLists[submesh].ToArray();
        public void RecalculateNormals()
        {
            normalList.Clear();
            for (int i = 0; i < vertexList.Count; i++) normalList.Add(Vector3.zero);
            foreach (var tris in triangleLists)
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    var n = Vector3.Cross(vertexList[tris[i + 1]] - vertexList[tris[i]], vertexList[tris[i + 2]] - vertexList[tris[i]]);
                    for (int k = 0; k < 3; k++) normalList[tris[i + k]] += n;
                }
            for (int i = 0; i < normalList.Count; i++) normalList[i] = normalList[i].normalized;
        }
        /// <summary>
        /// Tangents here come from each normal crossed with a fixed up or forward axis, with UVs
        /// ignored, unlike Unity, which derives them from the normals and the UVs.
        /// </summary>
        public void RecalculateTangents()
        {
            tangentList.Clear();
            for (int i = 0; i < vertexList.Count; i++)
            {
                var n = i < normalList.Count ? normalList[i] : Vector3.up;
                var t = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.forward).normalized;
                tangentList.Add(new Vector4(t.x, t.y, t.z, 1f));
            }
        }
        /// <summary>
        /// Empty in this stub; Unity recomputes the bounding volume from the vertices.
        /// </summary>
        public void RecalculateBounds() { }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(uvLists[channel]); }
        public void SetUVs(int channel, List<Vector2> uvs) { uvLists[channel].Clear(); uvLists[channel].AddRange(uvs); }
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(normalList); }
        public void GetTangents(List<Vector4> tangents) { tangents.Clear(); tangents.AddRange(tangentList); }
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(vertexList); }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Sampling does nothing in this stub; Unity records a named profiler sample when profiling
        /// is enabled.
        /// </summary>
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}
