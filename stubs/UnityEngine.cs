// Stand-in for the Unity engine (UnityEngine, its AssetBundle and Addressables): plain objects in a hierarchy, with only the members that the plugin, the DynamicSkins code and the host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object obj)
        {
            return (object)obj != null && !obj.destroyed;
        }

        /// <summary>
        /// Only the Transform tree and its names are copied: unlike Unity, which clones every
        /// component, the copy holds no components other than Transform.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = original.Copy(parent);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Unlike Unity, which finishes destroying an object after the current frame's update, here
        /// the object, every component beneath it and each of their game objects count as destroyed
        /// at once. A destroyed game object is also detached from its parent at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.GetComponentsInChildren<Component>(true))
                {
                    component.destroyed = true;
                    component.gameObject.destroyed = true;
                }
                gameObject.transform.parent = null;
            }
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public GameObject(string name) : this()
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        // In hierarchy order, the object's own components first, as Unity does.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeSelf)
            {
                return;
            }
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(name);
            copy.transform.parent = parent;
            foreach (Transform child in transform.children)
            {
                child.gameObject.Copy(copy.transform);
            }
            return copy;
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
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                parentTransform?.children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AnimationCurve
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }
    }

    // Reads the placeholder bundle: one asset path a line, '#' lines are comments. Each asset is a blank object named after its file.
    public class AssetBundle : Object
    {
        private string[] assetPaths;
        private readonly Dictionary<string, Object> loadedAssets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            string[] lines = new StreamReader(stream).ReadToEnd().Split('\n');
            return new AssetBundle { assetPaths = lines.Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#")).ToArray() };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            name = name.Replace('\\', '/');
            string path = assetPaths.FirstOrDefault(assetPath => assetPath == name || Path.GetFileName(assetPath) == name);
            if (path == null)
            {
                return null;
            }
            if (!loadedAssets.TryGetValue(path, out Object asset))
            {
                asset = (Object)Activator.CreateInstance(typeof(T));
                asset.name = Path.GetFileNameWithoutExtension(path);
                loadedAssets[path] = asset;
            }
            return (T)asset;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The game's asset for that key: here a blank one named after the key.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            return new AsyncOperationHandle<T>(new T { name = key.ToString() });
        }
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion()
        {
            return result;
        }
    }
}
