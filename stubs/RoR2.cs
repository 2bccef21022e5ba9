// Stand-in for the game, Risk of Rain 2 (RoR2, with its global DynamicBone): only the members that the plugin, the DynamicSkins code and the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
        }

        /// <summary>
        /// The modelObject argument is ignored here and the listed objects, renderers and meshes
        /// are changed directly; in the game, Apply finds what it changes through the model object
        /// it is given.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject modelObject)
        {
            foreach (GameObjectActivation activation in gameObjectActivations)
            {
                activation.gameObject.SetActive(activation.shouldActivate);
            }
            foreach (CharacterModel.RendererInfo rendererInfo in rendererInfos)
            {
                rendererInfo.renderer.sharedMaterial = rendererInfo.defaultMaterial;
            }
            foreach (MeshReplacement meshReplacement in meshReplacements)
            {
                ((SkinnedMeshRenderer)meshReplacement.renderer).sharedMesh = meshReplacement.mesh;
            }
        }

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public enum BodyIndex
    {
        None = -1
    }

    public class ResourceAvailability
    {
        private bool available;
        private event Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
                return;
            }
            onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        public static ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = new SkinDef[bodyPrefabs.Length][];
        }

        public static GameObject FindBodyPrefab(string bodyName)
        {
            return bodyPrefabs.FirstOrDefault(bodyPrefab => bodyPrefab.name == bodyName);
        }

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
        {
            return (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        // The game reads the language's files here; the stand-in has none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
        }

        public void SetStringByToken(string token, string localizedString)
        {
            stringsByToken[token] = localizedString;
        }

        public string GetLocalizedStringByToken(string token)
        {
            return stringsByToken.TryGetValue(token, out string localizedString) ? localizedString : token;
        }
    }
}

/// <summary>
/// Only the settings fields are kept: unlike the real component, nothing here simulates or moves
/// the bones.
/// </summary>
public class DynamicBone : MonoBehaviour
{
    public enum FreezeAxis
    {
        None
    }

    public Transform m_Root;
    public float m_Damping;
    public AnimationCurve m_DampingDistrib;
    public float m_Elasticity;
    public AnimationCurve m_ElasticityDistrib;
    public float m_Stiffness;
    public AnimationCurve m_StiffnessDistrib;
    public float m_Inert;
    public AnimationCurve m_InertDistrib;
    public float m_Radius;
    public AnimationCurve m_RadiusDistrib;
    public float m_EndLength;
    public Vector3 m_EndOffset;
    public Vector3 m_Gravity;
    public Vector3 m_Force;
    public List<Transform> m_Exclusions;
    public FreezeAxis m_FreezeAxis;
}
