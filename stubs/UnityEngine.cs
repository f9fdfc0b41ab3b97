// Stand-in for Unity, the engine: MonoBehaviour's SendMessage and Invoke, which call a behaviour's method by name as the engine does with Awake, Start and OnDestroy.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        private readonly HashSet<string> invoking = new HashSet<string>();
        /// <summary>
        /// A missing method throws here, unlike Unity, which logs an error instead.
        /// </summary>
        public void SendMessage(string methodName) { GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null); }
        public void Invoke(string methodName, float time)
        {
            invoking.Add(methodName);
            Task.Delay(TimeSpan.FromSeconds(time)).ContinueWith(_ => { try { SendMessage(methodName); } finally { invoking.Remove(methodName); } });
        }
        public bool IsInvoking(string methodName) { return invoking.Contains(methodName); }
    }
}
