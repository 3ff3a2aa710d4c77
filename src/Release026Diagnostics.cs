using System.IO;

namespace RenteNo
{
    /// <summary>
    /// Release 026 batch self-test: the sex-size state checks first, then the rendered Bjorn coat
    /// checks, whose portraits go to the diagnostics folder. Each part logs its own result.
    /// </summary>
    internal static class Release026Diagnostics
    {
        internal static void Inspect()
        {
            Release026State.Inspect();
            string folder = Path.Combine(PresetLibrary.Folder, "diagnostics");
            Directory.CreateDirectory(folder);
            Release026Visual.Inspect(folder);
        }
    }
}
