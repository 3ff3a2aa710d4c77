/*
 * Draws a four-generation pedigree for a mount in a scrolling IMGUI area: the mount, 2 parents, 4
 * grandparents and 8 great-grandparents. Each frame, Draw reads the genes and passes them to
 * Refresh. Refresh rebuilds the cached GUIContent labels only when the animal, the gene record or
 * the display language has changed. Draw then lays out one column per generation, joins the
 * columns with connector lines made of thin tinted rectangles, and shows the hovered node's full
 * identifier below the scroll view.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RenteNo;

internal sealed class FamilyTreeView
{
    private Vector2 scroll;
    private Character? target;
    private BearGenes? record;
    private string language = "";
    private GUIContent[][] labels = Array.Empty<GUIContent[]>();

    internal void Reset()
    {
        scroll = Vector2.zero;
        target = null;
        record = null;
        labels = Array.Empty<GUIContent[]>();
    }

    private static string Variant(string v) => v == "grizzly" ? Texts.T("Grizzly", "Grizzly") : v == "brown" ? Texts.T("Ours brun", "Brown bear") : v == "black" ? Texts.T("Noir", "Black") : v == "gray" ? Texts.T("Gris", "Gray") : Texts.T("Inconnu", "Unknown");
    /// <summary>
    /// With an empty id the node is labelled as an unknown ancestor and has no tooltip. Otherwise
    /// the visible text cuts the id to 12 characters, and the tooltip carries the full id.
    /// </summary>
    private static GUIContent Node(string id, string variant) => string.IsNullOrEmpty(id) ? new GUIContent(Texts.T("Ancêtre inconnu", "Unknown ancestor")) : new GUIContent(Variant(variant) + "\nID " + id.Substring(0, Math.Min(12, id.Length)), Variant(variant) + "\nID " + id);

    private void Refresh(Character? animal, BearGenes? genes)
    {
        string currentLanguage = Texts.T("Inconnu", "Unknown");
        // The translated probe string changes when the language changes, so comparing it detects a
        // switch. Reset empties labels, so the first call after Reset always rebuilds.
        if (target == animal && record == genes && language == currentLanguage && labels.Length != 0) return;
        target = animal; record = genes; language = currentLanguage;
        labels = new GUIContent[4][];
        labels[0] = new[] { genes == null ? new GUIContent(Texts.T("Monture sélectionnée", "Selected mount")) : Node(genes.id, genes.variant) };
        // With no genes, three empty arrays make every ancestor slot fall back to an unknown node.
        Ancestor[][] generations = genes == null ? new[] { Array.Empty<Ancestor>(), Array.Empty<Ancestor>(), Array.Empty<Ancestor>() } : new[] { genes.g1, genes.g2, genes.g3 };
        for (int g = 1; g <= 3; g++)
        {
            // Generation g has 1 << g slots (2, 4, 8). Slots beyond a shorter stored array become
            // unknown nodes, and entries past the slot count are not shown.
            labels[g] = new GUIContent[1 << g];
            for (int i = 0; i < labels[g].Length; i++)
                labels[g][i] = i < generations[g - 1].Length ? Node(generations[g - 1][i].id, generations[g - 1][i].variant) : Node("", "");
        }
    }

    internal void Draw(Character? animal, float width, float height)
    {
        GUI.Label(new Rect(16, 38, width - 32, 32), animal ? animal.GetHoverName() : Texts.T("Monture indisponible", "Mount unavailable"), MountTheme.Title);
        BearGenes? genes = animal ? BearGenetics.Read(animal) : null; Refresh(animal, genes);
        string status = genes != null ? Texts.T("Lignée enregistrée : les branches restent lisibles après la disparition des ancêtres. Survoler un nœud pour son identifiant complet.", "Recorded lineage survives missing ancestors. Hover a node for its full identifier.") : animal && BearGenetics.IsBear(animal) ? Texts.T("Données en attente de l’autorité ou données invalides conservées. Aucun ancêtre inventé.", "Waiting for authority data, or invalid data preserved. No invented ancestors.") : Texts.T("La généalogie est enregistrée pour Bjorn. Cette espèce ne possède pas encore de lignée enregistrée ; ses ancêtres sont inconnus.", "Genealogy is recorded for Bjorn. This species has no recorded lineage yet; its ancestors are unknown.");
        GUI.Label(new Rect(16, 76, width - 32, 52), status);
        var viewport = new Rect(16, 136, width - 32, Mathf.Max(100, height - 206));
        scroll = GUI.BeginScrollView(viewport, scroll, new Rect(0, 0, 1180, 690));
        try
        {
            string[] headings = { Texts.T("Monture", "Mount"), Texts.T("G1 · Parents", "G1 · Parents"), Texts.T("G2 · Grands-parents", "G2 · Grandparents"), Texts.T("G3 · Arrière-grands-parents", "G3 · Great-grandparents") };
            for (int g = 0; g < 4; g++)
            {
                int count = 1 << g;
                GUI.Label(new Rect(g * 305, 0, 240, 40), headings[g], MountTheme.Title);
                for (int i = 0; i < count; i++)
                {
                    // Nodes are centred evenly over 624 px starting at 48. For example, with g=1
                    // and count=2, i=0 gives 48+624*0.5/2=204 and i=1 gives 516.
                    float y = 48 + 624 * (i + .5f) / count;
                    if (g < 3)
                    {
                        float end = g * 305 + 240, bend = end + 32.5f, childX = end + 65;
                        // y1 and y2 are the centres of child slots 2i and 2i+1 in the next column.
                        // The connector runs from the box's right edge to a bend halfway across
                        // the 65 px gap, then vertically, then out to childX, which is the next
                        // column's left edge at (g+1)*305.
                        float y1 = 48 + 624 * (2 * i + .5f) / (count * 2), y2 = 48 + 624 * (2 * i + 1.5f) / (count * 2);
                        Line(end, y, bend, y); Line(bend, y1, bend, y2); Line(bend, y1, childX, y1); Line(bend, y2, childX, y2);
                    }
                    GUI.Box(new Rect(g * 305, y - 29, 240, 58), labels[g][i]);
                }
            }
        }
        finally { GUI.EndScrollView(); }
        // GUI.tooltip is read after the scroll view ends. Newlines become separators so the
        // two-line tooltip fits in one 18 px row.
        if (!string.IsNullOrEmpty(GUI.tooltip)) GUI.Label(new Rect(16, height - 66, width - 32, 18), GUI.tooltip.Replace("\n", " · "));
    }

    private static void Line(float x1, float y1, float x2, float y2)
    {
        // The previous GUI.color is restored afterwards so the brown tint does not carry over to
        // later controls.
        Color old = GUI.color; GUI.color = new Color(.65f, .48f, .25f);
        // Draws the box spanning both endpoints, at least 2 px thick, so a horizontal or vertical
        // segment is visible. A segment that is neither would fill its whole bounding box.
        GUI.DrawTexture(new Rect(Mathf.Min(x1, x2), Mathf.Min(y1, y2), Mathf.Max(2, Mathf.Abs(x2 - x1)), Mathf.Max(2, Mathf.Abs(y2 - y1))), Texture2D.whiteTexture);
        GUI.color = old;
    }
}
