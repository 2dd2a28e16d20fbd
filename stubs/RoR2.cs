// Stand-in for the game: the RoR2 types the plugin reaches by reflection, ChildLocator, and Unity's
// Addressables registry that serves the game's content by address. GameContent.Load builds that
// content; its Commando rig is this project's own invention, not the game's.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

public class ChildLocator : MonoBehaviour
{
    internal readonly Dictionary<string, Transform> children = new Dictionary<string, Transform>();

    public Transform FindChild(string childName) => children.TryGetValue(childName, out var t) ? t : null;
}

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        public SkinnedMeshRenderer mainSkinnedMeshRenderer;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class SkinDef : Object
    {
        public int skinIndex;
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public SkinDefParams.MeshReplacement[] meshReplacements = new SkinDefParams.MeshReplacement[0];
    }

    public class SkinDefParams : Object
    {
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }
    }

    public class SurvivorDef : Object
    {
        public GameObject bodyPrefab, displayPrefab;
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef[] survivorDefs { get; internal set; } = new SurvivorDef[0];
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // An unknown token reads as itself.
        public static string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class GameContent
    {
        // World positions, y up, the character's left along -x: tall, arms hanging at about 45 degrees.
        private static readonly (string name, string parent, Vector3 at, bool skinned)[] Bones =
        {
            ("ROOT", null, new Vector3(0, 0, 0), false),
            ("pelvis", "ROOT", new Vector3(0, 1.05f, 0), true),
            ("spine", "pelvis", new Vector3(0, 1.22f, 0.02f), true),
            ("chest", "spine", new Vector3(0, 1.42f, 0.03f), true),
            ("neck", "chest", new Vector3(0, 1.68f, 0), true),
            ("head", "neck", new Vector3(0, 1.78f, 0.02f), true),
            ("clavicle.l", "chest", new Vector3(-0.06f, 1.6f, 0.02f), true),
            ("UpperArm_L", "clavicle.l", new Vector3(-0.2f, 1.6f, 0), true),
            ("ForeArm_L", "UpperArm_L", new Vector3(-0.4f, 1.4f, 0.02f), true),
            ("Hand_L", "ForeArm_L", new Vector3(-0.58f, 1.22f, 0.04f), true),
            ("muzzle.l", "Hand_L", new Vector3(-0.66f, 1.17f, 0.15f), false),
            ("clavicle.r", "chest", new Vector3(0.06f, 1.6f, 0.02f), true),
            ("UpperArm_R", "clavicle.r", new Vector3(0.2f, 1.6f, 0), true),
            ("ForeArm_R", "UpperArm_R", new Vector3(0.4f, 1.4f, 0.02f), true),
            ("Hand_R", "ForeArm_R", new Vector3(0.58f, 1.22f, 0.04f), true),
            ("muzzle.r", "Hand_R", new Vector3(0.66f, 1.17f, 0.15f), false),
            ("thigh.l", "pelvis", new Vector3(-0.11f, 1, 0), true),
            ("calf.l", "thigh.l", new Vector3(-0.12f, 0.55f, 0.03f), true),
            ("foot.l", "calf.l", new Vector3(-0.12f, 0.1f, -0.02f), true),
            ("thigh.r", "pelvis", new Vector3(0.11f, 1, 0), true),
            ("calf.r", "thigh.r", new Vector3(0.12f, 0.55f, 0.03f), true),
            ("foot.r", "calf.r", new Vector3(0.12f, 0.1f, -0.02f), true),
        };

        // The locator names only some roles; the rest are found by bone name.
        private static readonly Dictionary<string, string> Located = new Dictionary<string, string>
        {
            ["Pelvis"] = "pelvis", ["Chest"] = "chest", ["Head"] = "head",
            ["HandL"] = "Hand_L", ["HandR"] = "Hand_R", ["FootL"] = "foot.l", ["FootR"] = "foot.r"
        };

        // Builds Commando's body and display prefabs, their shader and material, registers them by
        // address and in the survivor catalog. Each call builds them anew.
        public static void Load()
        {
            var shader = new Shader("Hopoo Games/Deferred/Standard", "_MainTex", "_Color", "_NormalTex", "_EmColor", "_Smoothness");
            var material = new Material(shader) { name = "matCommandoDualies" };
            Language.strings["COMMANDO_DEFAULT_SKIN_NAME"] = "Default";
            Language.strings["COMMANDO_ALT_SKIN_NAME"] = "Hornet";
            var body = Rig("CommandoBody", material, "COMMANDO_DEFAULT_SKIN_NAME", "COMMANDO_ALT_SKIN_NAME");
            var display = Rig("CommandoDisplay", material, "COMMANDO_DEFAULT_SKIN_NAME");
            Addressables.registry.Clear();
            Addressables.registry["RoR2/Base/Commando/CommandoBody.prefab"] = body;
            Addressables.registry["RoR2/Base/Commando/CommandoDisplay.prefab"] = display;
            Addressables.registry["RoR2/Base/Commando/matCommandoDualies.mat"] = material;
            Addressables.registry["RoR2/Base/Shaders/HGStandard.shader"] = shader;
            SurvivorCatalog.survivorDefs = new[] { new SurvivorDef { name = "Commando", bodyPrefab = body, displayPrefab = display } };
        }

        private static GameObject Rig(string prefabName, Material material, params string[] skinTokens)
        {
            var prefab = new GameObject(prefabName);
            var model = new GameObject("mdlCommando");
            model.transform.parent = prefab.transform;
            var meshObject = new GameObject("CommandoMesh");
            meshObject.transform.parent = model.transform;
            var bones = new Dictionary<string, Transform>();
            foreach (var b in Bones)
            {
                var t = new GameObject(b.name).transform;
                t.parent = b.parent == null ? model.transform : bones[b.parent];
                t.localPosition = b.at - t.parent.position;
                bones[b.name] = t;
            }

            var smr = meshObject.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMaterial = material;
            smr.bones = Bones.Where(b => b.skinned).Select(b => bones[b.name]).ToArray();
            // The mesh was bound in the prefab's pose.
            smr.sharedMesh = new Mesh
            {
                name = "mdlCommandoMesh",
                bindposes = smr.bones.Select(b => b.worldToLocalMatrix * smr.transform.localToWorldMatrix).ToArray()
            };
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.mainSkinnedMeshRenderer = smr;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = material } };
            var locator = model.AddComponent<ChildLocator>();
            foreach (var kv in Located) locator.children[kv.Key] = bones[kv.Value];
            model.AddComponent<ModelSkinController>().skins = skinTokens
                .Select((token, i) => new SkinDef { name = "skin" + prefabName + i, nameToken = token, rootObject = model, skinIndex = i })
                .ToArray();
            return prefab;
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public class MainMenuController : MonoBehaviour
    {
        public static event Action OnMainMenuInitialised;

        // The menu is ready as soon as it is added to a game object.
        private void Awake() => OnMainMenuInitialised?.Invoke();
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly Dictionary<object, Object> registry = new Dictionary<object, Object>();

        /// <summary>
        /// An unknown address throws here at once, whereas Unity's Addressables gives a failed
        /// handle whose WaitForCompletion returns null and logs the error.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            registry.TryGetValue(key, out var asset)
                ? new AsyncOperationHandle<T>((T)(object)asset)
                : throw new KeyNotFoundException("No asset at address " + key);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}
