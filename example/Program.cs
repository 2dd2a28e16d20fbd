// Does the mod loader's part: loads the stand-in game's content, adds the plugin to a game object,
// shows the main menu and loads a scene, then prints Commando's skins and the display's.
using System;
using RoR2;
using RoR2.UI.MainMenu;
using TetoCommandoSkin;
using UnityEngine;
using UnityEngine.SceneManagement;

GameContent.Load();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
new GameObject("MainMenu").AddComponent<MainMenuController>();
SceneManager.LoadScene("lobby");

foreach (var def in SurvivorCatalog.survivorDefs)
    foreach (var prefab in new[] { def.bodyPrefab, def.displayPrefab })
    {
        var skins = ((ModelSkinController)prefab.GetComponentInChildren(typeof(ModelSkinController), true)).skins;
        Console.WriteLine($"{prefab.name} skins:");
        foreach (var skin in skins) Console.WriteLine($"  {skin.skinIndex}: {skin.name} \"{Language.GetString(skin.nameToken)}\"");
    }
