using ImmaculateCovenant.Companion;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ImmaculateCovenant.Rally
{
    /// <summary>
    /// Makes a live copy of a character with an identity of its own.
    /// </summary>
    static class CharacterCloner
    {
        static GameObject holder;

        static Transform Holder()
        {
            // Kept inactive, so a fresh clone does not wake before it is ready.
            if (holder == null)
            {
                holder = new GameObject("ImmCov_CloneHolder");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            return holder.transform;
        }

        /// <param name="position">Where his feet are put down.</param>
        /// <param name="rotation">Which way he faces on the stage.</param>
        public static Character Clone(Character source, string name,
            Vector3 position, Quaternion rotation, bool withAi)
        {
            // Instantiated under the inactive holder, so the copy never runs while half-built.
            var clone = Object.Instantiate(source.gameObject, Holder());
            // Kept inactive itself, so leaving the holder later does not wake it.
            clone.SetActive(false);
            clone.name = name;

            FiCompanion.Strip(clone);
            // DestroyImmediate removes these components before the clone is first activated.
            foreach (var trial in clone.GetComponentsInChildren<ButcherTrial>(true))
                Object.DestroyImmediate(trial);
            foreach (var keeper in clone.GetComponentsInChildren<RallyKeeper>(true))
                Object.DestroyImmediate(keeper);
            // The source's talk rig may not ride along.
            var rig = clone.transform.Find("ImmCov_TalkRig");
            if (rig != null) Object.DestroyImmediate(rig.gameObject);

            var ch = clone.GetComponent<Character>();
            // His own identity, so he is not taken for the source.
            string uidbase = UID.Generate().ToString();
            ImmaculateCovenant.Companion.FiCompanion.BindViews(clone);
            ch.SetUID(new UID(uidbase));

            // Each of his items gets a uid of its own.
            int n = 0;
            // Item ids follow the character's: "<uid>_e0", "<uid>_e1", and so on.
            foreach (var item in clone.GetComponentsInChildren<Item>(true))
                item.UID = $"{uidbase}_e{n++}";

            // The holder is outside the scenes, so the clone is detached and moved into the active
            // scene.
            clone.transform.SetParent(null, true);
            SceneManager.MoveGameObjectToScene(clone, SceneManager.GetActiveScene());
            clone.transform.position = position;
            clone.transform.rotation = rotation;

            if (withAi)
            {
                ImmaculateCovenant.Companion.FiCompanion.WakeAi(clone);
                var brain = clone.GetComponent<CharacterAI>();
                if (brain != null && brain.AIStatesPrefab == null)
                    brain.AIStatesPrefab = clone.GetComponentInChildren<AIRoot>(true);
            }
            // Activated only after every change above.
            clone.SetActive(true);
            ch.EquipmentInitDone();

            if (!withAi)
            {
                // Without AI he stays where he is put.
                if (ch.CharacterControl is CharacterAI ai) { ai.SetNPCActive(false); ai.enabled = false; }
                var agent = clone.GetComponent<UnityEngine.AI.NavMeshAgent>();
                if (agent != null) agent.enabled = false;
            }
            return ch;
        }
    }
}
