/*
 * Builds an extra Commando skin when the plugin loads. It loads the body prefab through
 * Addressables, fits a bundled mesh onto Commando's skeleton, builds a textured material and an
 * icon, and registers a skin definition with R2API. Game and R2API types are looked up by name at
 * runtime through FindType and accessed through Get and Set, so their member names must match the
 * loaded assemblies. Build must finish before EnsureDisplaySkin runs, because it relies on body
 * and bodySkin. The character-select copy is built lazily and kept at the same skin-list index as
 * the gameplay skin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TetoCommandoSkin
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.bepis.r2api.skins")]
    [BepInDependency("com.bepis.r2api.language")]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string Guid = "drarevex.TetoCommandoSkin";
        public const string Name = "TetoCommandoSkin";
        public const string Version = "1.0.1";

        private const string BodyAddress = "RoR2/Base/Commando/CommandoBody.prefab";
        /// <summary>
        /// Registered with LanguageAPI in Build and set on each skin definition, so the gameplay
        /// skin and the display skin show the same name.
        /// </summary>
        private const string NameToken = "DRAREVEX_SKIN_COMMANDO_TETO_NAME";
        /// <summary>
        /// Get and Set use these flags, so private instance members are reachable but static
        /// members are not.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The fitting entries are read inside FitMesh, so a change only affects meshes that are
        /// fitted later, such as the first display fit.
        /// </summary>
        private ConfigEntry<float> scaleMultiplier;
        private ConfigEntry<string> boneOverrides;
        private ConfigEntry<bool> exportDebugObj;
        private ConfigEntry<float> shoulderLowerPercent;
        private ConfigEntry<float> headRaisePercent;
        private string dir;
        /// <summary>
        /// The loaded Commando body prefab. It is compared by reference in FindDisplayPrefab and
        /// searched for the gameplay skin controller in EnsureDisplaySkin.
        /// </summary>
        private GameObject body;
        /// <summary>
        /// bodySkin is the registered gameplay skin. displaySkin stays null until EnsureDisplaySkin
        /// first builds it, and it is reused after that.
        /// </summary>
        private UnityEngine.Object bodySkin, displaySkin;
        /// <summary>
        /// CreateSkinDef reads material and icon, so Build assigns both before the first skin
        /// definition is created.
        /// </summary>
        private Material material;
        private Sprite icon;
        /// <summary>
        /// Failed lookups are stored as null too, so a type that cannot be found on its first
        /// lookup is not searched for again.
        /// </summary>
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        void Awake()
        {
            // The mesh file, the texture, the icon and the debug OBJ are all resolved against the
            // folder that holds the plugin assembly.
            dir = Path.GetDirectoryName(Info.Location);
            scaleMultiplier = Config.Bind("Fitting", "ScaleMultiplier", 1f,
                "Multiplies the model's overall size after it is fitted to Commando's height.");
            // FitMesh parses this value as semicolon-separated role=name pairs and passes it to
            // the role matcher.
            boneOverrides = Config.Bind("Fitting", "BoneOverrides", "",
                "Only if the log says a bone was matched wrongly: role=ExactBoneName pairs separated by ';', " +
                "e.g. hand.l=hand.l;neck=neck. Roles: " + string.Join(", ", Retargeter.Roles));
            shoulderLowerPercent = Config.Bind("Fitting", "ShoulderLowerPercent", 0f,
                "Lowers the shoulders by this percent of the character's height (negative raises them).");
            headRaisePercent = Config.Bind("Fitting", "HeadRaisePercent", 0f,
                "Raises the neck and head by this percent of the character's height (negative lowers them).");
            exportDebugObj = Config.Bind("Debug", "ExportDebugObj", false,
                "Writes TetoCommandoSkin_debug.obj (the fitted mesh in Commando's bind pose) next to the plugin so it can be inspected.");
            // Any failure during setup is logged and swallowed, so the game keeps running without
            // the skin.
            try { Build(); }
            catch (Exception e) { Logger.LogError("Teto skin was not added: " + e); }
        }

        /// <summary>
        /// Loads the body, fits the mesh, builds the material and icon, registers the name, then
        /// creates and adds the skin. Display hooks are attached only if R2API accepts the skin.
        /// </summary>
        void Build()
        {
            // A null result turns into an exception, which Awake's catch reports as the reason the
            // skin was not added.
            body = LoadAddressable<GameObject>(BodyAddress)
                ?? throw new Exception("could not load " + BodyAddress);
            var model = body.GetComponentInChildren(FindType("RoR2.CharacterModel"), true)
                ?? throw new Exception("CommandoBody has no CharacterModel");
            var smr = MainRenderer(model);
            // The "body" label also makes FitMesh log Commando's skinned bones. The debug OBJ is
            // written only for this fit.
            var mesh = FitMesh(model, smr, "body", exportDebugObj.Value);
            material = MakeMaterial(model, smr);
            icon = LoadIcon();

            // Looks up the LanguageAPI.Add(string, string) overload by reflection and invokes it
            // statically to bind the token to the display name.
            FindType("R2API.LanguageAPI").GetMethod("Add", new[] { typeof(string), typeof(string) })
                .Invoke(null, new object[] { NameToken, "Kasane Teto" });

            bodySkin = CreateSkinDef(model, smr, mesh, "skinCommandoTeto");
            // AddSkinToCharacter returns a bool. On false the method returns early, so the
            // character-select preview is never patched.
            bool ok = (bool)FindType("R2API.Skins").GetMethod("AddSkinToCharacter",
                new[] { typeof(GameObject), FindType("RoR2.SkinDef") }).Invoke(null, new object[] { body, bodySkin });
            Logger.LogInfo(ok ? "Kasane Teto skin added to Commando." : "R2API refused the skin (see R2API log above).");
            if (!ok) return;

            // If the main-menu event is not found, Subscribe does nothing and the scene-load hook
            // below is the only trigger.
            Subscribe("RoR2.UI.MainMenu.MainMenuController", "OnMainMenuInitialised", EnsureDisplaySkin);
            // This handler runs on every scene load. EnsureDisplaySkin returns early when the
            // display skin is already in place.
            SceneManager.sceneLoaded += (s, m) => EnsureDisplaySkin();
        }

        /// <summary>
        /// Mirrors the gameplay skin onto the character-select model: it finds the gameplay skin's
        /// index in the body's skin list and puts a display copy at the same index in the display
        /// model's list. All errors are logged instead of thrown.
        /// </summary>
        void EnsureDisplaySkin()
        {
            try
            {
                var prefab = FindDisplayPrefab();
                if (!prefab) { Logger.LogWarning("Commando display prefab not found; preview not patched."); return; }
                var model = prefab.GetComponentInChildren(FindType("RoR2.CharacterModel"), true);
                if (!model) return;

                var skinCtrlType = FindType("RoR2.ModelSkinController");
                var skinDefType = FindType("RoR2.SkinDef");
                var bodyCtrl = body.GetComponentInChildren(skinCtrlType, true);
                var skins = (Array)Get(bodyCtrl, "skins");
                // Index of the registered skin in the body controller's list. A negative result
                // means the skin was removed from that list after it was added.
                int index = Array.IndexOf(skins, bodySkin);
                if (index < 0) { Logger.LogWarning("Our skin is no longer in Commando's skin list."); return; }

                // If the display model has no skin controller, one is added so the skin list can
                // be assigned below.
                var ctrl = model.GetComponent(skinCtrlType) ?? model.gameObject.AddComponent(skinCtrlType);
                // A missing or non-array skins value is treated as an empty list.
                var current = Get(ctrl, "skins") as Array ?? Array.CreateInstance(skinDefType, 0);
                // The display mesh is fitted against the display model's own renderer because its
                // skeleton can differ from the body's.
                if (!displaySkin)
                {
                    var smr = MainRenderer(model);
                    displaySkin = CreateSkinDef(model, smr, FitMesh(model, smr, "display", false), "skinCommandoTetoDisplay");
                }

                // The skin index is copied so both definitions carry the same index. Any failure
                // here is ignored, because the slot position below is what selects the skin.
                try { Set(displaySkin, "skinIndex", Get(bodySkin, "skinIndex")); } catch { }

                // The display skin must sit at the same position in the character's skin
                // list as the gameplay one, so whichever one a profile has selected is the one
                // shown on the character-select screen.
                if (index < current.Length && current.GetValue(index) == displaySkin) return;
                // Example: with index 3 and a display list of length 1, the grown array has length
                // 4. Slot 0 is kept, slots 1 and 2 get clones of body skins 1 and 2, and slot 3
                // gets the display skin.
                if (current.Length <= index)
                {
                    var grown = Array.CreateInstance(skinDefType, index + 1);
                    Array.Copy(current, grown, current.Length);
                    // The display list's first entry becomes the base skin of each filler, so the
                    // fillers build on the display model's default look.
                    var baseSkin = current.Length > 0 ? current.GetValue(0) as UnityEngine.Object : null;
                    for (int i = current.Length; i < index; i++)
                    {
                        // Each gap is filled with a clone of the gameplay skin at the same index,
                        // so every earlier slot holds a usable definition rather than null.
                        var filler = UnityEngine.Object.Instantiate((UnityEngine.Object)skins.GetValue(i));
                        try { Set(filler, "skinIndex", Get(skins.GetValue(i), "skinIndex")); } catch { }
                        if (baseSkin)
                        {
                            var bases = Array.CreateInstance(skinDefType, 1);
                            bases.SetValue(baseSkin, 0);
                            Set(filler, "baseSkins", bases);
                            // Fillers are pointed at the base skin's root object, or the display
                            // model when that is null, instead of the gameplay body.
                            Set(filler, "rootObject", Get(baseSkin, "rootObject") ?? model.gameObject);
                        }
                        grown.SetValue(filler, i);
                    }
                    current = grown;
                }
                // When the list is already long enough, the entry at this index is overwritten in
                // place.
                current.SetValue(displaySkin, index);
                Set(ctrl, "skins", current);
                Logger.LogInfo($"Character-select preview: Teto placed in display slot {index} of {current.Length}.");
            }
            catch (Exception e) { Logger.LogError("Could not set up the character-select preview: " + e); }
        }

        /// <summary>
        /// Searches the survivor catalog, read as either a static property or a static field, for
        /// the definition whose body prefab is the loaded body. Its display prefab is returned,
        /// which may be null. The Addressables key is used only when no definition matches or the
        /// catalog cannot be read.
        /// </summary>
        GameObject FindDisplayPrefab()
        {
            var catalogType = FindType("RoR2.SurvivorCatalog");
            var defs = (catalogType?.GetProperty("survivorDefs", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as IEnumerable)
                     ?? (catalogType?.GetField("survivorDefs", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as IEnumerable);
            if (defs != null)
                foreach (var def in defs)
                {
                    var o = def as UnityEngine.Object;
                    // Skips null entries and Unity objects that have been destroyed.
                    if (o is null || !o) continue;
                    var prefab = Get(def, "bodyPrefab") as GameObject;
                    if (prefab == body) return Get(def, "displayPrefab") as GameObject;
                }
            return TryLoad<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab");
        }

        /// <summary>
        /// Prefers the model's declared main renderer. Otherwise it takes the child renderer with
        /// the most bones, and First throws if the model has no skinned renderer at all.
        /// </summary>
        static SkinnedMeshRenderer MainRenderer(Component model)
        {
            return (Get(model, "mainSkinnedMeshRenderer") as SkinnedMeshRenderer)
                ?? model.GetComponentsInChildren<SkinnedMeshRenderer>(true).OrderByDescending(r => r.bones.Length).First();
        }

        /// <summary>
        /// Copies the model's base renderer infos, swapping in the new material on the entry for
        /// smr. It adds one mesh replacement for smr, bases the skin on the controller's first skin
        /// if there is one, and asks R2API to build the SkinDef.
        /// </summary>
        UnityEngine.Object CreateSkinDef(Component model, SkinnedMeshRenderer smr, Mesh mesh, string name)
        {
            var rendererInfos = (Array)Get(model, "baseRendererInfos");
            var newInfos = Array.CreateInstance(rendererInfos.GetType().GetElementType(), rendererInfos.Length);
            for (int i = 0; i < rendererInfos.Length; i++)
            {
                var r = rendererInfos.GetValue(i);
                // If the info type is a struct, GetValue returns a boxed copy, so Set edits that
                // copy and SetValue stores it in the new array.
                if ((UnityEngine.Object)Get(r, "renderer") == smr) Set(r, "defaultMaterial", material);
                newInfos.SetValue(r, i);
            }

            var meshReplacementType = FindType("RoR2.SkinDefParams+MeshReplacement");
            var meshReplacement = Activator.CreateInstance(meshReplacementType);
            Set(meshReplacement, "renderer", smr);
            Set(meshReplacement, "mesh", mesh);
            var meshReplacements = Array.CreateInstance(meshReplacementType, 1);
            meshReplacements.SetValue(meshReplacement, 0);

            var skinDefType = FindType("RoR2.SkinDef");
            var ctrl = model.GetComponent(FindType("RoR2.ModelSkinController"));
            var existingSkins = ctrl ? Get(ctrl, "skins") as Array : null;
            // The base-skin array has one entry, the first existing skin, or is empty when there
            // is no controller or its list is empty.
            var baseSkins = Array.CreateInstance(skinDefType, existingSkins != null && existingSkins.Length > 0 ? 1 : 0);
            if (baseSkins.Length > 0) baseSkins.SetValue(existingSkins.GetValue(0), 0);

            var paramsType = FindType("R2API.SkinDefParamsInfo");
            var info = Activator.CreateInstance(paramsType);
            Set(info, "Name", name);
            Set(info, "NameToken", NameToken);
            Set(info, "Icon", icon);
            Set(info, "RootObject", model.gameObject);
            Set(info, "BaseSkins", baseSkins);
            Set(info, "RendererInfos", newInfos);
            Set(info, "MeshReplacements", meshReplacements);

            return (UnityEngine.Object)FindType("R2API.Skins").GetMethod("CreateNewSkinDef", new[] { paramsType }).Invoke(null, new[] { info });
        }

        /// <summary>
        /// Picks a base material in this order: the renderer info's default, the renderer's shared
        /// material, a Commando material, then a fresh material on a fallback shader. It then
        /// copies that base and retextures it with the atlas.
        /// </summary>
        Material MakeMaterial(Component model, SkinnedMeshRenderer smr)
        {
            var rendererInfos = (Array)Get(model, "baseRendererInfos");
            Material original = null;
            foreach (var r in rendererInfos)
                if ((UnityEngine.Object)Get(r, "renderer") == smr)
                    original = Get(r, "defaultMaterial") as Material;
            if (!original) original = smr.sharedMaterial;
            if (!original) original = TryLoad<Material>("RoR2/Base/Commando/matCommandoDualies.mat");
            if (!original) original = new Material(
                TryLoad<Shader>("RoR2/Base/Shaders/HGStandard.shader")
                ?? Shader.Find("Hopoo Games/Deferred/Standard")
                ?? Shader.Find("Standard"));

            // Works on a copy so the game's original material is left unchanged.
            var mat = new Material(original) { name = "matTetoCommando" };
            Logger.LogInfo($"Base material: {original.name} / shader {original.shader.name}");
            mat.mainTexture = LoadTexture("TetoAtlas.png", true);
            SetTex(mat, "_MainTex", mat.mainTexture);
            // Normal and emission maps are cleared so the base material's maps do not sit on top
            // of the new atlas layout.
            SetTex(mat, "_NormalTex", null);
            SetTex(mat, "_EmTex", null);
            SetColor(mat, "_Color", Color.white);
            SetColor(mat, "_EmColor", Color.black);
            SetFloat(mat, "_SpecularStrength", 0.05f);
            SetFloat(mat, "_Smoothness", 0.1f);
            return mat;
        }

        /// <summary>
        /// Builds the target skeleton in the renderer's mesh space, maps body roles to bones, and
        /// reads the source model. It retargets the model onto that skeleton and packs the result
        /// into a Unity mesh whose bone indices and bindposes follow smr.bones.
        /// </summary>
        Mesh FitMesh(Component model, SkinnedMeshRenderer smr, string label, bool writeDebug)
        {
            var bonesInUse = smr.bones;
            Logger.LogInfo($"[{label}] renderer: {smr.name}, {bonesInUse.Length} bones, mesh {(smr.sharedMesh ? smr.sharedMesh.name : "(none)")}");

            var bindposes = ReadBindposes(smr);
            var all = model.GetComponentsInChildren<Transform>(true).ToList();
            var childIndex = new Dictionary<Transform, int>();
            // Each transform's position in the children list becomes its index. The same index is
            // used for tgt and for the bone indices the retargeter returns.
            foreach (var t in all) childIndex[t] = childIndex.Count;
            var boneSlot = new Dictionary<int, int>();
            for (int i = 0; i < bonesInUse.Length; i++)
                if (bonesInUse[i] && childIndex.TryGetValue(bonesInUse[i], out int ci) && !boneSlot.ContainsKey(ci)) boneSlot[ci] = i;
            var toMesh = smr.transform.worldToLocalMatrix;
            var tgt = new List<TargetBone>();
            for (int i = 0; i < all.Count; i++)
            {
                var t = all[i];
                Vector3 p;
                if (boneSlot.TryGetValue(i, out int slot))
                    p = bindposes[slot].inverse.GetColumn(3);
                else
                    p = toMesh.MultiplyPoint3x4(t.position);
                // A parent outside the model's hierarchy is recorded as -1.
                tgt.Add(new TargetBone { Name = t.name, Parent = t.parent && childIndex.TryGetValue(t.parent, out int pi) ? pi : -1, Pos = new V3(p.x, p.y, p.z), Skinned = boneSlot.ContainsKey(i) });
            }
            if (label == "body")
                Logger.LogInfo("Commando skinned bones (name <- parent @ bind position):\n" + string.Join("\n",
                    tgt.Where(b => b.Skinned).Select(b => $"  {b.Name} <- {(b.Parent >= 0 ? tgt[b.Parent].Name : "-")} @ {b.Pos}")));

            // Role guesses come from ChildLocator names. For example, the child named "HandL"
            // becomes the guess for role "hand.l".
            var guesses = new Dictionary<string, int>();
            var locatorType = FindType("ChildLocator");
            var locator = locatorType != null ? model.GetComponent(locatorType) : null;
            if (locator)
            {
                var find = locatorType.GetMethod("FindChild", new[] { typeof(string) });
                foreach (var kv in new Dictionary<string, string>
                         {
                             ["hand.l"] = "HandL", ["hand.r"] = "HandR", ["head"] = "Head", ["chest"] = "Chest",
                             ["pelvis"] = "Pelvis", ["foot.l"] = "FootL", ["foot.r"] = "FootR",
                             ["thigh.l"] = "ThighL", ["thigh.r"] = "ThighR",
                             ["calf.l"] = "CalfL", ["calf.r"] = "CalfR",
                             ["upperarm.l"] = "UpperArmL", ["upperarm.r"] = "UpperArmR",
                             ["forearm.l"] = "LowerArmL", ["forearm.r"] = "LowerArmR",
                             ["spine"] = "Stomach"
                         })
                {
                    var t = find?.Invoke(locator, new object[] { kv.Value }) as Transform;
                    if (t && childIndex.TryGetValue(t, out int i)) guesses[kv.Key] = i;
                }
            }
            var overrides = new Dictionary<string, string>();
            // Pairs without exactly one '=' are dropped, and a later pair for the same role
            // replaces an earlier one. For example, "neck=neck;;x" yields only neck→neck.
            foreach (var pair in (boneOverrides.Value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=');
                if (parts.Length == 2) overrides[parts[0].Trim()] = parts[1].Trim();
            }
            var log = new List<string>();
            var roleIx = Retargeter.FindRoles(tgt, guesses, overrides, log);
            SourceModel src;
            // Throws if the bundled file is missing or unreadable. The caller's catch then reports
            // the failure.
            using (var fs = File.OpenRead(Path.Combine(dir, "TetoSkin.rskn")))
                src = SourceModel.Read(fs);
            var options = new Retargeter.Options
            {
                ScaleMultiplier = scaleMultiplier.Value,
                ShoulderLower = shoulderLowerPercent.Value / 100.0,
                HeadRaise = headRaisePercent.Value / 100.0
            };
            var res = Retargeter.Fit(src, tgt, roleIx, options);
            bool flip = Retargeter.NeedsWindingFlip(src, tgt, roleIx, res);
            log.AddRange(res.Log);
            log.Add("flip triangle winding: " + flip);
            Logger.LogInfo($"[{label}] fitting:\n  " + string.Join("\n  ", log));

            int n = res.Positions.Length;
            var mesh = new Mesh { name = "TetoCommandoMesh_" + label };
            mesh.vertices = res.Positions.Select(p => new Vector3((float)p.x, (float)p.y, (float)p.z)).ToArray();
            mesh.normals = res.Normals.Select(p => new Vector3((float)p.x, (float)p.y, (float)p.z)).ToArray();
            // UVs are taken straight from the source model by vertex index, so the source arrays
            // must be at least n long.
            mesh.uv = Enumerable.Range(0, n).Select(i => new Vector2(src.U[i], src.V[i])).ToArray();
            var tris = (int[])src.Indices.Clone();
            // Swapping the second and third index of each triangle reverses its winding. For
            // example, (0,1,2) becomes (0,2,1).
            if (flip) for (int i = 0; i + 2 < tris.Length; i += 3) { var t = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = t; }
            mesh.triangles = tris;
            var weights = new BoneWeight[n];
            for (int v = 0; v < n; v++)
                weights[v] = new BoneWeight
                {
                    boneIndex0 = Slot(v, 0), weight0 = res.Weights[v][0],
                    boneIndex1 = Slot(v, 1), weight1 = res.Weights[v][1],
                    boneIndex2 = Slot(v, 2), weight2 = res.Weights[v][2],
                    boneIndex3 = Slot(v, 3), weight3 = res.Weights[v][3]
                };
            mesh.boneWeights = weights;
            // Reusing the renderer's bindposes keeps the new mesh consistent with the bone order
            // in smr.bones.
            mesh.bindposes = bindposes;
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and UVs, so they are computed after both are
            // assigned.
            mesh.RecalculateTangents();
            if (writeDebug) WriteObj(Path.Combine(dir, "TetoCommandoSkin_debug.obj"), mesh, tgt, roleIx);
            return mesh;
            // Turns a retargeter bone index, which is an index into tgt, into a renderer bone
            // slot. A weight above zero on a bone that is not in boneSlot throws
            // KeyNotFoundException. Entries with zero weight use slot 0.
            int Slot(int vertex, int k) => res.Weights[vertex][k] > 0 ? boneSlot[res.BoneIndices[vertex][k]] : 0;
        }

        /// <summary>
        /// Attaches handler to a static event, rebinding it to the event's delegate type, which
        /// therefore must be parameterless. Otherwise it combines handler into a static Action
        /// field of that name. If neither exists, nothing is attached.
        /// </summary>
        static void Subscribe(string typeName, string member, Action handler)
        {
            var type = FindType(typeName);
            var ev = type?.GetEvent(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (ev != null)
            {
                ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType, handler.Target, handler.Method));
                return;
            }
            var field = type?.GetField(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(Action))
                field.SetValue(null, Delegate.Combine((Action)field.GetValue(null), handler));
        }

        /// <summary>
        /// Uses the mesh's own bindposes when they can be read and match the bone count. Otherwise
        /// it computes them from the prefab's current pose. Missing bones get identity.
        /// </summary>
        Matrix4x4[] ReadBindposes(SkinnedMeshRenderer smr)
        {
            var bones = smr.bones;
            Matrix4x4[] fromMesh = null;
            try { if (smr.sharedMesh) fromMesh = smr.sharedMesh.bindposes; }
            catch (Exception e) { Logger.LogWarning("Could not read Commando's bindposes (" + e.Message + "); using the prefab pose."); }
            var fromPose = bones.Select(b => b ? b.worldToLocalMatrix * smr.transform.localToWorldMatrix : Matrix4x4.identity).ToArray();
            if (fromMesh != null && fromMesh.Length == bones.Length)
            {
                double diff = 0;
                for (int i = 0; i < bones.Length; i++)
                    diff = Math.Max(diff, (fromMesh[i].inverse.GetColumn(3) - fromPose[i].inverse.GetColumn(3)).magnitude);
                Logger.LogInfo($"Using mesh bindposes (prefab pose differs by up to {diff:0.####}).");
                return fromMesh;
            }
            Logger.LogInfo("Using bindposes computed from the prefab pose.");
            return fromPose;
        }

        /// <summary>
        /// The 2x2 size is only a placeholder, since LoadImage resizes the texture to the image.
        /// Apply(true, true) rebuilds mipmaps and then frees the CPU copy, so the texture can no
        /// longer be read afterwards.
        /// </summary>
        Texture2D LoadTexture(string file, bool compress)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(file) };
            ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(dir, file)), false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 4;
            if (compress) tex.Compress(true);
            tex.Apply(true, true);
            return tex;
        }

        Sprite LoadIcon()
        {
            // Built without mipmaps and kept readable, with the pivot at the sprite's center.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(dir, "SkinIcon.png")));
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Each setter skips properties the shader does not have, so any base material can be used
        /// without errors.
        /// </summary>
        static void SetTex(Material m, string p, Texture t) { if (m.HasProperty(p)) m.SetTexture(p, t); }
        static void SetColor(Material m, string p, Color c) { if (m.HasProperty(p)) m.SetColor(p, c); }
        static void SetFloat(Material m, string p, float f) { if (m.HasProperty(p)) m.SetFloat(p, f); }

        /// <summary>
        /// The debug dump starts with comment lines listing the chosen roles and the skinned bones,
        /// followed by vertices, UVs and faces. All numbers use the invariant culture, so decimals
        /// are always written with a point.
        /// </summary>
        void WriteObj(string path, Mesh mesh, List<TargetBone> tgt, Dictionary<string, int> roles)
        {
            var inv = CultureInfo.InvariantCulture;
            using (var w = new StreamWriter(path))
            {
                w.WriteLine("# Teto fitted to Commando bind pose (Unity mesh space). Roles:");
                foreach (var kv in roles) w.WriteLine($"# role {kv.Key} {tgt[kv.Value].Name} {tgt[kv.Value].Pos}");
                foreach (var b in tgt.Where(b => b.Skinned)) w.WriteLine($"# bone {b.Name} {(b.Parent >= 0 ? tgt[b.Parent].Name : "-")} {b.Pos.x.ToString(inv)} {b.Pos.y.ToString(inv)} {b.Pos.z.ToString(inv)}");
                foreach (var v in mesh.vertices) w.WriteLine(string.Format(inv, "v {0} {1} {2}", v.x, v.y, v.z));
                foreach (var t in mesh.uv) w.WriteLine(string.Format(inv, "vt {0} {1}", t.x, t.y));
                var tris = mesh.triangles;
                // OBJ indices are 1-based, so each triangle index is shifted by one. Faces
                // reference positions only.
                for (int i = 0; i < tris.Length; i += 3) w.WriteLine($"f {tris[i] + 1} {tris[i + 1] + 1} {tris[i + 2] + 1}");
            }
            Logger.LogInfo("Wrote " + path);
        }

        /// <summary>
        /// Returns the first loaded assembly's match for the full name, using '+' for nested types.
        /// Assemblies that throw during lookup are skipped. The result, null included, is cached.
        /// </summary>
        static Type FindType(string fullName)
        {
            if (typeCache.TryGetValue(fullName, out var cached)) return cached;
            Type found = null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            { try { found = a.GetType(fullName, false); } catch { found = null; } if (found != null) break; }
            typeCache[fullName] = found;
            return found;
        }

        /// <summary>
        /// A field takes priority over a property of the same name. Throws MissingMemberException
        /// when neither exists.
        /// </summary>
        static object Get(object o, string member)
        {
            var t = o.GetType();
            var f = t.GetField(member, Flags);
            if (f != null) return f.GetValue(o);
            var p = t.GetProperty(member, Flags);
            if (p != null) return p.GetValue(o);
            throw new MissingMemberException(t.FullName, member);
        }

        /// <summary>
        /// Applies the same field-then-property order as Get, and throws the same exception when
        /// neither exists.
        /// </summary>
        static void Set(object o, string member, object value)
        {
            var t = o.GetType();
            var f = t.GetField(member, Flags);
            if (f != null) { f.SetValue(o, value); return; }
            var p = t.GetProperty(member, Flags);
            if (p != null) { p.SetValue(o, value); return; }
            throw new MissingMemberException(t.FullName, member);
        }

        /// <summary>
        /// Returns null instead of throwing, and logs the innermost error message, so callers can
        /// move on to their next fallback.
        /// </summary>
        T TryLoad<T>(string key) where T : UnityEngine.Object
        {
            try { return LoadAddressable<T>(key); }
            catch (Exception e) { Logger.LogWarning($"Could not load {key}: {e.GetBaseException().Message}"); return null; }
        }
    }
}
