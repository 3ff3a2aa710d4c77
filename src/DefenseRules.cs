/*
 * Pure predicates: engaging needs guard mode, and a follower engages only when recently hit or
 * facing an active threat. Hostility excludes the same group, players, tamed, dead, skipped and
 * listed factions, with Dverger hostile only when aggravated.
 */
namespace RenteNo;

internal static class DefenseRules
{
    internal static bool CanEngage(bool following, bool recentHit, bool activeThreat, bool inGuard) => inGuard && (!following || recentHit || activeThreat);
    internal static bool Hostile(string faction, bool sameGroup, bool player, bool tamed, bool dead, bool skipped, bool aggravated) => !sameGroup && !player && !tamed && !dead && !skipped && faction != "Players" && faction != "PlayerSpawned" && faction != "AnimalsVeg" && faction != "TrainingDummy" && (faction != "Dverger" || aggravated);
    internal static bool CloseRetaliation(float distance, float nativeReach, float targetRadius) => distance >= 0 && nativeReach >= 0 && targetRadius >= 0 && distance <= nativeReach + targetRadius;
    internal static bool Within(double targetDistance, double bearDistance, double radius) => targetDistance <= radius && bearDistance <= radius + 6;
}
