// Starts the plugin under the stand-in host and prints what a player would see.
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace MurderDr0ne_Skinpack.Example
{
    public static class Program
    {
        public static void Main()
        {
            // Set before Host.Start so the token already has its text when the skins are printed.
            Host.Language.SetStringByToken("DEFAULT_SKIN", "Default");
            Host.Start();
            foreach (GameObject body in Host.Bodies)
            {
                // FindBodyIndex's result is cast to int to index the catalog's per-body skin
                // arrays.
                SkinDef[] skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)];
                Console.WriteLine(body.name + " skins: " + string.Join(", ", skins.Select(skin => Host.Language.GetLocalizedStringByToken(skin.nameToken))));
            }
            // Bodies[1] is EngiBody; its skins array needs an entry at index 1, or this throws.
            Material uziMaterial = Skins(Host.Bodies[1])[1].rendererInfos[0].defaultMaterial;
            Console.WriteLine("Uzi material " + uziMaterial.name + " has shader " + uziMaterial.shader.name);
            ShowAccessories(Host.Bodies[2], "headAddon", "tail01");
            // Names match exactly and case-sensitively, so Tail01 does not match a transform named
            // tail01.
            ShowAccessories(Host.Bodies[0], "Tail01");
        }

        private static SkinDef[] Skins(GameObject body)
        {
            return body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins;
        }

        private static void ShowAccessories(GameObject body, params string[] accessoryNames)
        {
            GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            // Skins are applied last to first, so each pass switches the model from the skin just
            // shown to the one before it, ending on index 0.
            foreach (SkinDef skin in Skins(body).Reverse())
            {
                skin.Apply(model);
                // Bones are read from the first renderer after Apply, so they include any bones
                // the new skin inserted.
                Transform[] bones = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones;
                Transform[] accessories = model.GetComponentsInChildren<Transform>(true).Where(transform => accessoryNames.Contains(transform.name)).ToArray();
                Console.WriteLine(Host.Language.GetLocalizedStringByToken(skin.nameToken) + " on " + body.name + ": " + bones.Length + " bones, " + accessories.Length + " accessories");
                foreach (Transform accessory in accessories)
                {
                    // IndexOf gives -1 for an accessory not in the bone list; every listed
                    // accessory needs a DynamicBone, or reading m_Root throws.
                    Console.WriteLine("  " + accessory.name + " hangs under " + accessory.parent.name + " as bone " + Array.IndexOf(bones, accessory) + ", DynamicBone root " + accessory.gameObject.GetComponent<DynamicBone>().m_Root.name);
                }
            }
        }
    }
}
