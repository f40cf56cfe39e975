/*
 * Gives a character a runed appearance and can take it off again. Apply finds the body renderer
 * and the head and torso joints, swaps the body's shared material for a tinted copy, then hangs a
 * crown of rune meshes under the head and a cage mesh under the torso, each on its own
 * MeshRenderer. Meshes come from .obj files and textures from .png files in the asset folder,
 * cached by name in static dictionaries that are never cleared. The crown's name is the marker
 * that Has looks for, so Apply skips an already runed character and Remove skips a plain one;
 * Remove restores the body material through the map that Apply fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ImmaculateCovenant.Rally
{
    // Visible runes: a crown of rune meshes above the head, a glowing cage at the chest
    // and a runed body material. Meshes and textures are loaded from the mod's asset folder
    internal static class RunedLook
    {
        /// <summary>
        /// Has searches inactive children too, so a hidden crown still counts as runed.
        /// </summary>
        public const string Marker = "ImmCov_RunicVersion";   // the crown's name: already runed

        /// <summary>
        /// Keyed by file name without extension; a mesh or texture loaded once is shared by every
        /// character that is runed afterwards.
        /// </summary>
        private static readonly Dictionary<string, Mesh>    meshes   = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Each entry is a mesh file name and its local position, rotation and uniform scale under
        /// the crown; a mesh missing on disk is skipped and not counted.
        /// </summary>
        private static readonly (string mesh, Vector3 pos, Quaternion rot, float scale)[] Runes = new[]
        {
            ("mdl_env_propRuneF", new Vector3(0.002f, 0.225f, -0.087f), new Quaternion(0.081f, -0.015f, 0.042f, 0.996f), 0.5f),
            ("mdl_env_propRuneR", new Vector3(0.002f, 0.204f, 0.020f),  new Quaternion(0.107f, -0.014f, 0.042f, 0.993f), 0.5f),
            ("mdl_env_propRuneD", new Vector3(0.015f, -0.037f, 0.292f), new Quaternion(0.715f, 0.016f, 0.041f, 0.698f), 0.44f),
            ("mdl_env_propRuneN", new Vector3(0.013f, 0.063f, 0.281f),  new Quaternion(0.566f, 0.008f, 0.044f, 0.823f), 0.47f),
            ("mdl_env_propRuneE", new Vector3(0.000f, 0.138f, 0.218f),  new Quaternion(0.259f, -0.007f, 0.044f, 0.965f), 0.5f),
            ("mdl_env_propRuneI", new Vector3(-0.000f, 0.181f, 0.124f), new Quaternion(0.146f, -0.012f, 0.043f, 0.988f), 0.5f),
        };
        /// <summary>
        /// Maps each runed body material made by Apply to the material it replaced; entries are
        /// never removed, even after Remove.
        /// </summary>
        private static readonly Dictionary<Material, Material> unrunedOf = new Dictionary<Material, Material>();

        /// <summary>
        /// Resolves to SideLoader/Assets/Runed next to the plugin's own assembly.
        /// </summary>
        private static string Folder => Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "SideLoader", "Assets", "Runed");
        private static void Log(string s) => RallyWorld.Log("[runed] " + s);

        public static bool Has(Character npc) =>
            npc != null && npc.transform.GetComponentsInChildren<Transform>(true).Any(t => t.name == Marker);

        public static void Remove(Character npc)
        {
            if (npc == null || !Has(npc)) return;
            // ToList first so nothing is destroyed while the hierarchy is being enumerated;
            // DestroyImmediate makes Has false at once, so an Apply right after builds a fresh
            // crown instead of seeing the old marker.
            foreach (var t in npc.transform.GetComponentsInChildren<Transform>(true).Where(t => t.name == Marker || t.name == "ImmCov_RunedCage").ToList())
                UnityEngine.Object.DestroyImmediate(t.gameObject);
            // Only renderers whose current material is a key in the map are reset; any other
            // material stays as it is.
            foreach (var r in npc.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.sharedMaterial != null && unrunedOf.TryGetValue(r.sharedMaterial, out var clean)) r.sharedMaterial = clean;
            Log(npc.name + ": runed look taken off");
        }

        public static void Apply(Character npc)
        {
            // Without this guard a second Apply would copy the already runed skin and map that
            // copy back to it, so Remove would only undo one layer.
            if (npc == null || Has(npc)) return;
            // the body renderer, found by its mesh's name, and the head and torso joints
            var body = npc.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(r => r.sharedMesh != null && r.sharedMesh.name.StartsWith("mdl_cha_Immaculate"));
            var joints = npc.GetComponentsInChildren<Transform>(true);
            var head = joints.FirstOrDefault(t => t.name == "head");
            var torso = joints.FirstOrDefault(t => t.name == "Torso");
            // Nothing has been changed yet at this point, so a character lacking any of the three
            // keeps its normal look.
            if (body == null || head == null || torso == null)
            {
                Log($"{npc.name}: body {body != null}, head {head != null}, torso {torso != null}: no runed look");
                return;
            }

            // every material starts from a copy of the body's own
            var bodyMat = body.sharedMaterial;
            var skin = new Material(bodyMat) { name = "mat_cha_immaculateNego (ImmCov)" };
            // FindObjectsOfTypeAll also sees loaded assets that are not in the scene, but finds
            // this material only if the game has already loaded it.
            var butcher = Resources.FindObjectsOfTypeAll<Material>()
                .FirstOrDefault(m => m != null && m.name.StartsWith("mat_cha_immaculateB"));
            if (butcher != null && butcher.HasProperty("_EmissionTex"))
                skin.SetTexture("_EmissionTex", butcher.GetTexture("_EmissionTex"));
            else
                Log("the Butcher's material is not loaded: the runed body keeps its own emission");
            // Loaded as linear data rather than sRGB.
            var gen = Texture("tex_cha_immaculateB_g", true);
            if (gen != null) skin.SetTexture("_GenTex", gen);
            skin.SetColor("_Color", new Color(0.5f, 0.5f, 0.5f, 1f));
            skin.SetColor("_EmissionColor", new Color(4f, 2.876f, 0.901f, 1f));
            // Recorded before the swap so Remove can hand the original back.
            unrunedOf[skin] = bodyMat;
            body.sharedMaterial = skin;

            // the runes' material: the rune atlas, a flat normal map and a violet glow
            var runeMat = new Material(bodyMat) { name = "mat_env_atlasRunesA (ImmCov)" };
            var atlas = Texture("tex_env_atlasRunesA_d", false);
            runeMat.SetTexture("_MainTex", atlas);
            runeMat.SetTexture("_EmissionTex", atlas);
            runeMat.SetTexture("_NormTex", FlatNormal());
            runeMat.SetTexture("_GenTex", Texture2D.whiteTexture);
            runeMat.SetColor("_Color", new Color(1f, 0.918f, 0.743f, 1f));
            runeMat.SetColor("_EmissionColor", new Color(3.559f, 0.858f, 4.324f, 1f));

            // the crown, parented onto the head
            var crown = new GameObject(Marker).transform;
            // SetParent with false keeps the local values below, so the crown sits relative to the
            // head joint and follows it.
            crown.SetParent(head, false);
            crown.localPosition = new Vector3(-0.008f, 0.023f, 0.009f);
            crown.localRotation = new Quaternion(0.002f, -0.01f, -0.042f, 0.999f);
            // Counts the runes actually built, from 0 to 6.
            int parts = 0;
            foreach (var (mesh, pos, rot, scale) in Runes)
                if (Part(crown, mesh, pos, rot, Vector3.one * scale, runeMat) != null) parts++;

            // the cage on the torso: a scale-0.1 holder with a scale-100 child in between,
            // lit by a dim glow
            var glow = new Material(bodyMat) { name = "mat_fx_glowDim2 (ImmCov)" };
            glow.SetTexture("_MainTex", Texture2D.whiteTexture);
            glow.SetTexture("_EmissionTex", Texture2D.whiteTexture);
            glow.SetTexture("_NormTex", FlatNormal());
            glow.SetTexture("_GenTex", Texture2D.whiteTexture);
            glow.SetColor("_EmissionColor", new Color(2.183f, 1.614f, 0.446f, 1f));
            var holder = new GameObject("ImmCov_RunedCage").transform;
            holder.SetParent(torso, false);
            holder.localPosition = new Vector3(0f, 0.109f, 0.284f);
            holder.localRotation = new Quaternion(-0.707f, 0.028f, 0.707f, -0.028f);
            // The holder's 0.1 and the middle object's 100 multiply to 1, so the cage mesh ends up
            // at its own scale while their rotations still combine.
            holder.localScale = Vector3.one * 0.1f;
            var mid = new GameObject("ImmCov_RunedCageMid").transform;
            mid.SetParent(holder, false);
            mid.localRotation = new Quaternion(-0.707f, 0f, 0f, 0.707f);
            mid.localScale = Vector3.one * 100f;
            bool cage = Part(mid, "mdl_env_prop_HarmadungAddonCage_A_LOD0",
                             Vector3.zero, new Quaternion(0f, 0f, 1f, 0f), Vector3.one, glow) != null;
            Log($"{npc.name}: runed look applied ({parts} runes, cage {cage}, Butcher emission {butcher != null}, gen texture {gen != null})");
        }

        private static GameObject Part(Transform parent, string meshName, Vector3 pos, Quaternion rot, Vector3 scale, Material mat)
        {
            var mesh = Mesh(meshName);
            if (mesh == null) return null;
            // The part takes its parent's layer, so it is drawn and culled with the character.
            var go = new GameObject("ImmCov_" + meshName) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // The extra meshes cast no shadows.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        // a flat normal map, for materials that have none of their own
        private static Texture2D flatNormal;
        private static Texture2D FlatNormal()
        {
            if (flatNormal == null)
            {
                // A 2x2 linear texture without mipmaps; the colour (0.5, 0.5, 1) decodes through
                // 2c - 1 to the normal (0, 0, 1), one pointing straight out of the surface.
                flatNormal = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
                var flat = new Color(0.5f, 0.5f, 1f, 0.5f);
                flatNormal.SetPixels(new[] { flat, flat, flat, flat });
                flatNormal.Apply();
            }
            return flatNormal;
        }

        private static Texture2D Texture(string name, bool linear)
        {
            // Found textures come from the cache.
            if (textures.TryGetValue(name, out var t)) return t;
            var path = Path.Combine(Folder, name + ".png");
            if (!File.Exists(path)) { Log("missing " + path); return null; }
            // The 2x2 size is a starting size; LoadImage resizes the texture to the PNG's own
            // dimensions.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name };
            ImageConversion.LoadImage(t, File.ReadAllBytes(path));
            // Only a missing file stays out of the cache, so it is checked again and logged each
            // time.
            textures[name] = t;
            return t;
        }

        // Wavefront .obj exported from Unity (X mirrored, so X is flipped back)
        private static Mesh Mesh(string name)
        {
            if (meshes.TryGetValue(name, out var m)) return m;
            var path = Path.Combine(Folder, name + ".obj");
            if (!File.Exists(path)) { Log("missing " + path); return null; }
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var normals = new List<Vector3>(); var tris = new List<int>();
            var inv = CultureInfo.InvariantCulture;
            foreach (var raw in File.ReadAllLines(path))
            {
                // Blank lines are skipped, and keywords other than v, vt, vn and f fall through
                // the switch unused.
                var p = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                switch (p[0])
                {
                    // X is negated for positions and normals alike, so both are mirrored back the
                    // same way.
                    case "v":  verts.Add(new Vector3(-float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv))); break;
                    case "vt": uvs.Add(new Vector2(float.Parse(p[1], inv), float.Parse(p[2], inv))); break;
                    case "vn": normals.Add(new Vector3(-float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv))); break;
                    case "f":  // one triangle, winding reversed for the mirror
                        // Reads corners 3, 2, 1 and only the position index before the first
                        // slash, minus one because .obj indices start at 1; "f 1/1/1 2/2/2 3/3/3"
                        // adds 2, 1, 0, and only three corners of a face are read.
                        for (int i = 3; i >= 1; i--) tris.Add(int.Parse(p[i].Split('/')[0], inv) - 1);
                        break;
                }
            }
            m = new Mesh { name = name };
            // 16-bit indices reach only 65535 vertices, so bigger meshes switch to 32-bit indices.
            if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(verts);
            // The uv and normal indices in face entries are ignored, so uvs and normals are used
            // only when there is exactly one per vertex, taken in the same order.
            if (uvs.Count == verts.Count) m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            // Without a matching normal list the normals are computed from the triangles.
            if (normals.Count == verts.Count) m.SetNormals(normals); else m.RecalculateNormals();
            m.RecalculateBounds();
            meshes[name] = m;
            return m;
        }
    }
}
