/*
 * Adds prefab attachments to a character model when one of its registered skins is applied, and
 * takes them off when a different skin replaces it. AddModification files each attachment under a
 * skin name token, sorted by bone index, and AddSkinDef marks which skins trigger them.
 * SkinDefApply wraps the original skin apply: after the original runs, it removes the previous
 * skin's attachments from that model if the skin changed, then adds the new skin's attachments if
 * that skin is registered. A per-model record keeps the instances and inserted bone counts so
 * removal can restore the bone list exactly, and failures while adding or removing are caught and
 * logged through InstanceLogger.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;


namespace RuneFoxMods.DynamicSkins
{
    public class DynamicSkinManager
    {
        /// <summary>
        /// Must be set before a failure is caught, since TryCatchLog writes to it.
        /// </summary>
        public ManualLogSource InstanceLogger;
        /// <summary>
        /// Per skin token, modifications keyed by bone index; SortedList.Add throws on a second
        /// modification at the same bone index for one skin.
        /// </summary>
        private readonly Dictionary<string, SortedList<int, Modification>> modificationsBySkin = new Dictionary<string, SortedList<int, Modification>>();
        private readonly List<SkinDef> skinDefs = new List<SkinDef>();
        /// <summary>
        /// At most one record per model; while it exists, the same or another registered skin is
        /// not applied again to that model.
        /// </summary>
        private readonly Dictionary<GameObject, AppliedSkin> appliedSkins = new Dictionary<GameObject, AppliedSkin>();

        /// <summary>
        /// The three lists are parallel: entry i of each belongs to the same modification, in the
        /// order it was applied.
        /// </summary>
        private class AppliedSkin
        {
            public SkinDef skinDef;
            public SkinnedMeshRenderer[] renderers;
            public readonly List<Modification> modifications = new List<Modification>();
            public readonly List<GameObject> instances = new List<GameObject>();
            /// <summary>
            /// Bones inserted by that modification; 0 when it does not affect the base model.
            /// </summary>
            public readonly List<int> boneCounts = new List<int>();
        }

        public void AddModification(string skinNameToken, int boneIndex, Modification modification)
        {
            if (!modificationsBySkin.TryGetValue(skinNameToken, out SortedList<int, Modification> modifications))
            {
                modifications = new SortedList<int, Modification>();
                modificationsBySkin[skinNameToken] = modifications;
            }
            modifications.Add(boneIndex, modification);
        }

        public void AddSkinDef(SkinDef skinDef)
        {
            skinDefs.Add(skinDef);
        }

        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            orig(self, modelObject);
            // Reapplying the same skin keeps the record; e.g. applying A (registered), A, B, A
            // adds, keeps, removes and re-adds A's attachments.
            if (appliedSkins.TryGetValue(modelObject, out AppliedSkin appliedSkin) && appliedSkin.skinDef != self)
            {
                TryCatchLog("Failed to remove the modifications of \"" + appliedSkin.skinDef.name + "\" from \"" + modelObject.name + "\"", () => RemoveModifications(modelObject, appliedSkin));
            }
            if (skinDefs.Contains(self) && !appliedSkins.ContainsKey(modelObject))
            {
                // The record is stored before any attachment is made, so a failure partway still
                // leaves the added parts recorded for removal; a token with no modifications
                // throws at the lookup and leaves an empty record.
                TryCatchLog("Failed to apply the modifications of \"" + self.name + "\" to \"" + modelObject.name + "\"", () => ApplyModifications(self, modelObject));
            }
        }

        private void ApplyModifications(SkinDef skinDef, GameObject modelObject)
        {
            // Renderers, inactive ones included, are captured once here and reused on removal.
            AppliedSkin appliedSkin = new AppliedSkin { skinDef = skinDef, renderers = modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true) };
            appliedSkins[modelObject] = appliedSkin;
            foreach (Modification modification in modificationsBySkin[skinDef.nameToken].Values)
            {
                GameObject instance = UnityEngine.Object.Instantiate(modification.prefab, FindTransform(modelObject.transform, modification.parentName));
                // Drops the (Clone) suffix Unity adds, so lookups by the prefab's name find the
                // instance.
                instance.name = modification.prefab.name;
                appliedSkin.modifications.Add(modification);
                appliedSkin.instances.Add(instance);
                appliedSkin.boneCounts.Add(0);
                if (modification.affectsBaseModel)
                {
                    // The instance root and all its descendants, in depth-first order, become the
                    // new bones.
                    Transform[] newBones = instance.GetComponentsInChildren<Transform>(true);
                    List<Transform> bones = new List<Transform>(appliedSkin.renderers[0].bones);
                    // E.g. 7 bones, boneIndex 2, 3 new transforms: bones 0-1 stay, the new ones
                    // take 2-4 and old 2-6 move to 5-9; since indexes ascend, each boneIndex
                    // counts bones inserted before it.
                    bones.InsertRange(modification.boneIndex, newBones);
                    // Built from the first renderer and written to every renderer, so all
                    // renderers stay on one bone list.
                    SetBones(appliedSkin.renderers, bones.ToArray());
                    appliedSkin.boneCounts[appliedSkin.boneCounts.Count - 1] = newBones.Length;
                }
                if (modification.dynamicBoneData != null)
                {
                    AddDynamicBone(instance, modification.dynamicBoneData);
                }
            }
        }

        private void RemoveModifications(GameObject modelObject, AppliedSkin appliedSkin)
        {
            // Dropped first, so SkinDefApply then finds no record and can apply the new skin even
            // if undoing fails below.
            appliedSkins.Remove(modelObject);
            // Undone newest first so each bone index still holds: with 3 bones inserted at 2 and
            // then 2 at 6, removing at 6 then at 2 restores the list, while the forward order
            // would cut the wrong bones.
            for (int i = appliedSkin.instances.Count - 1; i >= 0; i--)
            {
                List<Transform> bones = new List<Transform>(appliedSkin.renderers[0].bones);
                bones.RemoveRange(appliedSkin.modifications[i].boneIndex, appliedSkin.boneCounts[i]);
                SetBones(appliedSkin.renderers, bones.ToArray());
                // Unity destroys the instance at the end of the frame, not at once.
                UnityEngine.Object.Destroy(appliedSkin.instances[i]);
            }
        }

        private static void SetBones(SkinnedMeshRenderer[] renderers, Transform[] bones)
        {
            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                renderer.bones = bones;
            }
        }

        private static void AddDynamicBone(GameObject instance, DynamicBoneData data)
        {
            DynamicBone dynamicBone = instance.AddComponent<DynamicBone>();
            // The root is found by name under the instance and each exclusion by name under that
            // root; a name not found gives null.
            dynamicBone.m_Root = FindTransform(instance.transform, data.root);
            dynamicBone.m_Damping = data.damping;
            dynamicBone.m_DampingDistrib = data.dampingDistrib;
            dynamicBone.m_Elasticity = data.elasticity;
            dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
            dynamicBone.m_Stiffness = data.stiffness;
            dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
            dynamicBone.m_Inert = data.inert;
            dynamicBone.m_InertDistrib = data.inertDistrib;
            dynamicBone.m_Radius = data.radius;
            dynamicBone.m_RadiusDistrib = data.radiusDistrib;
            dynamicBone.m_EndLength = data.endLength;
            dynamicBone.m_EndOffset = data.endOffset;
            dynamicBone.m_Gravity = data.gravity;
            dynamicBone.m_Force = data.force;
            dynamicBone.m_Exclusions = new List<Transform>();
            foreach (string exclusion in data.exclusions)
            {
                dynamicBone.m_Exclusions.Add(FindTransform(dynamicBone.m_Root, exclusion));
            }
            dynamicBone.m_FreezeAxis = data.freezeAxis;
        }

        // The transform of that name, depth first from root down.
        private static Transform FindTransform(Transform root, string name)
        {
            // Inactive transforms count, the root itself is checked first, and with duplicate
            // names the first found wins.
            foreach (Transform transform in root.gameObject.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == name)
                {
                    return transform;
                }
            }
            return null;
        }

        /// <summary>
        /// Logs the context message as a warning and the exception as an error, then swallows the
        /// exception so the skin apply carries on.
        /// </summary>
        private void TryCatchLog(string message, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning(message);
                InstanceLogger.LogError(e);
            }
        }
    }

    /// <summary>
    /// One prefab to attach under the named parent transform; the token passed to AddModification,
    /// not skinNameToken, decides its skin in DynamicSkinManager.
    /// </summary>
    public class Modification
    {
        public string prefabPath;
        public string parentName;
        public string bodyName;
        public string skinNameToken;
        public int boneIndex;
        public bool affectsBaseModel;
        public GameObject prefab;
        public DynamicBoneData dynamicBoneData;

        public Modification(string prefabPath, string parentName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
        {
            this.prefabPath = prefabPath;
            this.parentName = parentName;
            this.bodyName = bodyName;
            this.skinNameToken = skinNameToken;
            this.boneIndex = boneIndex;
            this.affectsBaseModel = affectsBaseModel;
            // If the bundle has no asset at prefabPath the prefab is null, and instantiating it
            // later throws and is logged.
            prefab = assetBundle.LoadAsset<GameObject>(prefabPath);
        }
    }

    /// <summary>
    /// Settings copied onto a DynamicBone by AddDynamicBone; root and exclusions are transform
    /// names resolved when the skin is applied.
    /// </summary>
    public class DynamicBoneData
    {
        public string root;
        public float damping;
        public AnimationCurve dampingDistrib;
        public float elasticity;
        public AnimationCurve elasticityDistrib;
        public float stiffness;
        public AnimationCurve stiffnessDistrib;
        public float inert;
        public AnimationCurve inertDistrib;
        public float radius;
        public AnimationCurve radiusDistrib;
        public float endLength;
        public Vector3 endOffset;
        public Vector3 gravity;
        public Vector3 force;
        public List<DynamicBoneColliderData> colliders;
        public List<string> exclusions;
        public DynamicBone.FreezeAxis freezeAxis;

        public DynamicBoneData(string root, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib, float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib, float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions, DynamicBone.FreezeAxis freezeAxis)
        {
            this.root = root;
            this.damping = damping;
            this.dampingDistrib = dampingDistrib;
            this.elasticity = elasticity;
            this.elasticityDistrib = elasticityDistrib;
            this.stiffness = stiffness;
            this.stiffnessDistrib = stiffnessDistrib;
            this.inert = inert;
            this.inertDistrib = inertDistrib;
            this.radius = radius;
            this.radiusDistrib = radiusDistrib;
            this.endLength = endLength;
            this.endOffset = endOffset;
            this.gravity = gravity;
            this.force = force;
            this.colliders = colliders;
            this.exclusions = exclusions;
            this.freezeAxis = freezeAxis;
        }
    }

    // No caller gives a collider any member, so it holds none.
    public class DynamicBoneColliderData
    {
    }
}
