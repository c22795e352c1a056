// Stand-in for Unity's UnityEngine.ScriptableObject (data assets created at run time; Awake and OnEnable on creation).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Calling new here runs no Awake or OnEnable and logs nothing, while Unity warns that
        /// CreateInstance should be used.
        /// </summary>
        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(className);
                if (t != null && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            }
            return null;
        }

        internal override void StandInDestroyed()
        {
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
        }
    }
}
