/*
 * Runs a batch self-test of the Bjorn inheritance code on hand-built lineages and logs one line:
 * the pass count or the first failure. Two founders with certain odds breed a child, whose birth
 * odds, seeded draw and JSON copy are checked, then a grandchild shifts the lineage one
 * generation. Every failed check, or any unexpected exception, ends the run inside a single catch
 * that logs the reason.
 */
using System;
using System.Linq;

namespace RenteNo
{
    // Pure inheritance maths on hand-made lineages: no creature, ZDO, mating or birth is involved.
    internal static class Release024Diagnostics
    {
        internal static void Inspect()
        {
            int checks = 0;
            // A failed Check throws InvalidOperationException carrying its reason, so the catch
            // below logs that text; when all ten checks pass, the count reads 10.
            try
            {
                // The odds are 1 for the named variant and 0 for every other, with no weights, so
                // the draw seeded by the id has only one possible result.
                BearGenes Founder(string id, string variant) => BearInheritance.Complete(new BearGenes { id = id, origin = "foundation" },
                    BearInheritance.Variants.Select(v => v == variant ? 1.0 : 0.0).ToArray(), Array.Empty<double>(), id);
                BearGenes mother = Founder("mother-024", "black"), father = Founder("father-024", "gray");
                Check(BearInheritance.Valid(mother) && mother.variant == "black" && father.variant == "gray", "Certain foundation odds draw their only variant", ref checks);
                BearGenes child = BearInheritance.Child(mother, father, "child-024");
                // Lineage slots double per generation: 2 parents, 4 grandparents and 8
                // great-grandparents; founders' ancestors stay with empty ids.
                Check(child.g1.Length == 2 && child.g1[0].id == "mother-024" && child.g1[1].variant == "gray" && child.g2.Length == 4 && child.g3.Length == 8
                    && child.g2.All(a => a.id.Length == 0), "Child lists both parents and keeps unknown grandparents unknown", ref checks);
                // Only the parents are known: each carries half of the 0.5 parent weight, and the
                // unknown generations dilute nothing once the sum is normalised.
                double[] odds = BearInheritance.Probabilities(child, BearInheritance.DefaultWeights);
                Check(Math.Abs(odds[2] - .5) < 1e-12 && Math.Abs(odds[3] - .5) < 1e-12 && odds[0] == 0 && odds[1] == 0, "Parent variants share the birth odds", ref checks);
                BearInheritance.Complete(child, odds, BearInheritance.DefaultWeights, "seed-024");
                Check(BearInheritance.Valid(child) && (child.variant == "black" || child.variant == "gray"), "Completed child is valid and inherits a parent variant", ref checks);
                // Drawing the same odds with the seed Complete used must reproduce the child's
                // variant, and Roll must give the same value twice.
                Check(BearInheritance.Draw(odds, "seed-024") == child.variant && BearInheritance.Roll("seed-024") == BearInheritance.Roll("seed-024"), "The same seed always draws the same variant", ref checks);
                Check(Enumerable.Range(0, 200).All(i => BearInheritance.Draw(odds, "zero-" + i) is "black" or "gray"), "Zero-odds variants are never drawn", ref checks);
                // A second generation sees the first child's parents as grandparents.
                BearGenes grandchild = BearInheritance.Child(child, Founder("mate-024", "grizzly"), "grandchild-024");
                double[] next = BearInheritance.Probabilities(grandchild, BearInheritance.DefaultWeights);
                // next[0] > 0 only if the grizzly mate's variant now carries weight in the
                // grandchild's odds.
                Check(grandchild.g2[0].id == "mother-024" && grandchild.g2[1].id == "father-024" && Math.Abs(next.Sum() - 1) < 1e-12 && next[0] > 0, "Grandparents move up one generation and odds stay normalised", ref checks);
                double[] shown = BearInheritance.Percentages(new[] { 1.0, 1.0, 1.0, 0.0 });
                // Worked case: three equal shares each round to 33.3, which totals 99.9; the check
                // expects the leftover 0.1 to go to the first entry, giving 33.4.
                Check(Math.Abs(shown.Sum() - 100) < 1e-9 && shown[0] == 33.4 && shown[1] == 33.3 && shown[3] == 0, "Displayed percentages total exactly 100", ref checks);
                BearGenes copy = PresetJson.FromJson<BearGenes>(PresetJson.ToJson(child));
                Check(BearInheritance.Valid(copy) && copy.variant == child.variant && copy.birth.SequenceEqual(child.birth) && copy.g1[1].id == "father-024", "Genetic record survives its JSON form", ref checks);
                bool refused = false;
                // Only ArgumentException counts as a refusal; any other exception escapes to the
                // outer catch and fails the run.
                try { BearInheritance.Probabilities(BearInheritance.Child(null, null, "orphan-024"), BearInheritance.DefaultWeights); } catch (ArgumentException) { refused = true; }
                Check(refused, "A child without known ancestry needs foundation odds", ref checks);
                Plugin.Info($"ISOLATED 024 {checks} Bjorn inheritance checks passed: lineage slots, weighted odds, seeded draws, percentages and record roundtrip. No creature, mating, birth or network claim.");
            }
            catch (Exception e) { Plugin.Error("ISOLATED 024 FAILED " + e); }
        }
        /// <summary>
        /// The first failing check throws, so the count is only logged when every check passed.
        /// </summary>
        private static void Check(bool ok, string reason, ref int checks) { if (!ok) throw new InvalidOperationException(reason); checks++; }
    }
}
