// Stand-in for the game engine (UnityEngine): only the members that src/ and the host call, plain work in memory, no rendering or physics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Only null gives false here, whereas in Unity a destroyed object also gives false.
        /// </summary>
        public static implicit operator bool(Object exists) => exists != null;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original, (Transform)null);
            (clone as GameObject).transform.position = position;
            return clone;
        }

        // Copies the GameObject with its components; each copy wakes, as in the engine, and makes its own data.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject;
            GameObject clone = new GameObject(source.name + "(Clone)");
            clone.transform.SetParent(parent);
            foreach (Component component in source.components)
                clone.Add((Component)component.MemberwiseClone());
            clone.components.ForEach(GameObject.Wake);
            return clone as T;
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.scene.SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform = new Transform();
        public bool activeSelf = true;

        public GameObject(string name = "")
        {
            this.name = name;
            transform.gameObject = this;
            scene.Add(this);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Add(component);
            Wake(component);
            return component;
        }

        internal void Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal static void Wake(Component component) =>
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent;
        readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Matches direct children by name only, whereas Unity's Find also takes a slash-separated
        /// path.
        /// </summary>
        public Transform Find(string name) => children.Find(child => child.gameObject.name == name);
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }
    }

    public class MonoBehaviour : Component { }

    public enum ForceMode { VelocityChange }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public void AddForce(Vector3 force, ForceMode mode) => velocity = velocity + force;
    }

    public class AssetBundle : Object
    {
        readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();

        // Reads a placeholder bundle: a line a prefab, its name, then its components; "ItemDrop:$name" names the item.
        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] words = line.Trim().Split(' ');
                GameObject prefab = new GameObject(words[0]);
                foreach (string[] word in words.Skip(1).Select(w => w.Split(':')))
                {
                    Component component = (Component)Activator.CreateInstance(typeof(AssetBundle).Assembly.GetTypes().Single(t => t.Name == word[0]));
                    prefab.Add(component);
                    if (component is ItemDrop drop) drop.m_itemData.m_shared.m_name = word[1];
                }
                bundle.assets[prefab.name] = prefab;
            }
            return bundle;
        }

        /// <summary>
        /// A name not in the bundle throws KeyNotFoundException here, whereas Unity returns null.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => assets[name] as T;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static int Range(int min, int max) => random.Next(min, max);

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 p;
                do p = new Vector3(Next(), Next(), Next()); while (p.x * p.x + p.y * p.y + p.z * p.z > 1f);
                return p;
            }
        }

        static float Next() => (float)(random.NextDouble() * 2 - 1);
    }

    public enum KeyCode { LeftAlt }

    public static class Input
    {
        // The keys held down: the host sets them, as the player's keyboard would.
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }
}
