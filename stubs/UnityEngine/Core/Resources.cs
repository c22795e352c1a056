// Stand-in for Unity's UnityEngine.Resources and AsyncOperation (the game's assets are not here: Load finds nothing).
using System;
using System.Collections;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Tous les objets vivants du type, actifs ou non, ressources comprises.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Object.FindAll(typeof(T), true, false).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var list = Object.FindAll(type, true, false);
            var arr = (Object[])Array.CreateInstance(type, list.Count);
            for (int i = 0; i < arr.Length; i++) arr[i] = list[i];
            return arr;
        }
        /// <summary>
        /// Every Load overload gives null and every LoadAll an empty array, even for paths Unity
        /// would resolve.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        public static Object[] LoadAll(string path) => new Object[0];
        public static Object[] LoadAll(string path, Type systemTypeInstance) => (Object[])Array.CreateInstance(systemTypeInstance, 0);
        /// <summary>
        /// The request is already done and its asset is always null.
        /// </summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest();
        public static ResourceRequest LoadAsync(string path) => new ResourceRequest();
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        event Action<AsyncOperation> m_Completed;
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        internal void Complete() { isDone = true; m_Completed?.Invoke(this); m_Completed = null; }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset => null;
    }
}
