/*
 * xUnit tests that run against the plugin once the host has started it, reading the skins it
 * appended through each body's ModelLocator and ModelSkinController. The theory and facts check
 * the appended skins, their name strings and the accessories the skins attach on Apply. The
 * warning tests swap the catalog to bodies built on the spot, run the plugin's catalog step by
 * reflection and read what it printed. The shared catalog is restored afterwards, so tests that
 * read the started host still see its own bodies.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MurderDr0ne_Skinpack.Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace MurderDr0ne_Skinpack.Tests
{
    // The plugin starts once per process, as in the game: every test shares the host's started plugin.
    public class StartedHost
    {
        public StartedHost()
        {
            Host.Start();
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit construct StartedHost before this class's first test and hand the
    /// same instance to all of them.
    /// </summary>
    public class PluginTests : IClassFixture<StartedHost>
    {
        /// <summary>
        /// The model is the game object that the body's ModelLocator points to, not the body
        /// itself.
        /// </summary>
        private static GameObject Model(GameObject body)
        {
            return body.GetComponent<ModelLocator>().modelTransform.gameObject;
        }

        /// <summary>
        /// This is the same array instance that the catalog test below expects to find in
        /// BodyCatalog.skins for the body.
        /// </summary>
        private static SkinDef[] Skins(GameObject body)
        {
            return Model(body).GetComponent<ModelSkinController>().skins;
        }

        [Fact]
        public void StartPutsTheGameShaderOnTheUziMaterial()
        {
            Material material = Skins(Host.Bodies[1])[1].rendererInfos[0].defaultMaterial;
            Assert.Equal("MD_Uzi_EngiMat", material.name);
            Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", material.shader.name);
        }

        /// <summary>
        /// Each entry is written as name@index, where index is the renderer's position in the
        /// model's GetComponentsInChildren&lt;Renderer&gt;(true) order; -1 would mean a renderer
        /// outside the model. For body 0, "0 11" says the skin turns off the objects holding
        /// renderers 0 and 11. skins[1] is the appended skin and the total must be 2.
        /// </summary>
        [Theory]
        [InlineData(0, "SYDELIN_SKIN_MURDERDRONEVHUNTRESS_SKINDEF_NAME", "MurderDroneVHuntress_SkinDefIcon", "MD_V_HuntMat@10 MD_V_HuntMat@1", "BodyBow@1 MurderDroneVBody@10", "0 11")]
        [InlineData(1, "SYDELIN_SKIN_MURDERDRONEUZIENGI_SKINDEF_NAME", "MurderDroneUziEngi_SkinDefIcon", "MD_Uzi_EngiMat@4", "EngiMurderDroneVBody@4", "")]
        [InlineData(2, "SYDELIN_SKIN_MURDERDRONEJCAP_SKINDEF_NAME", "MurderDroneJCap_SkinDefIcon", "MurderDroneJMat@0 MurderDroneJMat@4", "J_Body@0 J_Empty@1 J_Empty@2 J_Empty@3 J_CapGunArm@4 J_Empty@5 J_Empty@6", "")]
        public void SkinsAreAppendedToTheModelAndTheCatalog(int body, string nameToken, string icon, string materials, string meshes, string deactivated)
        {
            SkinDef[] skins = Skins(Host.Bodies[body]);
            Renderer[] renderers = Model(Host.Bodies[body]).GetComponentsInChildren<Renderer>(true);
            SkinDef skin = skins[1];
            Assert.Equal(2, skins.Length);
            Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(Host.Bodies[body])]);
            Assert.Equal(nameToken, skin.nameToken);
            Assert.Equal(icon, skin.icon.name);
            Assert.Equal(materials, string.Join(" ", skin.rendererInfos.Select(info => info.defaultMaterial.name + "@" + Array.IndexOf(renderers, info.renderer))));
            Assert.Equal(meshes, string.Join(" ", skin.meshReplacements.Select(replacement => replacement.mesh.name + "@" + Array.IndexOf(renderers, replacement.renderer))));
            Assert.Equal(deactivated, string.Join(" ", skin.gameObjectActivations.Where(activation => !activation.shouldActivate).Select(activation => Array.IndexOf(renderers, activation.gameObject.GetComponent<Renderer>()))));
        }

        [Fact]
        public void LoadedStringsNameTheSkins()
        {
            Assert.Equal("V", Host.Language.GetLocalizedStringByToken("SYDELIN_SKIN_MURDERDRONEVHUNTRESS_SKINDEF_NAME"));
            Assert.Equal("Uzi", Host.Language.GetLocalizedStringByToken("SYDELIN_SKIN_MURDERDRONEUZIENGI_SKINDEF_NAME"));
            Assert.Equal("J", Host.Language.GetLocalizedStringByToken("SYDELIN_SKIN_MURDERDRONEJCAP_SKINDEF_NAME"));
        }

        [Fact]
        public void AccessoriesComeWithTheSkinAndGoWithAnother()
        {
            AssertAccessories(Host.Bodies[2], ("headAddon", "head", 14), ("tail01", "pelvis", 66));
            AssertAccessories(Host.Bodies[0], ("Tail01", "pelvis", 48));
        }

        /// <summary>
        /// Apply runs twice, so the length check on the bones catches an accessory added twice. For
        /// body 0 with one accessory, the bones must grow by exactly one and Tail01 must sit at
        /// index 48. Reapplying skin 0 must then remove the accessories and leave the first
        /// renderer's bones equal, element by element, to the array captured before any Apply.
        /// </summary>
        private static void AssertAccessories(GameObject body, params (string name, string parent, int boneIndex)[] accessories)
        {
            GameObject model = Model(body);
            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Transform[] bones = renderers[0].bones;
            Skins(body)[1].Apply(model);
            Skins(body)[1].Apply(model);
            foreach ((string name, string parent, int boneIndex) in accessories)
            {
                Transform accessory = model.GetComponentsInChildren<Transform>(true).Single(transform => transform.name == name);
                Assert.Equal(parent, accessory.parent.name);
                Assert.Same(accessory, accessory.gameObject.GetComponent<DynamicBone>().m_Root);
                Assert.Same(accessory, renderers[0].bones[boneIndex]);
            }
            Assert.Equal(bones.Length + accessories.Length, renderers[0].bones.Length);
            // All renderers must end up sharing one bones array instance, not copies.
            Assert.All(renderers, renderer => Assert.Same(renderers[0].bones, renderer.bones));
            Skins(body)[0].Apply(model);
            Assert.DoesNotContain(model.GetComponentsInChildren<Transform>(true), transform => accessories.Any(accessory => accessory.name == transform.name));
            Assert.Equal(bones, renderers[0].bones);
        }

        /// <summary>
        /// SetBodyPrefabs replaces BodyCatalog.skins with a fresh array of nulls, so the old array
        /// is saved first and put back after the host's bodies are restored. Without that, later
        /// tests would find no skins in the catalog. The restore runs in finally, so it still
        /// happens when the invoked method throws.
        /// </summary>
        private static string AddSkinsTo(params GameObject[] bodies)
        {
            SkinDef[][] skins = BodyCatalog.skins;
            BodyCatalog.SetBodyPrefabs(bodies);
            try
            {
                return CaptureLog(() => typeof(MurderDr0ne_SkinpackPlugin).GetMethod("BodyCatalogInit", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            }
            finally
            {
                BodyCatalog.SetBodyPrefabs(Host.Bodies);
                BodyCatalog.skins = skins;
            }
        }

        /// <summary>
        /// Console.Out is put back in finally, so a throwing action cannot leave later output
        /// redirected; the exception still propagates and fails the calling test.
        /// </summary>
        private static string CaptureLog(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        [Fact]
        public void MissingBodyOrSkinControllerIsWarnedAndTheOtherSkinsAreAdded()
        {
            // The captain body has a ModelLocator but no ModelSkinController, and no HuntressBody
            // is among the bodies given. Both skins must be skipped with a warning while the engi
            // skin is still added.
            GameObject engi = Host.BuildBody("EngiBody", 5, 10);
            GameObject captain = new GameObject("CaptainBody");
            captain.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlCaptainBody").transform;
            string log = AddSkinsTo(engi, captain);
            Assert.Contains("[Warning:MurderDr0ne_Skinpack] Failed to add \"MurderDroneVHuntress_SkinDef\" skin because \"HuntressBody\" doesn't exist", log);
            Assert.Contains("[Warning:MurderDr0ne_Skinpack] Failed to add \"MurderDroneJCap_SkinDef\" skin to \"CaptainBody\" because it doesn't have \"ModelSkinController\" component", log);
            Assert.Equal("SYDELIN_SKIN_MURDERDRONEUZIENGI_SKINDEF_NAME", Skins(engi)[1].nameToken);
        }

        [Fact]
        public void RendererIndexTheModelLacksIsWarnedAsTheFieldAndAddsNoSkin()
        {
            // The only warning checked names the Game Object Activations field. The huntress model
            // must keep just its original skin.
            GameObject huntress = Host.BuildBody("HuntressBody", 3, 50);
            string log = AddSkinsTo(huntress);
            Assert.Contains("[Warning:MurderDr0ne_Skinpack] Field causing issue: Game Object Activations", log);
            Assert.Single(Skins(huntress));
        }

        [Fact]
        public void AccessoryThatFailsIsWarnedAndNeverReachesTheGame()
        {
            // The J skin from the host's third body is applied to a different model built here.
            // Apply must log a warning and an error without throwing: an exception would escape
            // CaptureLog and fail the test.
            GameObject captain = Host.BuildBody("CaptainBody", 7, 20);
            string log = CaptureLog(() => Skins(Host.Bodies[2])[1].Apply(Model(captain)));
            Assert.Contains("[Warning:MurderDr0ne_Skinpack] Failed to apply the modifications of \"MurderDroneJCap_SkinDef\" to \"mdlCaptainBody\"", log);
            Assert.Contains("[Error:MurderDr0ne_Skinpack]", log);
        }
    }
}
