/*
 * Upgrades the plugin's config, taking a timestamped backup before each kind of change. Prepare053
 * only copies a file missing any of five setting labels; Apply adopts duration and marker values
 * once per revision, extends the food list and replaces old editor shortcuts; ScaleReference turns
 * Bjorn's absolute scale into a factor of the reference scale on the server. Each changing branch
 * backs up separately, so one run can leave several copies.
 */
using BepInEx.Configuration;
using System;
using System.IO;
using UnityEngine;

namespace RenteNo
{
    internal static class ConfigMigrations
    {
        internal static void Prepare053(ConfigFile config)
        {
            if (!File.Exists(config.ConfigFilePath)) return;
            var text = File.ReadAllText(config.ConfigFilePath);
            // A file lacking any one of the five labels is copied; nothing is edited here.
            if (!text.Contains("Allowed riding prefabs =") ||
            !text.Contains("Forbidden mounted prefabs =") ||
            !text.Contains("External mounted controls prefabs =") ||
            !text.Contains("Prefer external mounted combat =") ||
            !text.Contains("Natural taming overrides =")) Backup(config);
        }

        internal static string Backup(ConfigFile config)
        {
            string path = config.ConfigFilePath;
            if (!File.Exists(path)) return null;
            // The stamp has 100ns resolution; a counter is added when that name is already taken,
            // so the copy never replaces a backup. Returns null when there is no file to copy.
            string stamp = path + "." + DateTime.UtcNow.ToString(
                "yyyyMMddHHmmssfffffff");
            string backup = stamp + ".bak";
            for (int i = 1; File.Exists(backup); i++) backup = stamp + "-" + i + ".bak";
            File.Copy(path, backup, false);
            return backup;
        }

        internal static void Apply()
        {
            var revision = Plugin.Instance.Config.Bind("Migrations", "Duration policy revision", 0,
            "Local one-time adoption of the explicitly requested 0.1.10 duration policy. Does not reset saved progress.");
            // Once revision holds 20 this block is skipped. Durations in seconds are 8 h and 4 h
            // for Bjorn, 3 h and 1.5 h for Hare; marker sizes change only while they equal 22 or
            // 32, so custom sizes stay.
            if (revision.Value < 20)
            {
                Backup(Plugin.Instance.Config);
                Plugin.BearPregnancy.Value = 28800f;
                Plugin.BearGrowth.Value = 14400f;
                Plugin.HarePregnancy.Value = 10800f;
                Plugin.HareGrowth.Value = 5400f;
                if (Plugin.MarkerSmallSize.Value == 22f) Plugin.MarkerSmallSize.Value = 16f;
                if (Plugin.MarkerLargeSize.Value == 32f) Plugin.MarkerLargeSize.Value = 22f;
                revision.Value = 20;
                Plugin.Info("MIGRATION 020 requested running-time durations Bjorn 8h/4h, Hare 3h/1h30; timestamps retained; old standard marker sizes 22/32 -> 16/22, custom sizes retained. Original CFG backed up.");
            }
            try
            {
                // A backup happens only when the extended list differs; a FormatException leaves
                // the stored list as it was.
                string migrated = ProgressMath.ExtendBearFoods(Plugin.Meats.Value,
                Plugin.WholeFishFactor.Value, Plugin.SerpentFactor.Value);
                if (migrated != Plugin.Meats.Value)
                {
                    Backup(Plugin.Instance.Config);
                    Plugin.Meats.Value = migrated;
                    Plugin.Info("MIGRATION Bjorn food list and coefficients extended together; original CFG backed up.");
                }
            }
            catch (FormatException ex) { Plugin.Error("Food migration refused; invalid original preserved: " + ex.Message); }
            // None, BackQuote and F7 all become F9; any other key is kept.
            if (Plugin.EditorKey.Value.MainKey == KeyCode.None ||
            Plugin.EditorKey.Value.MainKey == KeyCode.BackQuote ||
            Plugin.EditorKey.Value.MainKey == KeyCode.F7)
            {
                Backup(Plugin.Instance.Config);
                Plugin.EditorKey.Value = new KeyboardShortcut(KeyCode.F9);
                Plugin.Info("MIGRATION legacy F7/inaccessible/BackQuote calibration shortcut -> F9; previous CFG backed up; unrelated settings preserved.");
            }
        }

        internal static void ScaleReference(MountPlacement placement)
        {
            // Only for Bjorn, while the format is below 2, once config is ready, and only on the
            // server.
            if (placement.Species != "Bjorn" || Plugin.BjornScaleFormat.Value >= 2 ||
                !Plugin.ConfigReady || !ZNet.instance || !ZNet.instance.IsServer()) return;
            var absolute = Plugin.ModelScale.Value;
            var relative = MountPlacement.Ratio(absolute, placement.ReferenceScale);
            // An unusable ratio leaves the absolute value and format flag untouched, so a later
            // call tries again.
            if (!PlacementPreset.ScaleValid(relative))
            { Plugin.Info("MIGRATION Bjorn scale deferred: unusable reference or factor; historical meaning retained."); return; }
            Backup(Plugin.Instance.Config);
            Plugin.ModelScale.Value = relative;
            // Format 2 stops the conversion from repeating, and Save writes it at once.
            Plugin.BjornScaleFormat.Value = 2;
            Plugin.Instance.Config.Save();
            Plugin.Info("MIGRATION Bjorn absolute scale=" + absolute.ToString("G9") +
            " / native reference=" + placement.ReferenceScale.ToString("G9") +
            " -> relative factor=" + relative.ToString("G9") +
            "; same resulting size, previous CFG backed up.");
        }
    }
}
