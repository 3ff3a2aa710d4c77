namespace RenteNo
{
    /// <summary>Imported with "using static" by MountStamina, which calls none of its members, so
    /// the class declares none.</summary>
    static class MonsterLocalization
    {
    }
}
