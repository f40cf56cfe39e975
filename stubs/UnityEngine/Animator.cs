// Stand-in for UnityEngine: Animator and its types; it animates nothing and keeps the parameters and states set on it; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4 }
    public enum HumanBodyBones { Hips = 0, RightUpperArm = 14 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        public int fullPathHash => m_FullPath;
        public bool IsName(string name) => name is not null && m_FullPath != 0 && Animator.StringToHash(name) == m_FullPath;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
        public float weight { get; set; }
    }

    public class AnimationClip : Object { }
    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { public bool isHuman { get; set; } }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, (AnimatorControllerParameterType type, float value)> values = new();
        readonly Dictionary<int, int> states = new();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public bool isHuman => avatar && avatar.isHuman;
        public bool isInitialized => isActiveAndEnabled;
        public int layerCount => runtimeAnimatorController ? 1 : 0;
        public Playables.PlayableGraph playableGraph => default;
        public AnimatorControllerParameter[] parameters => values.Select(kv => new AnimatorControllerParameter { name = kv.Key, type = kv.Value.type }).ToArray();

        public static int StringToHash(string name) => unchecked((int)ImageConversion.Crc32(Encoding.UTF8.GetBytes(name ?? "")));

        float Get(string name) => values.TryGetValue(name, out var v) ? v.value : 0f;
        /// <summary>
        /// Any name is accepted and becomes a parameter here, whereas Unity only sets parameters
        /// the controller defines and warns about any other name.
        /// </summary>
        public void SetFloat(string name, float value) => values[name] = (AnimatorControllerParameterType.Float, value);
        public void SetBool(string name, bool value) => values[name] = (AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public float GetFloat(string name) => Get(name);
        public bool GetBool(string name) => Get(name) != 0f;
        public int GetInteger(string name) => (int)Get(name);

        public void Play(int stateNameHash, int layer = -1) => states[Math.Max(layer, 0)] = stateNameHash;
        /// <summary>
        /// True only for the state last played on that layer, whereas Unity reports whether the
        /// layer contains the state at all.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => states.TryGetValue(layerIndex, out var s) && s == stateID;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new() { m_FullPath = states.TryGetValue(layerIndex, out var s) ? s : 0 };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();
        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : null;
        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : 0f;
        /// <summary>
        /// Looks for a child named like the enum value, ignoring case, whereas Unity reads the bone
        /// from the avatar's mapping.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string n = humanBoneId.ToString();
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace UnityEngine.Playables
{
    /// No animation plays here, so an animator's graph is the empty, invalid one.
    public struct PlayableGraph
    {
        public bool IsValid() => false;
        public int GetPlayableCount() => 0;
    }
}
