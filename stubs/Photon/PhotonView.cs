// Stand-in for Photon (PUN classic): PhotonView and Photon.MonoBehaviour; RPCs run on the local object only; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class PhotonView : Photon.MonoBehaviour
{
    public int viewID;
    public int ownerId;
    public OwnershipOption ownershipTransfer;
    public List<Component> ObservedComponents;

    /// Solo play is the only player: All runs the method here, Others nowhere.
    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        if (target == PhotonTargets.Others) return;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var calls = GetComponents<UnityEngine.MonoBehaviour>().SelectMany(c => c.GetType().GetMethods(flags)
            .Where(m => m.Name == methodName && m.GetParameters().Length == parameters.Length).Take(1).Select(m => (c, m))).ToList();
        if (calls.Count == 0) { UnityEngine.Debug.LogError($"PhotonView with ID {viewID} has no method \"{methodName}\" taking {parameters.Length} arguments."); return; }
        foreach (var (c, m) in calls)
        {
            try { m.Invoke(c, parameters); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        }
    }
}

namespace Photon
{
    public class MonoBehaviour : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
