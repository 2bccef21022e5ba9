/*
 * Adds three custom character skins to Risk of Rain 2 bodies at runtime. On Start it loads an
 * asset bundle embedded in the assembly, hooks language loading to register the skins' display
 * names, puts a game shader on one bundled material, and registers dynamic-bone modifications with
 * a DynamicSkinManager that also hooks SkinDef.Apply. Once the BodyCatalog is available, each
 * Add...Skin method builds a SkinDef from bundled meshes and materials, appends it to the body's
 * ModelSkinController and catalog entry, and raises a per-skin event. A subscribed event hands the
 * new SkinDef to the manager, so subscriptions must exist before the skins are added; the static
 * bundle, manager and extension are shared by every step.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;


namespace MurderDr0ne_Skinpack
{
    /// <summary>
    /// BepInEx plugin component; its Unity Start method drives every step, and most other members
    /// are static so that catalog callbacks and hooks can reach them without an instance.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class MurderDr0ne_SkinpackPlugin : BaseUnityPlugin
    {
        //The Plugin GUID should be a unique ID for this plugin,
        //which is human readable (as it is used in places like the config).
        public const string PluginGUID = "com." + PluginAuthor + "." + PluginName;
        public const string PluginAuthor = "SydeLin";
        public const string PluginName = "MurderDr0ne_Skinpack";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Loaded once in Start from the embedded resource and then read by the shader swap, the
        /// Modification objects and every skin builder, so all of those must run after the load.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Set at the top of Start; until then InstanceLogger yields null and any logging call
        /// through it would throw.
        /// </summary>
        internal static MurderDr0ne_SkinpackPlugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource InstanceLogger { get => Instance?.Logger; }
        public delegate void VoidDelegate();
        /// <summary>
        /// Each lifecycle point has its own multicast delegate; the wrapper methods below append
        /// the extension's handler and then invoke, so every call adds one more copy of the
        /// handler.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;

        /// <summary>
        /// Payload for the per-skin "added" events: the freshly built SkinDef and the body prefab
        /// it was attached to.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }
            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                this.skinDef = newSkinDef;
                this.bodyPrefab = newGameObject;
            }
        }

        /// <summary>
        /// Both are created when the class is first used, so they already exist when Start calls
        /// into them.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        private static RuneFoxMods.DynamicSkins.DynamicSkinManager _DynamicSkinManager = new RuneFoxMods.DynamicSkins.DynamicSkinManager();
        
        /// <summary>
        /// Order matters: Instance is set before BeforeStart because the extension copies
        /// Instance.Logger, and the bundle is loaded before ReplaceShaders and AfterStart because
        /// both read assetBundle.
        /// </summary>
        private void Start()
        {
            Instance = this;
            BeforeStart();
            // The resource name must match the embedded bundle's manifest name; a wrong name gives
            // a null stream, and the bundle load would then fail.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MurderDr0ne_Skinpack.sydelinmurderdr0ne_skinpack"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }
            // Skin creation needs body prefabs, so it is deferred until the catalog reports it is
            // ready; if the catalog is already available the callback can run right away.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Installs a detour on Language.LoadStrings that stays active, so the tokens are
            // re-added every time a language's strings are loaded.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));
            ReplaceShaders();
            AfterStart();
        }

        #region Attempt DynamicSkin
        private void BeforeStart()
        {
            // Runs the extension's setup, which hooks SkinDef.Apply through the manager.
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate?.Invoke();
        }

        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate?.Invoke();
        }

        /// <summary>
        /// Static because it is called from the static BodyCatalogInit callback.
        /// </summary>
        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate?.Invoke();
        }

        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate?.Invoke();
        }

        #region HuntressBody
        /// <summary>
        /// One event per skin; BeforeBodyCatalogInit subscribes the Huntress and Captain events,
        /// and raising an event with no handlers is a no-op because of the null-conditional invoke.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> HuntressBodyMurderDroneVHuntress_SkinDefSkinAddedEvent;

        #endregion
        #region EngiBody
        private static event EventHandler<SkinAddedArgs> EngiBodyMurderDroneUziEngi_SkinDefSkinAddedEvent;

        #endregion
        #region CaptainBody
        private static event EventHandler<SkinAddedArgs> CaptainBodyMurderDroneJCap_SkinDefSkinAddedEvent;

        #endregion

        /// <summary>
        /// Ties the skins to the DynamicSkinManager: it hooks skin application, describes the
        /// bundled prefabs to attach and their dynamic bone settings, and forwards each new SkinDef
        /// to the manager.
        /// </summary>
        public class DynamicSkinExtension
        {
            /// <summary>
            /// Populated in AfterStart by InitializeModifications, then given bone data and
            /// registered; they stay null before that.
            /// </summary>
            RuneFoxMods.DynamicSkins.Modification MurderDroneJCap_SkinDefheadAddonModification;
            RuneFoxMods.DynamicSkins.Modification MurderDroneJCap_SkinDeftail01Modification;
            RuneFoxMods.DynamicSkins.Modification MurderDroneVHuntress_SkinDefTail01Modification;

            internal void BeforeStart()
            {
                _DynamicSkinManager.InstanceLogger = Instance.Logger;
                // Wraps SkinDef.Apply so that the manager's SkinDefApply receives the original
                // method and both arguments whenever a skin is applied to a model.
                new Hook(typeof(SkinDef).GetMethod("Apply"), new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(_DynamicSkinManager.SkinDefApply)).Apply();
            }

            /// <summary>
            /// InitializeDynamicBones writes into the Modification objects, so it must follow
            /// InitializeModifications; registration comes last so the manager receives fully
            /// configured objects.
            /// </summary>
            internal void AfterStart()
            {
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }

            /// <summary>
            /// Must run before the Add...Skin methods, otherwise the events fire with no handler
            /// and the manager never receives those SkinDefs.
            /// </summary>
            internal void BeforeBodyCatalogInit()
            {
                CaptainBodyMurderDroneJCap_SkinDefSkinAddedEvent += onSkinAdded;
                HuntressBodyMurderDroneVHuntress_SkinDefSkinAddedEvent += onSkinAdded;
            }

            internal void AfterBodyCatalogInit()
            {

            }
            #region Modifications



            /// <summary>
            /// Each Modification gets a prefab name in the bundle, a bone name, a body name, the
            /// skin's name token, a number and a flag; the same token and number pairs are passed
            /// again in AddModificationsToList.
            /// </summary>
            private void InitializeModifications()
            {
                MurderDroneJCap_SkinDefheadAddonModification = new RuneFoxMods.DynamicSkins.Modification("headAddon.prefab", "head", "CaptainBody", "SYDELIN_SKIN_MURDERDRONEJCAP_SKINDEF_NAME", 14, true, assetBundle);
                MurderDroneJCap_SkinDeftail01Modification = new RuneFoxMods.DynamicSkins.Modification("tail01.prefab", "pelvis", "CaptainBody", "SYDELIN_SKIN_MURDERDRONEJCAP_SKINDEF_NAME", 66, true, assetBundle);
                MurderDroneVHuntress_SkinDefTail01Modification = new RuneFoxMods.DynamicSkins.Modification("Tail01.prefab", "pelvis", "HuntressBody", "SYDELIN_SKIN_MURDERDRONEVHUNTRESS_SKINDEF_NAME", 48, true, assetBundle);
            }

            /// <summary>
            /// The first argument of each DynamicBoneData is the prefab name without ".prefab", and
            /// the collider and exclusion lists start empty.
            /// </summary>
            private void InitializeDynamicBones()
            {
                MurderDroneJCap_SkinDefheadAddonModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData("headAddon", 0.63f, null, 0.368f, null, 0.281f, null, 0f, null, 0f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MurderDroneJCap_SkinDeftail01Modification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData("tail01", 0.816f, null, 0.32f, null, 0.187f, null, 0.07f, null, 0f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MurderDroneVHuntress_SkinDefTail01Modification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData("Tail01", 0.431f, null, 0.242f, null, 0.1f, null, 0f, null, 0f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
            }

            /// <summary>
            /// Keys each modification by the skin name token used on the SkinDefs and in
            /// LanguageLoadStrings, so these strings must stay in step with those places.
            /// </summary>
            private void AddModificationsToList()
            {
                _DynamicSkinManager.AddModification("SYDELIN_SKIN_MURDERDRONEJCAP_SKINDEF_NAME", 14, MurderDroneJCap_SkinDefheadAddonModification);
                _DynamicSkinManager.AddModification("SYDELIN_SKIN_MURDERDRONEJCAP_SKINDEF_NAME", 66, MurderDroneJCap_SkinDeftail01Modification);
                _DynamicSkinManager.AddModification("SYDELIN_SKIN_MURDERDRONEVHUNTRESS_SKINDEF_NAME", 48, MurderDroneVHuntress_SkinDefTail01Modification);
            }
            #endregion
            /// <summary>
            /// Only the SkinDef is forwarded; the body prefab in the args is not used here.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        }
        #endregion

        #region Adding Shaders
        /// <summary>
        /// Holds every material whose shader was replaced, in the order
        /// LoadMaterialsWithReplacedShader processed them.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Gives the bundled Engineer skin material the game's HGStandard shader, loaded by its
        /// Addressables key; the same material path is used by the Engi skin's renderer info.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Skins/Vanilla/Engineer/MurderDroneUzi/MD_Uzi_EngiMat.mat");
        }

        /// <summary>
        /// Loads one shader and assigns it to each listed bundle material, recording each material;
        /// with no paths it only loads the shader.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks Start until the Addressables load finishes, so the shader
            // is ready before any material is touched.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                // LoadAsset returns null for a path not in the bundle, and the assignment on the
                // next line then throws out of Start, so every path must exist.
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }
        #endregion

        #region Language
        /// <summary>
        /// Calls the original first so the game's strings are in place, then adds the three skin
        /// display names; the tokens match each SkinDef's nameToken.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("SYDELIN_SKIN_MURDERDRONEVHUNTRESS_SKINDEF_NAME", "V");
            self.SetStringByToken("SYDELIN_SKIN_MURDERDRONEUZIENGI_SKINDEF_NAME", "Uzi");
            self.SetStringByToken("SYDELIN_SKIN_MURDERDRONEJCAP_SKINDEF_NAME", "J");
        }
        #endregion

        #region SkinAdd
        /// <summary>
        /// Detour for SkinDef.Awake that never calls orig, so while it is installed the original
        /// Awake body does not run.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {

        }

        #region BodyCatalog
        /// <summary>
        /// Subscribes the skin events, suppresses SkinDef.Awake while the three SkinDefs are
        /// created by CreateInstance, removes that hook again, then runs the after-catalog step.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();
            MethodInfo awakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            // CreateInstance runs Awake, so this detour must be in place before the Add...Skin
            // calls that create the SkinDefs.
            HookEndpointManager.Add(awakeMethod, new Action<Action<SkinDef>, SkinDef>(Nothing));
            AddHuntressBodyMurderDroneVHuntress_SkinDefSkin();
            AddEngiBodyMurderDroneUziEngi_SkinDefSkin();
            AddCaptainBodyMurderDroneJCap_SkinDefSkin();
            // Removes the Awake detour so SkinDefs created later run their Awake normally.
            HookEndpointManager.Remove(awakeMethod, new Action<Action<SkinDef>, SkinDef>(Nothing));
            AfterBodyCatalogInit();

        }
        #endregion

        #region HuntressBody
        /// <summary>
        /// Raises the Huntress skin event with the plugin instance as sender; each handler receives
        /// the SkinDef and body prefab.
        /// </summary>
        private static void HuntressBodyMurderDroneVHuntress_SkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            HuntressBodyMurderDroneVHuntress_SkinDefSkinAddedEvent?.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Builds the Huntress skin and appends it to the body. A missing prefab, ModelLocator or
        /// ModelSkinController logs a warning and returns before anything changes. A failure inside
        /// a TryCatchThrow step is logged with that step's label, and the skin is only appended and
        /// announced once every step has succeeded.
        /// </summary>
        private static void AddHuntressBodyMurderDroneVHuntress_SkinDefSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "MurderDroneVHuntress_SkinDef";
            try
            {
                GameObject bodyGameObject = BodyCatalog.FindBodyPrefab(bodyName);
                // Unity objects use an overloaded boolean test, so a destroyed object counts as
                // missing here just like null.
                if (!bodyGameObject)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }
                ModelLocator modelLocator = bodyGameObject.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                // If modelTransform is null this throws, and the general catch below logs it.
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true includes inactive renderers; the fixed indices below rely on the
                // hierarchy order of this list, and this skin reads up to index 11, so the model
                // needs at least 12 renderers.
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                // Created while the Awake detour from BodyCatalogInit is installed, so
                // SkinDef.Awake's body is skipped here.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                // Each labelled step turns any exception into a FieldException carrying that
                // label, which the matching catch logs as the field causing the issue.
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Icons\\MurderDroneVHuntress_SkinDefIcon.png");
                });
                // Set outside TryCatchThrow, so a failure here goes to the general catch without a
                // field label.
                skin.name = skinName;
                skin.nameToken = "SYDELIN_SKIN_MURDERDRONEVHUNTRESS_SKINDEF_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                // Sets renderers 0 and 11 inactive while this skin is applied.
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                    {
                        new SkinDef.GameObjectActivation
                        {
                            gameObject = renderers[0].gameObject,
                            shouldActivate = false
                        },
                         new SkinDef.GameObjectActivation
                        {
                            gameObject = renderers[11].gameObject,
                            shouldActivate = false
                        }
                    };
                });
                // Both entries use the same bundled material on renderers 10 and 1, the same two
                // renderers whose meshes are replaced below.
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Vanilla/Huntress/MurderDroneV/MD_V_HuntMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[10]
                        },
                          new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Vanilla/Huntress/MurderDroneV/MD_V_HuntMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[1]
                        }
                    };
                });
                // Swaps the meshes on renderers 1 and 10; an index past the end of the list throws
                // and is reported under this label.
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Meshes\\BodyBow.mesh"),
                            renderer = renderers[1]
                        },
                       new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Meshes\\MurderDroneVBody.mesh"),
                            renderer = renderers[10]
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                // Array.Resize allocates a longer array and copies the old entries; for example, 3
                // skins become 4 and the new skin goes at index 3.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // The catalog's entry for this body still points to the old array after the
                // resize, so it is replaced with the new one.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyGameObject)] = modelSkinController.skins;
                // Raised only after the skin is in both arrays, so handlers see a fully attached
                // skin.
                HuntressBodyMurderDroneVHuntress_SkinDefSkinAdded(skin, bodyGameObject);
            }
            catch (FieldException e)
            {
                // Handles failures from labelled steps: the label goes in the second warning and
                // the underlying exception is logged as an error. This catch must come before the
                // general one because FieldException derives from Exception.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }
        #endregion

        #region EngiBody
        /// <summary>
        /// Raises the Engi skin event with the plugin instance as sender.
        /// </summary>
        private static void EngiBodyMurderDroneUziEngi_SkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            EngiBodyMurderDroneUziEngi_SkinDefSkinAddedEvent?.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Same flow as the Huntress builder, for the Engi body, with a single renderer entry and a
        /// single mesh replacement.
        /// </summary>
        private static void AddEngiBodyMurderDroneUziEngi_SkinDefSkin()
        {
            string bodyName = "EngiBody";
            string skinName = "MurderDroneUziEngi_SkinDef";
            try
            {
                GameObject bodyGameObject = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyGameObject)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }
                ModelLocator modelLocator = bodyGameObject.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // This skin reads index 4 only, so the model needs at least five renderers.
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Icons\\MurderDroneUziEngi_SkinDefIcon.png");
                });
                skin.name = skinName;
                skin.nameToken = "SYDELIN_SKIN_MURDERDRONEUZIENGI_SKINDEF_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                // No child objects are activated or deactivated by this skin.
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                // Uses the material whose shader ReplaceShaders set during Start, on the same
                // renderer whose mesh is replaced below.
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Vanilla/Engineer/MurderDroneUzi/MD_Uzi_EngiMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[4]
                        }
                    };
                });
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Meshes\\EngiMurderDroneVBody.mesh"),
                            renderer = renderers[4]
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                // Appends the skin at the end of the controller's array and points the catalog
                // entry at the new array.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyGameObject)] = modelSkinController.skins;
                // The Engi event gets no handler in BeforeBodyCatalogInit, so this call only does
                // something if another subscriber has been added.
                EngiBodyMurderDroneUziEngi_SkinDefSkinAdded(skin, bodyGameObject);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }
        #endregion

        #region CaptainBody
        /// <summary>
        /// Raises the Captain skin event with the plugin instance as sender; the extension's
        /// handler passes the SkinDef to the manager.
        /// </summary>
        private static void CaptainBodyMurderDroneJCap_SkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            CaptainBodyMurderDroneJCap_SkinDefSkinAddedEvent?.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Same flow as the Huntress builder, for the Captain body, with two renderer entries and
        /// seven mesh replacements.
        /// </summary>
        private static void AddCaptainBodyMurderDroneJCap_SkinDefSkin()
        {
            string bodyName = "CaptainBody";
            string skinName = "MurderDroneJCap_SkinDef";
            try
            {
                GameObject bodyGameObject = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyGameObject)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }
                ModelLocator modelLocator = bodyGameObject.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // This skin reads indices 0 through 6, so the model needs at least seven
                // renderers.
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Icons\\MurderDroneJCap_SkinDefIcon.png");
                });
                skin.name = skinName;
                skin.nameToken = "SYDELIN_SKIN_MURDERDRONEJCAP_SKINDEF_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                // No child objects are toggled by this skin.
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Vanilla/Captain/MurderDroneJ/MurderDroneJMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Vanilla/Captain/MurderDroneJ/MurderDroneJMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[4]
                        }
                    };
                });
                // Covers renderers 0 to 6: 0 and 4 get their own meshes, and the other five all
                // get the same J_Empty mesh from the bundle.
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Meshes\\J_Body.mesh"),
                            renderer = renderers[0]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Meshes\\J_Empty.mesh"),
                            renderer = renderers[1]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Meshes\\J_Empty.mesh"),
                            renderer = renderers[2]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Meshes\\J_Empty.mesh"),
                            renderer = renderers[3]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Meshes\\J_CapGunArm.mesh"),
                            renderer = renderers[4]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Meshes\\J_Empty.mesh"),
                            renderer = renderers[5]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MurderDr0ne_Skinpack\\Meshes\\J_Empty.mesh"),
                            renderer = renderers[6]
                        },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                // Appends the new skin after the existing ones, for example at index 2 when the
                // controller held two skins.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // Refreshes the catalog entry so it points at the resized array.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyGameObject)] = modelSkinController.skins;
                // Hands the finished skin to the Captain event's handlers.
                CaptainBodyMurderDroneJCap_SkinDefSkinAdded(skin, bodyGameObject);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }
        #endregion

        /// <summary>
        /// Marks which labelled step failed: Message holds the label passed to TryCatchThrow and
        /// InnerException the exception that step threw.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// Runs one assignment step and rethrows any exception as a FieldException labelled with
        /// the step name; a null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                // Catching the base Exception means any error in the step, including an index out
                // of range, gets the label.
                throw new FieldException(message, e);
            }
        }
        #endregion
    }
}
