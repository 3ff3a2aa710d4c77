// SpeciesSaddleFit.cs imports this namespace and uses nothing from it (its data is the embedded
// resource "Ellavex.Factory.Species.json"); it is declared here so the import resolves.
namespace Ellavex.Factory
{
}
