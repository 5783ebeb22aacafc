/*
 * Stand-in for Photon PUN networking, which can't be had here: a plain replacement holding only the
 * members that the plugin, the other stand-ins and the example call. An RPC runs at once on this
 * client, as if it had come back from the server; AllBuffered calls are also kept in the list that
 * a player joining later would be sent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, AllBuffered }

    public class PhotonView : MonoBehaviour
    {
        private static int _lastViewId;

        /// <summary>
        /// The buffered RPCs, in the order they were sent.
        /// </summary>
        public static readonly List<(PhotonView View, string Method, object[] Parameters)> BufferedRpcs =
            new List<(PhotonView View, string Method, object[] Parameters)>();

        public int ViewID { get; set; }

        private void Awake() { ViewID = ++_lastViewId; }

        /// <summary>
        /// Calls the named method on every component of this view's GameObject that has one taking
        /// as many parameters.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.AllBuffered) BufferedRpcs.Add((this, methodName, parameters));
            foreach (var component in gameObject.Components.ToArray())
            {
                var method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length);
                method?.Invoke(component, parameters);
            }
        }
    }

    public static class PhotonNetwork
    {
        /// <summary>
        /// Makes a networked GameObject with a PhotonView and the stand-in component named like the
        /// prefab.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0)
        {
            var obj = new GameObject(prefabName);
            obj.transform.position = position;
            obj.AddComponent<PhotonView>();
            obj.AddComponent(typeof(PhotonView).Assembly.GetType(prefabName));
            return obj;
        }
    }
}
