/*
 * Drives a creature through a short scripted motion (resting, turning, walking, running or one
 * chosen attack) for up to six real-time seconds, in place of its native AI. Begin arms the
 * component, the UpdateAI prefix skips MonsterAI while Drive returns true, and Update removes the
 * component once the window closes. In attack mode a humanoid briefly equips the chosen weapon,
 * and RestoreWeapon puts the earlier one back.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

internal sealed class WizardMotion : MonoBehaviour
{
    private string mode = "rest";
    private float until;
    private float started;
    private Character animal;
    private string attackKey = "";
    private bool attacked;
    private Humanoid human;
    private ItemDrop.ItemData previous;
    private ItemDrop.ItemData selected;

    /// <summary>
    /// Won't restart while a previous demonstration attack is still in progress. Otherwise it
    /// restores any borrowed weapon and opens a new six-second window in real time.
    /// </summary>
    internal void Begin(string value, string data = "")
    {
        if (!RestoreWeapon()) return;
        animal = GetComponent<Character>();
        human = animal as Humanoid;
        mode = value;
        attackKey = data;
        attacked = false;
        started = Time.realtimeSinceStartup;
        until = started + 6f;
    }
    internal bool Drive()
    {
        // Returning false hands control back to the native AI on death, expiry, placement ending,
        // loss of ownership or while a rider uses the creature.
        if (!animal || animal.IsDead() || Time.realtimeSinceStartup > until || PlacementLifecycle.Ending) return false;
        ZNetView net = animal.GetComponent<ZNetView>();
        if (!net || !net.IsValid() || !net.IsOwner() || net.GetZDO().GetLong(ZDOVars.s_user, 0L) != 0L) return false;
        if (mode == "attack")
        {
            animal.SetMoveDir(Vector3.zero);
            animal.SetRun(false);
            animal.SetWalk(false);
            if (!attacked && human && !human.InAttack())
            {
                MountCapabilities.WeaponAttack attack = WizardActions.Attacks(human).FirstOrDefault(a => WizardActions.Key(a) == attackKey);
                if (attack == null) { until = Time.realtimeSinceStartup; return false; }
                // The earlier weapon is captured only on the first attempt, so retries don't
                // record the demonstration weapon as the one to restore.
                if (selected == null) { previous = human.GetCurrentWeapon(); selected = attack.Weapon; }
                if (human.m_unarmedWeapon && attack.Weapon == human.m_unarmedWeapon.m_itemData)
                {
                    ItemDrop.ItemData current = human.GetCurrentWeapon();
                    if (current != null && current != attack.Weapon) human.UnequipItem(current, false);
                }
                else human.EquipItem(attack.Weapon, false);
                if (human.GetCurrentWeapon() == attack.Weapon)
                    attacked = human.StartAttack(null, attack.Secondary);
            }
            // Ends the window once the attack has finished, but never within the first half
            // second.
            if (attacked && human && !human.InAttack() && Time.realtimeSinceStartup - started > .5f) until = Time.realtimeSinceStartup;
            return true;
        }
        // Turn mode rotates the direction 90 degrees per second, so after two seconds it points
        // opposite world forward; walk and run keep the current facing.
        Vector3 dir = mode == "rest" ? Vector3.zero : mode == "turn"
            ? Quaternion.Euler(0f, (Time.realtimeSinceStartup - started) * 90f, 0f) * Vector3.forward
            : animal.transform.forward;
        animal.SetMoveDir(dir);
        animal.SetRun(mode == "run");
        animal.SetWalk(mode == "walk");
        if (dir != Vector3.zero) animal.SetLookDir(dir, 0f);
        return true;
    }
    private bool RestoreWeapon()
    {
        if (selected != null && human && !human.IsDead() && human.InAttack()) return false;
        ZNetView net = human ? human.GetComponent<ZNetView>() : null;
        if (human && !human.IsDead() && net && net.IsValid() && net.IsOwner() && selected != null && human.GetCurrentWeapon() == selected && previous != null)
        {
            if (human.m_unarmedWeapon && previous == human.m_unarmedWeapon.m_itemData) human.UnequipItem(selected, false);
            else if (human.GetInventory().ContainsItem(previous)) human.EquipItem(previous, false);
        }
        selected = previous = null;
        return true;
    }
    /// <summary>
    /// After the window closes, waits up to 15 extra seconds for a running attack to finish so the
    /// weapon can be restored, then removes the component anyway.
    /// </summary>
    private void Update()
    {
        if (Time.realtimeSinceStartup > until)
        {
            if (animal) { animal.SetMoveDir(Vector3.zero); animal.SetRun(false); animal.SetWalk(false); }
            if (!RestoreWeapon() && Time.realtimeSinceStartup < until + 15f) return;
            Destroy(this);
        }
    }
    private void OnDisable()
    {
        if (animal) { animal.SetMoveDir(Vector3.zero); animal.SetRun(false); animal.SetWalk(false); }
        RestoreWeapon();
    }
}

[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class WizardNativeMotion
{
    [HarmonyPrefix, HarmonyPriority(Priority.First + 20)]
    private static bool Prefix(MonsterAI __instance) =>
        !__instance.GetComponent<WizardMotion>() || !__instance.GetComponent<WizardMotion>().Drive();
}
