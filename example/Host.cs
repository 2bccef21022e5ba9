// Does the host's part that the game and BepInEx's chainloader do: builds the survivor bodies, starts the plugin, makes the BodyCatalog available and loads the language.
using System.Reflection;
using RoR2;
using UnityEngine;

namespace MurderDr0ne_Skinpack.Example
{
    public static class Host
    {
        /// <summary>
        /// One shared instance: Program stores the DEFAULT_SKIN text in it before Start and reads
        /// every skin name back from it.
        /// </summary>
        public static readonly Language Language = new Language();
        /// <summary>
        /// Null until Start fills it; Program relies on the order HuntressBody, EngiBody,
        /// CaptainBody at indexes 0, 1 and 2.
        /// </summary>
        public static GameObject[] Bodies;

        public static void Start()
        {
            // Each call gives a name, a renderer count and a bone count, e.g. HuntressBody gets 12
            // renderers sharing 50 bones.
            Bodies = new GameObject[] { BuildBody("HuntressBody", 12, 50), BuildBody("EngiBody", 5, 10), BuildBody("CaptainBody", 7, 70) };
            // Registered before the plugin's Start runs, so the catalog already holds these
            // prefabs during Start.
            BodyCatalog.SetBodyPrefabs(Bodies);
            MurderDr0ne_SkinpackPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<MurderDr0ne_SkinpackPlugin>();
            // Start is a non-public instance method, so it is called through reflection; without
            // such a method GetMethod gives null and Invoke throws.
            typeof(MurderDr0ne_SkinpackPlugin).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
            BodyCatalog.availability.MakeAvailable();
            Language.LoadStrings();
        }

        // A body prefab whose ModelLocator points at a model with a ModelSkinController holding a default skin, and renderers sharing one armature.
        public static GameObject BuildBody(string bodyName, int rendererCount, int boneCount)
        {
            GameObject body = new GameObject(bodyName);
            GameObject model = new GameObject("mdl" + bodyName);
            model.transform.parent = body.transform;
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            Transform[] bones = new Transform[boneCount];
            for (int i = 0; i < boneCount; i++)
            {
                bones[i] = new GameObject(i == 0 ? "pelvis" : i == 1 ? "head" : "bone" + i).transform;
                // Pelvis sits under the model and every other bone, head included, directly under
                // pelvis, so with 10 bones the tree is pelvis with 9 children.
                bones[i].parent = i == 0 ? model.transform : bones[0];
            }
            for (int i = 0; i < rendererCount; i++)
            {
                GameObject mesh = new GameObject(bodyName + "Mesh" + i);
                mesh.transform.parent = model.transform;
                SkinnedMeshRenderer renderer = mesh.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMaterial = new Material { name = bodyName + "Mat" };
                renderer.sharedMesh = new Mesh { name = mesh.name };
                // Every renderer gets the same array, so all of them start on one bone list.
                renderer.bones = bones;
            }
            SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skin" + bodyName + "Default";
            defaultSkin.nameToken = "DEFAULT_SKIN";
            model.AddComponent<ModelSkinController>().skins = new SkinDef[] { defaultSkin };
            return body;
        }
    }
}
