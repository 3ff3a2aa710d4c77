/*
 * Draws a four-column pedigree for a mount inside an IMGUI scroll view: the mount, then 2, 4 and 8
 * ancestor boxes joined by bracket lines. On each call, Draw reads the genes and calls Refresh,
 * which rebuilds the cached GUIContent labels only when the animal, the gene record object or the
 * language changes. It then lays out boxes and connectors, and shows the hovered node's full
 * identifier as a footer. Reset empties the cache, so the next Draw rebuilds it.
 */
using System;
using UnityEngine;

namespace RenteNo
{
    internal sealed class FamilyTreeView
    {
        private Vector2 scroll;
        private Character target;
        private BearGenes record;
        private string language = "";
        /// <summary>
        /// Indexed by generation, then by slot. Generation n holds 1 &lt;&lt; n contents.
        /// </summary>
        private GUIContent[][] labels = Array.Empty<GUIContent[]>();

        internal void Reset()
        {
            scroll = Vector2.zero;
            target = null;
            record = null;
            labels = Array.Empty<GUIContent[]>();
        }

        private static string Variant(string variant)
        {
            switch (variant)
            {
                case "grizzly": return Texts.T("Grizzly", "Grizzly");
                case "brown": return Texts.T("Ours brun", "Brown bear");
                case "black": return Texts.T("Noir", "Black");
                case "gray": return Texts.T("Gris", "Gray");
                default: return Texts.T("Inconnu", "Unknown");
            }
        }

        private static GUIContent Node(string id, string variant)
        {
            if (string.IsNullOrEmpty(id))
                return new GUIContent(Texts.T("Ancêtre inconnu", "Unknown ancestor"));
            // The box shows at most the first 12 characters of the id, and the tooltip carries the
            // full id. For example, a 20-character id is cut to 12 on the box.
            return new GUIContent(Variant(variant) + "\nID " + id.Substring(0, Math.Min(12, id.Length)), Variant(variant) + "\nID " + id);
        }

        private void Refresh(Character animal, BearGenes genes)
        {
            string current = Texts.T("Inconnu", "Unknown");
            // The translated word for Unknown serves as a marker: if the language changes, it
            // differs and forces a rebuild. The length test makes the first call after Reset
            // rebuild too.
            if (target == animal && ReferenceEquals(record, genes) && language == current && labels.Length != 0) return;
            target = animal;
            record = genes;
            language = current;
            labels = new GUIContent[4][];
            labels[0] = new[] { genes == null ? new GUIContent(Texts.T("Monture sélectionnée", "Selected mount")) : Node(genes.id, genes.variant) };
            Ancestor[][] generations = genes == null
                ? new[] { Array.Empty<Ancestor>(), Array.Empty<Ancestor>(), Array.Empty<Ancestor>() }
                : new[] { genes.g1, genes.g2, genes.g3 };
            for (int generation = 1; generation <= 3; generation++)
            {
                // Gives 2, 4 and 8 slots. Slots past the end of the stored ancestor array become
                // Unknown ancestor nodes, and extra stored entries are ignored.
                labels[generation] = new GUIContent[1 << generation];
                Ancestor[] ancestors = generations[generation - 1];
                for (int slot = 0; slot < labels[generation].Length; slot++)
                    labels[generation][slot] = slot < ancestors.Length ? Node(ancestors[slot].id, ancestors[slot].variant) : Node("", "");
            }
        }

        internal void Draw(Character animal, float width, float height)
        {
            // Unity object truthiness treats a destroyed character as absent, so both the name and
            // the gene read fall back.
            GUI.Label(new Rect(16f, 38f, width - 32f, 32f), animal ? animal.GetHoverName() : Texts.T("Monture indisponible", "Mount unavailable"), MountTheme.Title);
            BearGenes genes = animal ? BearGenetics.Read(animal) : null;
            Refresh(animal, genes);
            string status = genes != null
                ? Texts.T("Lignée enregistrée : les branches restent lisibles après la disparition des ancêtres. Survoler un nœud pour son identifiant complet.", "Recorded lineage survives missing ancestors. Hover a node for its full identifier.")
                : animal && BearGenetics.IsBear(animal)
                    ? Texts.T("Données en attente de l’autorité ou données invalides conservées. Aucun ancêtre inventé.", "Waiting for authority data, or invalid data preserved. No invented ancestors.")
                    : Texts.T("La généalogie est enregistrée pour Bjorn. Cette espèce ne possède pas encore de lignée enregistrée ; ses ancêtres sont inconnus.", "Genealogy is recorded for Bjorn. This species has no recorded lineage yet; its ancestors are unknown.");
            GUI.Label(new Rect(16f, 76f, width - 32f, 52f), status);
            Rect view = new Rect(16f, 136f, width - 32f, Mathf.Max(100f, height - 206f));
            // The content is 3*305+240 = 1155 pixels wide, fitting four columns 305 apart. It is
            // tall enough for the 48-pixel header plus the 624-pixel band area.
            scroll = GUI.BeginScrollView(view, scroll, new Rect(0f, 0f, 1180f, 690f));
            try
            {
                string[] headings =
                {
                    Texts.T("Monture", "Mount"),
                    Texts.T("G1 · Parents", "G1 · Parents"),
                    Texts.T("G2 · Grands-parents", "G2 · Grandparents"),
                    Texts.T("G3 · Arrière-grands-parents", "G3 · Great-grandparents")
                };
                for (int generation = 0; generation < 4; generation++)
                {
                    GUI.Label(new Rect(generation * 305f, 0f, 240f, 40f), headings[generation], MountTheme.Title);
                    for (int slot = 0; slot < 1 << generation; slot++)
                    {
                        // Each column splits 624 pixels into 1 << generation equal bands and
                        // centres the box in its band. For generation 1, that gives 48+624*0.5/2 =
                        // 204 and 48+624*1.5/2 = 516.
                        float y = 48f + 624f * (slot + 0.5f) / (1 << generation);
                        if (generation < 3)
                        {
                            float right = generation * 305f + 240f;
                            float middle = right + 32.5f;
                            float next = right + 65f;
                            // Slot s links to slots 2s and 2s+1 of the next column, whose centres
                            // these are. For the mount, that is 204 and 516. The column gap is
                            // 305-240 = 65, so the vertical bar sits halfway, at 32.5.
                            float upper = 48f + 624f * (2 * slot + 0.5f) / (1 << (generation + 1));
                            float lower = 48f + 624f * (2 * slot + 1.5f) / (1 << (generation + 1));
                            Line(right, y, middle, y);
                            Line(middle, upper, middle, lower);
                            Line(middle, upper, next, upper);
                            Line(middle, lower, next, lower);
                        }
                        GUI.Box(new Rect(generation * 305f, y - 29f, 240f, 58f), labels[generation][slot]);
                    }
                }
            }
            finally
            {
                // Keeps Begin and EndScrollView paired even if drawing throws, so the GUI clip
                // stack stays balanced.
                GUI.EndScrollView();
            }
            // GUI.tooltip holds the full-id tooltip of the hovered box. Newlines become separators
            // so both lines fit in one 18-pixel row.
            if (!string.IsNullOrEmpty(GUI.tooltip))
                GUI.Label(new Rect(16f, height - 66f, width - 32f, 18f), GUI.tooltip.Replace("\n", " · "));
        }

        private static void Line(float x1, float y1, float x2, float y2)
        {
            Color previous = GUI.color;
            GUI.color = new Color(0.65f, 0.48f, 0.25f);
            // A tinted white texture serves as a line. Each side is at least 2 pixels, so purely
            // horizontal or vertical segments stay visible. The previous colour is restored
            // afterwards.
            GUI.DrawTexture(new Rect(Mathf.Min(x1, x2), Mathf.Min(y1, y2), Mathf.Max(2f, Mathf.Abs(x2 - x1)), Mathf.Max(2f, Mathf.Abs(y2 - y1))), Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
}
