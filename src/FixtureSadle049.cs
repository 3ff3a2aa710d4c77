/*
 * Saddle subclass with an empty Awake, used as a hand-wired test saddle.
 */
namespace RenteNo
{
    internal sealed class FixtureSadle049 : Sadle
    {
        private void Awake() { }
    }
}
