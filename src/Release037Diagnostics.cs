/*
 * Logs audit lines about tameable creature prefabs, Boar's native soothe effect, and the heart
 * effect of the LetMeTameYou TameManager, then runs Release037Regression.Inspect. The heart probe
 * temporarily replaces two private static fields of TameManager and calls createHeartEffect. It
 * captures the template that call stores and any new root object the call creates. Everything
 * created is destroyed and the fields are restored in finally.
 */
using HarmonyLib;
using LetMeTameYou;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenteNo
{
    internal static class Release037Diagnostics
    {
        internal static void Inspect(Transform root)
        {
            foreach (string name in new[] { "Boar", "Wolf", "Lox", "Bjorn", "Greyling", "Greydwarf", "Hare" })
            {
                GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                // Prefabs that are not registered are skipped silently.
                if (!prefab) continue;
                Tameable tame = prefab.GetComponent<Tameable>();
                CapsuleCollider collider = prefab.GetComponent<CapsuleCollider>();
                // Logs the capsule's center, height and radius, or "absent" when the prefab has no
                // CapsuleCollider.
                string bounds = collider ? collider.center + " height=" + collider.height + " radius=" + collider.radius : "absent";
                string soothe = tame ? Describe(tame.m_sootheEffect) : "absent";
                string pet = tame ? Describe(tame.m_petEffect) : "absent";
                Plugin.Info(string.Format("AUDIT037 PREFAB {0} tame={1} scale={2} capsule={3} soothe={4} pet={5}",
                    name, tame != null, prefab.transform.localScale, bounds, soothe, pet));
            }
            // Boar's soothe effect is examined directly, down to every particle system, including
            // inactive children.
            foreach (EffectList.EffectData effect in Jotunn.Managers.PrefabManager.Instance.GetPrefab("Boar").GetComponent<Tameable>().m_sootheEffect.m_effectPrefabs)
            {
                GameObject prefab = effect.m_prefab;
                ZNetView view = prefab.GetComponent<ZNetView>();
                Plugin.Info(string.Format("AUDIT037 NATIVE FX {0} scale={1} net={2} active={3} registered={4}",
                    prefab.name, prefab.transform.localScale, view != null, prefab.activeSelf,
                    Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab.name) == prefab));
                foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
                    Plugin.Info(string.Format("AUDIT037 PARTICLES {0} active={1} position={2} scale={3} shape={4} radius={5} size={6} scaling={7}",
                        particles.name, particles.gameObject.activeSelf, particles.transform.localPosition, particles.transform.localScale,
                        particles.shape.shapeType, particles.shape.radius, particles.main.startSize.constant, particles.main.scalingMode));
            }
            Type type = typeof(TameManager);
            // wtame and heartEffectGO are private statics. Their values are saved so they can be
            // put back after the probe.
            FieldInfo walk = AccessTools.Field(type, "wtame");
            FieldInfo heart = AccessTools.Field(type, "heartEffectGO");
            object originalWalk = walk.GetValue(null);
            object originalHeart = heart.GetValue(null);
            GameObject template = null, probe = null, clone = null;
            try
            {
                Tameable wolf = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Wolf").GetComponent<Tameable>();
                // wtame is pointed at the Wolf prefab's Tameable before createHeartEffect runs.
                walk.SetValue(null, wolf);
                // Every transform, including inactive ones, is snapshotted. The first new
                // root-level transform after the call is taken as an extra object the call
                // created, so it can be destroyed later.
                Transform[] before = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                TameManager.createHeartEffect();
                template = (GameObject)heart.GetValue(null);
                probe = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .FirstOrDefault(p => !before.Contains(p) && p.parent == null)?.gameObject;
                // The template is instantiated under root so its activeSelf can be compared with a
                // live instance.
                clone = UnityEngine.Object.Instantiate(template, root, false);
                Plugin.Info(string.Format("AUDIT037 LMTY HEART templateActive={0} instanceActive={1} particles={2} net={3}",
                    template.activeSelf, clone.activeSelf, clone.GetComponentsInChildren<ParticleSystem>(true).Length,
                    clone.GetComponent<ZNetView>() != null));
            }
            finally
            {
                // The statics are restored before the created objects are destroyed.
                walk.SetValue(null, originalWalk);
                heart.SetValue(null, originalHeart);
                if (clone) UnityEngine.Object.DestroyImmediate(clone);
                if (template) UnityEngine.Object.DestroyImmediate(template);
                if (probe) UnityEngine.Object.DestroyImmediate(probe);
            }
            Release037Regression.Inspect(root);
        }

        /// <summary>
        /// Returns "null" for a missing list or array. Each entry is written as "null", as
        /// "missing" when its prefab is absent or destroyed, or as name:active=...:enabled=...,
        /// with entries joined by ";".
        /// </summary>
        internal static string Describe(EffectList list)
        {
            return list == null || list.m_effectPrefabs == null ? "null" : string.Join(";", list.m_effectPrefabs.Select(e =>
                e == null ? "null" : (e.m_prefab ? e.m_prefab.name + ":active=" + e.m_prefab.activeSelf + ":enabled=" + e.m_enabled : "missing")));
        }
    }
}
