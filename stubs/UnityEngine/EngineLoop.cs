// Stand-in for Unity's player loop: the host calls RunFrame, which advances Time and calls the
// MonoBehaviour messages (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy) by
// name, as Unity does. Also object destruction and Instantiate's hierarchy cloning.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly string[] StubAssemblies =
            { "UnityEngine", "assembly_valheim", "BepInEx", "Jotunn", "UnityEngine.ImageConversionModule" };

        /// <summary>Runs one frame of <paramref name="unscaledDeltaTime"/> seconds.</summary>
        public static void RunFrame(float unscaledDeltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = unscaledDeltaTime;
            Time.unscaledTime += unscaledDeltaTime;
            Time.deltaTime = unscaledDeltaTime * Time.timeScale;
            Time.time += Time.deltaTime;

            // No FixedUpdate, coroutine step or physics step runs, unlike Unity's player loop.
            foreach (var b in Snapshot()) if (b.EnabledState && !b.Started) { b.Started = true; Send(b, "Start"); }
            foreach (var b in Snapshot()) if (b.EnabledState) Send(b, "Update");
            foreach (var b in Snapshot()) if (b.EnabledState) Send(b, "LateUpdate");
            foreach (var e in GUIHost.FrameEvents())
            {
                GUIHost.BeginPass(e);
                // Unity sends a Layout event before each of these, but here OnGUI sees only the
                // queued input events and one closing Repaint.
                foreach (var b in Snapshot()) if (b.EnabledState) Send(b, "OnGUI");
                GUIHost.EndPass();
            }

            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in batch) if (o) DestroyNow(o);
            }
        }

        private static MonoBehaviour[] Snapshot() => Behaviours.Where(b => !b.Destroyed).ToArray();

        private static void Send(MonoBehaviour b, string message)
        {
            if (b.Destroyed) return;
            var key = (b.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            // A message returning IEnumerator is called and its result dropped, whereas Unity runs
            // such a Start as a coroutine.
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException ex) { Debug.LogError(ex.InnerException); }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour b) || b.Awoken || b.Destroyed) return;
            b.Awoken = true;
            Behaviours.Add(b);
            Send(b, "Awake");
            if (b.enabled && !b.Destroyed && b.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            b.EnabledState = true;
            if (b is MonoBehaviour m) Send(m, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            b.EnabledState = false;
            if (b is MonoBehaviour m) Send(m, "OnDisable");
        }

        private static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (Transform child in go.transform)
                foreach (var g in Subtree(child.gameObject)) yield return g;
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (var g in Subtree(go).ToArray())
            {
                if (g != go && !g.activeSelf) continue;
                foreach (var c in g.Components.ToArray())
                {
                    if (!(c is Behaviour b) || b.Destroyed) continue;
                    if (now && !b.Awoken) Awaken(b);
                    else if (now && b.enabled && !b.EnabledState && b.Awoken) Enable(b);
                    else if (!now && b.EnabledState) Disable(b);
                }
            }
        }

        internal static void ScheduleDestroy(Object o)
        {
            if (!PendingDestroy.Contains(o)) PendingDestroy.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.Destroyed) return;
            if (o is GameObject go)
            {
                foreach (var c in go.Components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
                foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                go.transform.DetachFromParent();
                MarkDestroyed(go.transform);
                MarkDestroyed(go);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c) DestroyComponent(c);
            else MarkDestroyed(o);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.Destroyed) return;
            if (c is Behaviour b && b.EnabledState) Disable(b);
            if (c is MonoBehaviour m && m.Awoken) Send(m, "OnDestroy");
            c.gameObject.Components.Remove(c);
            MarkDestroyed(c);
        }

        private static void MarkDestroyed(Object o)
        {
            o.Destroyed = true;
            Object.Live.Remove(o);
            if (o is MonoBehaviour b) Behaviours.Remove(b);
        }

        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            // Unity's Instantiate also clones other Objects, such as ScriptableObjects, but here
            // they throw.
            if (!(original is GameObject) && !(original is Component))
                throw new ArgumentException("Only GameObjects and Components are cloned here.");
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            if (copy.activeInHierarchy)
                foreach (var g in Subtree(copy).ToArray())
                    if (g.activeInHierarchy) foreach (var c in g.Components.ToArray()) Awaken(c);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.SetActiveRaw(source.activeSelf);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.Components)
            {
                if (c is Transform || c.Destroyed) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = copy;
                copy.Components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                bool stub = StubAssemblies.Contains(t.Assembly.GetName().Name);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly) continue;
                    // In the listed stub assemblies private fields are copied too, though Unity
                    // copies a private field only when it carries SerializeField.
                    if (!stub && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    // The value is assigned as is, so arrays and Serializable class instances such
                    // as an EffectList stay shared by original and clone, and Object references
                    // inside them are not remapped, while Unity gives the clone its own copies.
                    f.SetValue(to, value);
                }
            }
        }
    }
}
