/*
 * Checks texture pack replacement when a stage loads. Pack textures are header-only PNGs placed
 * under plugins/BrineVel/Packs/<pack>, and their dimensions identify which file was used. The
 * stage command names host renderers by their textures, with a slash pairing a main texture with
 * an emission texture. The tests cover material and skybox replacement, a missing pack folder,
 * hiding the cypher spot, and renderers that an additive scene load must not process again.
 */
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TelroVex.Tests
{
    public class TextureTests : PluginTest
    {
        /// <summary>
        /// This reads the main texture of the first shared material on the host renderer at the
        /// given index.
        /// </summary>
        private Texture MainTexture(int renderer) => host.renderers[renderer].sharedMaterials[0].mainTexture;

        private void Pack(string texture, int width, int height) => Write(Path.Combine("plugins", "BrineVel", "Packs", "Mine", texture + ".png"), Png(width, height));

        [Fact]
        public void StageLoad_ReplacesMainAndEmissionTexturesFromThePack()
        {
            Pack("brick", 128, 32);
            Pack("glow", 16, 16);
            Load("[Texture Pack]", "ActivePack = Mine");
            // Renderer 0 gets brick as its main texture and glow as its emission. Renderer 1,
            // wall, has no pack file, so it keeps its 64-wide texture.
            Run("stage 5 brick/glow wall");

            Material replaced = host.renderers[0].sharedMaterials[0];
            Assert.Equal((128, 32), (replaced.mainTexture.width, replaced.mainTexture.height));
            Assert.Equal(16, replaced.GetTexture("_EmissionMap").width);
            Assert.True(replaced.IsKeywordEnabled("_EMISSION"));
            // The replaced material is a copy, as its Instance suffix shows.
            Assert.Equal("brick (Instance)", replaced.name);
            Assert.Equal(64, MainTexture(1).width);
        }

        [Fact]
        public void StageLoad_ClonesTheSkyboxWithThePackTexture()
        {
            Pack("skybox", 1024, 512);
            Load("[Texture Pack]", "ActivePack = Mine");
            Run("stage 5");

            Texture sky = RenderSettings.skybox.mainTexture;
            Assert.Equal((1024, 512), (sky.width, sky.height));
        }

        [Fact]
        public void MissingPackFolder_IsCreatedAndNothingReplaced()
        {
            // No pack folder exists, so Load creates it and the brick material keeps its own name.
            Load("[Texture Pack]", "ActivePack = Missing");
            Run("stage 5 brick");

            Assert.True(Directory.Exists(Path.Combine(game, "BepInEx", "plugins", "BrineVel", "Packs", "Missing")));
            Assert.Equal("brick", host.renderers[0].sharedMaterials[0].name);
        }

        [Fact]
        public void HideCypherSpot_HidesTheSelectionSpotRenderer()
        {
            Pack("wall", 8, 8);
            Load("[Texture Pack]", "ActivePack = Mine", "[Visuals]", "HideCypherSpot = true");
            // The renderer named characterSelectSpotTex is disabled, while wall stays enabled even
            // though a pack texture exists for it.
            Run("stage 5 characterSelectSpotTex wall");

            Assert.False(host.renderers[0].enabled);
            Assert.True(host.renderers[1].enabled);
        }

        [Fact]
        public void AdditiveLoad_LeavesProcessedRenderersAlone()
        {
            Pack("brick", 128, 32);
            Load("[Texture Pack]", "ActivePack = Mine");
            Run("stage 5 brick");
            // Renderer 0 is given a fresh 64-wide brick material after processing. It must keep
            // that material, because it was already handled.
            Material fresh = new Material("brick");
            fresh.SetTexture("_MainTex", new Texture2D(64, 64) { name = "brick" });
            host.renderers[0].sharedMaterials = new[] { fresh };
            Renderer added = null;
            SceneManager.LoadScene("extra", LoadSceneMode.Additive, () =>
            {
                added = new GameObject("added").AddComponent<Renderer>();
                // The additive scene brings in a new renderer with a copy of the material and
                // reparents renderer 0 under it. Only the new renderer should be given the
                // 128-wide pack texture.
                added.sharedMaterials = new[] { new Material(fresh) };
                host.renderers[0].transform.parent = added.transform;
            });

            Assert.Equal(64, MainTexture(0).width);
            Assert.Equal(128, added.sharedMaterials[0].mainTexture.width);
        }
    }
}
