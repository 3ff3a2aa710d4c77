namespace RenteNo
{
    /// <summary>
    /// Plain decisions on who handles a mount's saddle and controls, kept free of game objects so
    /// the callers pass in what they read.
    /// </summary>
    static class MountAccessRules
    {
        /// <summary>
        /// Common controls need riding, and either a mount this mod supplies or an explicit opt-in;
        /// a forbidden species never gets them.
        /// </summary>
        internal static bool Controls(bool riding, bool owned, bool optedIn, bool forbidden) =>
            riding && !forbidden && (owned || optedIn);

        /// <summary>
        /// Saddle use is allowed only on a synced config outside teardown, for a non-player adult
        /// whose species is not barred from riding.
        /// </summary>
        internal static bool Native(bool ready, bool ending, bool creature, bool child, bool barred) =>
            ready && !ending && creature && !child && !barred;

        /// <summary>
        /// True leaves the native saddle to the game: the species is not integrated, or its saddle
        /// is not one this mod supplies.
        /// </summary>
        internal static bool NativeItem(bool native, bool allowed, bool owned) =>
            native && (!allowed || !owned);
    }
}
