/*
 * Draws an IMGUI panel for browsing tamed creatures on the map, filtering them by species and
 * name, and marking each one as a favorite or hidden. Tick caches a MountMarkers snapshot, and
 * Draw reads only that cached array. Every user change is handed to the caller's queue callback
 * instead of being applied during Draw. Queued edits go through Edit, which saves the personal
 * preferences, refreshes the markers and sets the status line. Controls stay disabled until
 * personal presets are ready.
 */
using LetMeTameYou;
using UnityEngine;
using System;
using System.Linq;

namespace RenteNo {
    internal sealed class AnimalMapPanel {
        private string species = "", search = "", status = "";
        private int page;
        private Vector2 speciesScroll, animalScroll;
        private MountMarkers.Record[] snapshot = Array.Empty<MountMarkers.Record>();
        /// <summary>
        /// If Tick is never called, the list stays empty.
        /// </summary>
        internal void Tick() { snapshot = MountMarkers.Snapshot(); }
        /// <summary>
        /// Saving comes before MountMarkers.Refresh so that the refresh works from the updated
        /// preferences.
        /// </summary>
        private void Edit(Action<AnimalMapPreferences> edit) { PresetLibrary.EditAnimalMap(edit); MountMarkers.Refresh(); status = Texts.T("Préférences personnelles enregistrées.","Personal preferences saved."); }
        internal void Draw(float width, float height, Action<Action> queue) {
            // The incoming GUI.enabled is saved and restored at the end so this panel does not
            // leak its disabled state to other GUI.
            var prefs=PresetLibrary.Personal.animalMap; bool enabled=GUI.enabled; GUI.enabled=PresetLibrary.PersonalReady;
            using(new GUILayout.AreaScope(new Rect(16,75,width-32,height-140))) {
                GUILayout.Label(Texts.T("Carte · Créatures apprivoisées","Map · Tamed creatures"), MountTheme.Title);
                GUILayout.Label(Texts.T("Ces choix sont personnels. Les filtres d’espèces s’appliquent sur tous vos serveurs ; les individus sont liés à ce monde.","These choices are personal. Species filters apply across your servers; individual animals are scoped to this world."));
                if(!Plugin.Markers.Value) GUILayout.Box(Texts.T("Les marqueurs sont désactivés par le serveur.","Map markers are disabled by the server."));
                var newEnabled=GUILayout.Toggle(prefs.enabled, Texts.T("Afficher mes marqueurs de créatures","Show my creature markers"));
                // The edit is queued with the captured new value rather than written to prefs
                // during the draw.
                if(newEnabled!=prefs.enabled) queue(()=>Edit(p=>p.enabled=newEnabled));
                var onlyFavorites=GUILayout.Toggle(prefs.favoritesOnly, Texts.T("Afficher uniquement mes favoris sur la carte","Show only my favorites on the map"));
                if(onlyFavorites!=prefs.favoritesOnly) queue(()=>Edit(p=>p.favoritesOnly=onlyFavorites));
                GUILayout.Label(Texts.T("★ Favori · Œil : visibilité individuelle. Un favori respecte aussi les filtres d’espèce et de visibilité.","★ Favorite · Eye: individual visibility. Favorites also respect species and visibility filters."));
                using(new GUILayout.HorizontalScope()) {
                    using(new GUILayout.VerticalScope(GUILayout.Width(Mathf.Min(210f,width*.29f)))) {
                        GUILayout.Label(Texts.T("Espèces","Species"), MountTheme.Title);
                        using(var sp=new GUILayout.ScrollViewScope(speciesScroll, GUILayout.Height(height-370f))) { speciesScroll=sp.scrollPosition;
                            // Known species are merged with any species seen in the snapshot,
                            // deduplicated and sorted by label, so unlisted species still get a
                            // row.
                            var groups=MountMarkers.Species.Concat(snapshot.Select(r=>r.Species)).Distinct().OrderBy(s=>MountMarkers.SpeciesLabel(s, 0)).ToArray();
                            foreach(var group in groups) using(new GUILayout.HorizontalScope()) {
                                // The checkbox shows "visible", which means the species is absent
                                // from hiddenSpecies. Clicking it toggles that membership.
                                var show=!prefs.hiddenSpecies.Contains(group); if(GUILayout.Toggle(show,"",GUILayout.Width(22))!=show) queue(()=>Edit(p=>AnimalMapPreferences.Toggle(p.hiddenSpecies,group)));
                                // Selecting a species resets the page and the scroll position of
                                // the animal list.
                                if(GUILayout.Button(MountMarkers.SpeciesLabel(group, 0)+" ("+snapshot.Count(r=>r.Species==group)+")", species==group?MountTheme.Selected:GUI.skin.button)) queue(()=>{species=group;page=0;animalScroll=Vector2.zero;});
                            }
                        }
                    }
                    using(new GUILayout.VerticalScope()) {
                        GUILayout.Label(species.Length==0?Texts.T("Choisir une espèce","Choose a species"):MountMarkers.SpeciesLabel(species, 0), MountTheme.Title);
                        // The search field is capped at 64 characters, and any change in it
                        // returns to the first page.
                        var value=GUILayout.TextField(search,64); if(value!=search) queue(()=>{search=value;page=0;});
                        // Filters by the selected species and a case-insensitive substring of the
                        // label. Favorites come first, then the list is ordered by label, with the
                        // id string as a final tiebreak so the order stays stable.
                        var matches=snapshot.Where(r=>r.Species==species && (search.Length==0 || MountMarkers.Label(r,false).IndexOf(search,StringComparison.OrdinalIgnoreCase)>=0)).OrderByDescending(r=>prefs.favorites.Contains(r.Key)).ThenBy(r=>MountMarkers.Label(r,false)).ThenBy(r=>r.Id.ToString()).ToArray();
                        // pages is the ceiling of count/40 and at least 1, so 85 matches give 3
                        // pages. A stale page such as 5 is clamped to index 2.
                        int pages=Math.Max(1,(matches.Length+39)/40), current=Math.Min(page,pages-1);
                        using(var sp=new GUILayout.ScrollViewScope(animalScroll, GUILayout.Height(height-418f))) { animalScroll=sp.scrollPosition; foreach(var animal in matches.Skip(current*40).Take(40)) using(new GUILayout.HorizontalScope()) {
                            bool show=!prefs.hiddenAnimals.Contains(animal.Key), fav=prefs.favorites.Contains(animal.Key);
                            if(GUILayout.Button(new GUIContent(fav?"★":"☆",Texts.T("Basculer le favori personnel","Toggle personal favorite")), fav?MountTheme.Selected:GUI.skin.button,GUILayout.Width(35))) queue(()=>Edit(p=>AnimalMapPreferences.Toggle(p.favorites,animal.Key)));
                            if(GUILayout.Toggle(show,"",GUILayout.Width(22))!=show) queue(()=>Edit(p=>AnimalMapPreferences.Toggle(p.hiddenAnimals,animal.Key)));
                            // Stars shown are level − 1, floored at 0, so level 3 shows 2 ★. The
                            // tooltip holds the ZDO id.
                            GUILayout.Label(new GUIContent(MountMarkers.Label(animal,true)+" · "+Math.Max(0,animal.Level-1)+" ★", animal.Id.ToString()));
                        } if(matches.Length==0) GUILayout.Label(Texts.T("Aucun individu reçu pour ce filtre. Les zones déjà visitées sont recensées progressivement.","No animals received for this filter. Previously visited zones are indexed progressively.")); }
                        using(new GUILayout.HorizontalScope()) {
                            // The pager buttons work from the clamped current value, so a stale
                            // page never pushes the position further out of range.
                            GUI.enabled=PresetLibrary.PersonalReady && current>0; if(GUILayout.Button("◀",GUILayout.Width(45))) queue(()=>page=current-1);
                            GUI.enabled=PresetLibrary.PersonalReady; GUILayout.Label((current+1)+" / "+pages,new GUILayoutOption[0]);
                            GUI.enabled=PresetLibrary.PersonalReady && current<pages-1; if(GUILayout.Button("▶",GUILayout.Width(45))) queue(()=>page=current+1);
                        } GUI.enabled=PresetLibrary.PersonalReady;
                    }
                }
            }
            // The status line is drawn outside the area, below the list.
            GUI.enabled=enabled; GUI.Label(new Rect(16,height-65,width-32,38),status);
        }
    }
}
