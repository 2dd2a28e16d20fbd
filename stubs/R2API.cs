// Stand-in for R2API (its LanguageAPI and Skins modules): adds tokens to the game's language and skins
// to a character's skin list.
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        /// <summary>
        /// Writes into the game's own string table, whereas R2API keeps added tokens in a table of
        /// its own and answers lookups for them.
        /// </summary>
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public class SkinDefParamsInfo
    {
        public string Name, NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info) => new SkinDef
        {
            name = info.Name,
            nameToken = info.NameToken,
            icon = info.Icon,
            rootObject = info.RootObject,
            baseSkins = info.BaseSkins,
            rendererInfos = info.RendererInfos,
            meshReplacements = info.MeshReplacements
        };

        public static bool AddSkinToCharacter(GameObject bodyPrefab, SkinDef skin)
        {
            var model = bodyPrefab.GetComponentInChildren(typeof(CharacterModel), true);
            var controller = model ? (ModelSkinController)model.GetComponent(typeof(ModelSkinController)) : null;
            if (!controller || skin.rootObject != model.gameObject)
            {
                Console.WriteLine($"[Error:R2API.Skins] {skin.name} was not added to {bodyPrefab.name}: no skin controller, or the skin is not for its model.");
                return false;
            }
            var skins = controller.skins ?? new SkinDef[0];
            skin.skinIndex = skins.Length;
            controller.skins = skins.Concat(new[] { skin }).ToArray();
            return true;
        }
    }
}
