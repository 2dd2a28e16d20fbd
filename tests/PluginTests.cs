using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.UI.MainMenu;
using TetoCommandoSkin;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    // The plugin started as the example starts it: game content, then the loader adding the plugin.
    public class PluginTests
    {
        /// <summary>
        /// The folder of the built plugin assembly, where the tests expect TetoSkin.rskn and where
        /// the debug export is written.
        /// </summary>
        static readonly string PluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        /// <summary>
        /// Returns what the plugin printed with the new body and display prefabs; the log covers
        /// only the plugin's start, as the console is put back right after.
        /// </summary>
        static (string log, GameObject body, GameObject display) Start(string settings = "")
        {
            // Plugins of earlier tests stay subscribed to the game's static events: drop them.
            typeof(MainMenuController).GetField("OnMainMenuInitialised", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // A field-like event is backed by a private field of the same name, so setting that
            // field to null drops every handler.
            typeof(SceneManager).GetField("sceneLoaded", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), settings);
            GameContent.Load();
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { new GameObject("BepInEx_Manager").AddComponent<Plugin>(); }
            finally { Console.SetOut(console); }
            var def = SurvivorCatalog.survivorDefs[0];
            return (log.ToString(), def.bodyPrefab, def.displayPrefab);
        }

        static SkinDef[] Skins(GameObject prefab) => ((ModelSkinController)prefab.GetComponentInChildren(typeof(ModelSkinController), true)).skins;

        static SourceModel Teto()
        {
            using (var fs = File.OpenRead(Path.Combine(PluginDir, "TetoSkin.rskn"))) return SourceModel.Read(fs);
        }

        [Fact]
        public void AddsTheSkinToCommando()
        {
            var (log, body, _) = Start();
            Assert.Contains("Kasane Teto skin added to Commando.", log);
            var skins = Skins(body);
            // The rig gives the body two skins, so Teto's is the third, at index 2.
            Assert.Equal(3, skins.Length);
            var skin = skins[2];
            Assert.Equal(2, skin.skinIndex);
            Assert.Equal("Kasane Teto", Language.GetString(skin.nameToken));

            var model = (CharacterModel)body.GetComponentInChildren(typeof(CharacterModel), true);
            var smr = model.mainSkinnedMeshRenderer;
            var mesh = skin.meshReplacements.Single(r => r.renderer == smr).mesh;
            Assert.Equal(Teto().Positions.Length, mesh.vertices.Length);
            foreach (var w in mesh.boneWeights)
            {
                // Each vertex's four weights must sum to 1 to five decimal places, and every bone
                // carrying weight must index into the renderer's bone list.
                Assert.Equal(1, w.weight0 + w.weight1 + w.weight2 + w.weight3, 5);
                Assert.All(new[] { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) }
                    .Where(b => b.Item2 > 0), b => Assert.InRange(b.Item1, 0, smr.bones.Length - 1));
            }
            Assert.Equal("TetoAtlas", skin.rendererInfos.Single(r => r.renderer == smr).defaultMaterial.mainTexture.name);
        }

        [Fact]
        public void PutsTheSkinOnTheCharacterSelectPreviewOnce()
        {
            var (_, body, display) = Start();
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // Adding the menu runs Awake, which raises OnMainMenuInitialised, and the
                // display's list is expected to be filled in by then.
                new GameObject("MainMenu").AddComponent<MainMenuController>();
                var shown = Skins(display).ToArray();
                Assert.Equal(3, shown.Length);
                Assert.Equal("Kasane Teto", Language.GetString(shown[2].nameToken));
                Assert.Equal(2, shown[2].skinIndex);
                var displayModel = display.GetComponentInChildren(typeof(CharacterModel), true).gameObject;
                // The display rig has only the default skin, so slot 1 must be the body's second
                // skin, pointed at the display's own model.
                Assert.Same(displayModel, shown[1].rootObject);
                Assert.Equal(Skins(body)[1].nameToken, shown[1].nameToken);

                SceneManager.LoadScene("lobby");
                // Loading the lobby raises sceneLoaded; the list must stay the same, and the
                // placement must be logged once across both events.
                Assert.Equal(shown, Skins(display));
                Assert.Single(log.ToString().Split('\n'), l => l.Contains("Character-select preview: Teto placed in display slot 2 of 3."));
            }
            finally { Console.SetOut(console); }
        }

        [Fact]
        public void ExportsTheDebugObj()
        {
            var obj = Path.Combine(PluginDir, "TetoCommandoSkin_debug.obj");
            try
            {
                // These settings turn on the debug export, which must write one "v " line per
                // vertex.
                Start("[Debug]\nExportDebugObj = true\n");
                Assert.Equal(Teto().Positions.Length, File.ReadLines(obj).Count(l => l.StartsWith("v ")));
            }
            finally { File.Delete(obj); }
        }

        [Fact]
        public void BoneOverridesFromTheSettingsMoveARole()
        {
            // The entry without an equals sign and the empty one after the last semicolon must not
            // stop the valid override or the skin.
            var (log, _, _) = Start("[Fitting]\nBoneOverrides = hand.l=ForeArm_L;no-equals-sign;\n");
            Assert.Contains("hand.l: ForeArm_L (override)", log);
            Assert.Contains("hand.r: Hand_R (ChildLocator)", log);
            Assert.Contains("Kasane Teto skin added to Commando.", log);
        }

        [Fact]
        public void AMissingModelFileIsLoggedAndAddsNoSkin()
        {
            var file = Path.Combine(PluginDir, "TetoSkin.rskn");
            // The model file is moved aside and put back in finally, so the other tests still find
            // it.
            File.Move(file, file + ".away");
            try
            {
                var (log, body, _) = Start();
                Assert.Contains("Teto skin was not added", log);
                // Only the rig's own two skins remain.
                Assert.Equal(2, Skins(body).Length);
            }
            finally { File.Move(file + ".away", file); }
        }
    }
}
