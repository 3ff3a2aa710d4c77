/*
 * Hooks terminal initialization to register a set of console commands once, and provides a prefab
 * inspection routine that logs mount, food, animator and prefab-presence details. The heavier
 * checks run only when IsolatedEnabled is true: animator probing, clip inspection, the per-release
 * diagnostic passes and map PNG export. IsolatedEnabled combines batch mode, command-line
 * arguments and whether any networking singleton exists. The console commands read nearby tamed
 * characters, ZDO values, config entries and prefab components, and write results to the console
 * and usually the log. Three commands toggle config-backed trace flags and one reloads
 * configuration on the host.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
namespace RenteNo;
/// <summary>
/// Runs after every Terminal.InitTerminal call, which can happen more than once, so
/// RegisterCommands keeps its own guard against duplicate registration.
/// </summary>
[HarmonyPatch(typeof(Terminal), "InitTerminal")] static class RegisterDiagnostics
{
    [HarmonyPostfix] static void Postfix() => Diagnostics.RegisterCommands();
}
static class Diagnostics
{
    /// <summary>
    /// Set on the first RegisterCommands call and never cleared, so each command is created at most
    /// once per process.
    /// </summary>
    static bool commandsRegistered;
    /// <summary>
    /// Recomputed on every read. DiagnosticLaunch receives batch mode, the raw arguments and a flag
    /// that is true if a ZNet or ZNetScene instance exists or the ZDOMan or ZRoutedRpc singletons
    /// are non-null. Prefabs reads it several times, so a change in that state during a run can
    /// change which blocks execute.
    /// </summary>
    internal static bool IsolatedEnabled => DiagnosticLaunch.Allowed(Application.isBatchMode, Environment.GetCommandLineArgs(), ZNet.instance || ZNetScene.instance || ZDOMan.instance != null || ZRoutedRpc.instance != null);
    internal static void Prefabs()
    {
        // With the regression argument, the editor regression replaces the whole inspection and
        // nothing below it runs.
        if (IsolatedEnabled && Environment.GetCommandLineArgs().Contains("-zf-editor-regression")) { EditorNativeRegression.Inspect(); return; }
        // Keeps ItemDrops that have shared item data and are either Fish-typed or named with
        // "Fish" or "SerpentMeat". GroupBy on name followed by First leaves one entry per name,
        // because FindObjectsOfTypeAll can return several objects sharing a name.
        if (IsolatedEnabled) foreach (var f in Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d && d.m_itemData?.m_shared != null && (d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish || d.name.Contains("Fish") || d.name.Contains("SerpentMeat"))).GroupBy(d => d.name).Select(g => g.First())) Plugin.Info($"FOOD INSPECTION prefab={f.name} type={f.m_itemData.m_shared.m_itemType} name={f.m_itemData.m_shared.m_name} maxQuality={f.m_itemData.m_shared.m_maxQuality} liveFishComponent={(bool)f.GetComponent<Fish>()}");
        MountCapabilities.InspectPrefabs();
        foreach (string s in new[] { "Bjorn", "Lox" })
        {
            GameObject p = Jotunn.Managers.PrefabManager.Instance.GetPrefab(s);
            if (!p) continue;
            var t = p.GetComponent<Tameable>();
            // The null-conditional chains print empty fields when there is no Tameable or saddle.
            // Bone names come from every skinned renderer, inactive ones included, with null bones
            // dropped and duplicates removed.
            Plugin.Info($"MOUNT TEMPLATE {s} commandable={t?.m_commandable} saddle={t?.m_saddle?.name} seat={t?.m_saddle?.m_attachPoint?.name}; skin bones={string.Join(",", p.GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r=>r.bones).Where(b=>b).Select(b=>b.name).Distinct())}");
            // GetComponentInChildren can return null here, and ProbeAnimator returns early in that
            // case.
            if (IsolatedEnabled) { ProbeAnimator(s, p.GetComponentInChildren<Animator>(true)); ClipInspection.Inspect(s, p); }
        }
        Plugin.Info($"CLIENT LOCALIZATION language={Texts.Language} saddle={Texts.L("$zf_bear_saddle")} panelKey={Plugin.EditorKey.Value} concurrentEditor={MountUpSetup.AdjustCustom}");
        MountHud.BearIcon();
        if (IsolatedEnabled)
        {
            Release048Diagnostics.Templates();
            Release039Diagnostics.Inspect();
            Release026Diagnostics.Inspect(); Release027Diagnostics.Inspect(); Release024Diagnostics.Inspect();
            GeometryDiagnostics.Inspect(); ReleaseDiagnostics.Inspect(); FoodDiagnostics.Inspect();
            Release018Diagnostics.Inspect(); Release019Diagnostics.Inspect(); Release020Diagnostics.Inspect(); Release021Diagnostics.Inspect(); Release022Diagnostics.Inspect(); Release023Diagnostics.Inspect(); Release029Diagnostics.Inspect(); Release030Diagnostics.Inspect();
        }
        // Writes one PNG for the bear map art and one for the lox map art into a diagnostics
        // folder under the preset library folder. Both the texture and the returned object are
        // destroyed after writing, so repeated runs do not accumulate them.
        if (IsolatedEnabled) { var folder = Path.Combine(PresetLibrary.Folder, "diagnostics"); Directory.CreateDirectory(folder); foreach (bool bear in new[] { true, false }) { var map = MountMapArt.Create(bear); File.WriteAllBytes(Path.Combine(folder, bear ? "map-bear-017.png" : "map-lox-017.png"), map.texture.EncodeToPNG()); UnityEngine.Object.Destroy(map.texture); UnityEngine.Object.Destroy(map); } }
        SaddleTrace.Patches();
        // Only reports presence: a missing prefab prints MISSING and the loop continues.
        foreach (string s in new[] { "Greyling", "Greydwarf", "Hare", "Bjorn", "Unbjorn", "Bjorn_spiritcaller", "Lox", "Wolf", "Boar", "Deer", "SaddleLox", "RawMeat", "DeerMeat", "WolfMeat", "LoxMeat", "Dandelion", "Resin", "Carrot", "Turnip", "Cloudberry", "Iron", "Silver", "WolfPelt", "DeerHide", "LeatherScraps" })
        {
            GameObject p = Jotunn.Managers.PrefabManager.Instance.GetPrefab(s);
            Plugin.Info($"PREFAB {s}: {(p ? "present" : "MISSING")}");
        }
        {
            GameObject bear = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Bjorn");
            if (bear)
            {
                foreach (Transform t in bear.GetComponentsInChildren<Transform>(true).Where(t=>t.name.IndexOf("spine",StringComparison.OrdinalIgnoreCase)>=0 || t.name.IndexOf("pelvis",StringComparison.OrdinalIgnoreCase)>=0))
                {
                    string path = t.name; Transform p = t.parent;
                    // Builds a slash-separated path from the bone up to, but not including, the
                    // prefab root. The loop also stops if a parent is null.
                    while (p && p != bear.transform) { path = p.name + "/" + path; p = p.parent; }
                    Plugin.Info("BJORN BONE (read only, no seat calibration): " + path);
                }
                var ch = bear.GetComponent<Character>();
                // Logs only when the prefab carries a Character; the Humanoid and MonsterAI flags
                // are plain component-presence checks.
                if (ch) Plugin.Info($"BJORN NATIVE: HP={ch.m_health}, run speed={ch.m_runSpeed}, Humanoid={(bool)bear.GetComponent<Humanoid>()}, MonsterAI={(bool)bear.GetComponent<MonsterAI>()}.");
            }
        }
    }
    /// <summary>
    /// Samples the template's controller on a throwaway GameObject with its own Animator, sharing
    /// the controller and avatar. This keeps the prefab's own animator state untouched.
    /// </summary>
    static void ProbeAnimator(string species, Animator template)
    {
        if (!template || !template.runtimeAnimatorController) return;
        GameObject ghost = new GameObject("Ellavex_AnimatorInspection");
        // Any exception is logged by type name only, and the finally block destroys the temporary
        // object whether sampling succeeded or not.
        try
        {
            var ghostAnimator = ghost.AddComponent<Animator>();
            ghostAnimator.runtimeAnimatorController = template.runtimeAnimatorController;
            ghostAnimator.avatar = template.avatar;
            // A zero-length update lets the controller initialize before parameters and layer
            // count are read.
            ghostAnimator.Update(0f);
            Plugin.Info($"ANIMATOR INSPECTION {species} params={string.Join(",", ghostAnimator.parameters.Select(p=>p.name+":"+p.type))} layers={ghostAnimator.layerCount}; isolated controller, no world creature.");
            bool speed = ghostAnimator.parameters.Any(p=>p.name=="forward_speed");
            if (ghostAnimator.parameters.Any(p=>p.name=="onGround")) ghostAnimator.SetBool("onGround", true);
            // The animator is not reset between values, so each 0.5 s step starts from the
            // previous one's state. For example, the -1 sample is taken right after the 4 sample
            // and may still show transition weights from it.
            foreach (float value in new[] { 0f, 1f, 4f, -1f })
            {
                // When the controller has no forward_speed parameter, the update and log still
                // happen and the value only labels the line.
                if (speed) ghostAnimator.SetFloat("forward_speed", value);
                ghostAnimator.Update(0.5f);
                Plugin.Info($"ANIMATOR SAMPLE {species} forward={value} clips={string.Join(",", ghostAnimator.GetCurrentAnimatorClipInfo(0).Select(c=>c.clip.name+":"+c.weight.ToString("F2")))}; controller evaluation only, no rendered gait validation.");
            }
        }
        catch (Exception e) { Plugin.Error("Animator inspection: " + e.GetType().Name); }
        finally { UnityEngine.Object.Destroy(ghost); }
    }
    internal static void RegisterCommands()
    {
        // Repeated terminal initialization returns here, so no command is registered twice.
        if (commandsRegistered) return; commandsRegistered = true;
        BreedingDiagnostics.Register(); SmallTameDiagnostics.Register(); BearFoodDiagnostics.Register();
            // Does nothing without a local player, a network instance or scene, or while placement
            // is ending. It reports at most five tamed, companion-supported characters within 25 m
            // inclusive, taken in GetAllCharacters order.
            new Terminal.ConsoleCommand("zf_guard", Texts.T("Défense des Bjorn/Lox proches, maître suivi et garde hors ligne, en lecture seule.", "Read-only nearby Bjorn/Lox/Asksvin/Moose defense, follow handler and offline guard."), args =>
        {
            Player player = Player.m_localPlayer; if (!player || !ZNet.instance || !ZNetScene.instance || PlacementLifecycle.Ending) return;
            foreach (Character c in Character.GetAllCharacters().Where(c=>c && MountCapabilities.CompanionSupported(c) && c.IsTamed() && Vector3.Distance(c.transform.position, player.transform.position)<=25f).Take(5))
            {
                var nview = c.GetComponent<ZNetView>();
                // Reads Character's private m_nview through reflection and skips characters whose
                // stored view is not the ZNetView component found on the object.
                if (!nview || !nview.IsValid() || HarmonyLib.AccessTools.Field(typeof(Character), "m_nview").GetValue(c) != nview) continue;
                string s = BearDefense.Describe(c); args.Context.AddString(s); Plugin.Info("GUARD " + s);
            }
        });
            new Terminal.ConsoleCommand("zf_genetics_trace", Texts.T("zf_genetics_trace on|off : diagnostic local de génétique/gabarit, aux changements d’état.", "zf_genetics_trace on|off: local state-change genetics/size diagnostics."), args =>
        {
            // Only exactly one argument equal to "on" or "off" changes the flag; any other input
            // just reports the current value. The saddle and AI trace commands below follow the
            // same rule.
            if (args.Args.Length == 2 && (args.Args[1]=="on" || args.Args[1]=="off")) BearGenetics.Trace.Value=args.Args[1]=="on";
            args.Context.AddString(Texts.T("Diagnostic génétique/gabarit : ", "Genetics/size trace: ") + BearGenetics.Trace.Value);
        });
        BearMount.RegisterCommands();
        RidingDiagnostics.RegisterCommands();
            new Terminal.ConsoleCommand("zf_saddle_trace", Texts.T("zf_saddle_trace on|off : traces ciblées du retrait de selle.", "zf_saddle_trace on|off: targeted saddle removal traces."), args =>
        {
            if (args.Args.Length == 2 && (args.Args[1] == "on" || args.Args[1] == "off")) Plugin.SaddleTrace.Value = args.Args[1] == "on";
            args.Context.AddString(Texts.T("Diagnostic selle : ", "Saddle diagnostic: ")+Plugin.SaddleTrace.Value.ToString());
        });
        new Terminal.ConsoleCommand("zf_ai", Texts.T("zf_ai on|off : diagnostic local des fuites et de l’apprivoisement.", "zf_ai on|off: local flee/taming diagnostics."), args =>
        {
            if (args.Args.Length == 2 && (args.Args[1]=="on" || args.Args[1]=="off")) Plugin.AiTrace.Value=args.Args[1]=="on";
            args.Context.AddString(Texts.T("Diagnostic IA : ", "AI diagnostic: ")+Plugin.AiTrace.Value);
        });
        new Terminal.ConsoleCommand("zf_follow", Texts.T("Distances et collisions réelles des Bjorn/Lox apprivoisés proches, en lecture seule.", "Read-only distances and collision bounds for nearby tamed Bjorn/Lox."), args =>
        {
            Player player = Player.m_localPlayer; if (!player) return;
            // Uses a strict 25 m bound and no count limit, unlike zf_guard, and filters through
            // Supported rather than CompanionSupported.
            foreach (Character c in Character.GetAllCharacters().Where(c=>MountCapabilities.Supported(c) && c.IsTamed() && Vector3.Distance(c.transform.position, player.transform.position)<25f))
            {
                // Zeroing y makes the distance horizontal only: a player 3 m away and 2 m higher
                // reports distanceXZ 3.000. The normalized direction handed to Clearance is the
                // zero vector when both stand at the same horizontal spot.
                Vector3 d = player.transform.position - c.transform.position; d.y=0f; CapsuleCollider cc = c.GetComponent<CapsuleCollider>(); MonsterAI ai=c.GetComponent<MonsterAI>();
                string s=$"FOLLOW species={Utils.GetPrefabName(c.gameObject)} level={c.GetLevel()} distanceXZ={d.magnitude:F3} collisionStop={BearFollow.Clearance(c,player,d.normalized):F3} resumeMargin={Plugin.FollowResume.Value:F3} collisionBounds={(cc ? cc.bounds.ToString() : "none")} nativeRadius={c.GetRadius():F3} followingLocal={(bool)ai && ai.GetFollowTarget()==player.gameObject} ridden={c.HaveRider()}";
                args.Context.AddString(s); Plugin.Info(s);
            }
        });
            new Terminal.ConsoleCommand("zf_reload", Texts.T("Hôte seulement : recharger le CFG Ellavex et synchroniser les règles serveur.", "Host only: reload Ellavex CFG and synchronize server rules."), args =>
        {
            // On a client, or with no network instance, only a hint is printed and nothing is
            // reloaded.
            if (!ZNet.instance || !ZNet.instance.IsServer()) { args.Context.AddString(Texts.T("Exécuter sur l’hôte/serveur de test.", "Run on the test host/server.")); return; }
            // The config file is reloaded first, then a policy refresh is queued so the new values
            // are applied afterwards rather than within this call.
            Plugin.Instance.Config.Reload(); Policy.QueueRefresh(); args.Context.AddString(Texts.T("CFG Ellavex rechargé. Reconnexion après modification du YAML ; placement réappliqué aux montures présentes.", "Ellavex CFG reloaded. Reconnect after YAML changes; placement reapplied to existing mounts."));
        });
        new Terminal.ConsoleCommand("zf_status", Texts.T("Règles, composants natifs, horloges et placement Ellavex, en lecture seule.", "Read-only Ellavex rules, native components, clocks and placement."), args =>
        {
            if (!ZNet.instance || !ZNetScene.instance) { args.Context.AddString(Texts.T("Entrer dans un monde de test d’abord.", "Enter a test world first.")); return; }
            // The output line is printed even when TryNow fails, with clockReady false and
            // runningMs whatever the out parameter holds.
            bool clockReady = ServerClock.TryNow(out long runningMs);
            args.Context.AddString($"World={ZNet.instance.GetWorldUID()}, server={ZNet.instance.IsServer()}, clockReady={clockReady}, runningMs={runningMs}, configReady={Plugin.ConfigReady}");
            // Looks prefabs up through ZNetScene, whereas Prefabs uses the Jotunn PrefabManager,
            // so the two can disagree on presence.
            foreach (string s in new[] { "Greyling", "Greydwarf", "Hare", "Bjorn", "MiniHare", "MiniBjorn", "Wolf", "Boar", "Lox", "Deer", "Unbjorn", "Bjorn_spiritcaller" })
            {
                GameObject p = ZNetScene.instance.GetPrefab(s);
                if (!p) { args.Context.AddString(s + ": absent"); continue; }
                var tame = p.GetComponent<Tameable>(); var breed = p.GetComponent<Procreation>(); var grow=p.GetComponent<Growup>();
                // The saddle name is printed only when a Tameable exists and its saddle item is
                // set; otherwise "none".
                string line=$"{s}: tame={(bool)tame}, breeding={(bool)breed}, saddle={(tame && tame.m_saddleItem ? tame.m_saddleItem.name : "none")}";
                if (tame) line += $", tameSeconds={tame.m_tamingTime}";
                if (breed) line += $", pregnancySeconds={breed.m_pregnancyDuration}, localThreshold={breed.m_maxCreatures}";
                if (grow) line += $", growthSeconds={grow.m_growTime}";
                args.Context.AddString(line); Plugin.Info(line);
            }
            // Only the Bjorn entry of the custom mount table is reported.
            if (Setup.customMounts.TryGetValue("Bjorn", out MountUp.Mount b)) {
                string s=$"Bjorn placement: bone={b.mountPath}, saddle={b.saddlePos}, seat={b.mountPoint}, scale={b.saddleScale}, rotation={b.saddleRotation}"; args.Context.AddString(s); Plugin.Info(s);
            }
            // Lists every Bjorn plus any character CreatureState.Baby reports, skipping those
            // without a valid network view.
            foreach (Character c in Character.GetAllCharacters().Where(c=>Utils.GetPrefabName(c.gameObject)=="Bjorn" || CreatureState.Baby(c)))
            {
                var nview=c.GetComponent<ZNetView>(); if (!nview || !nview.IsValid()) continue; var z=nview.GetZDO();
                // Missing keys read as sentinels: -1 for the remaining tame time and the three
                // millisecond stamps, and 1 for the meal factor. A -1 therefore means the key was
                // never written or was stored as -1.
                string s=$"Animal {Utils.GetPrefabName(c.gameObject)} {z.m_uid}: owner={z.GetOwner()}, localOwner={nview.IsOwner()}, remaining={z.GetFloat(ZDOVars.s_tameTimeLeft,-1f)}, meat={z.GetFloat("zf_meal_factor_v1",1f)}, mealEndMs={z.GetLong("zf_meal_end_v1",-1L)}, pregnancyStartMs={z.GetLong("zf_pregnancy_start_v1",-1L)}, growthStartMs={z.GetLong("zf_growth_start_v1",-1L)}";
                args.Context.AddString(s); Plugin.Info(s);
            }
        });
    }
}
