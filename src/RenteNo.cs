/*
 * Builds an in-game IMGUI panel that copies saddle, rider and pannier placements between presets
 * and exports, inspects and imports preset packs; button presses queue an action that `Tick` runs
 * later, outside the drawing code. It also holds math for extending a bear's food list and
 * weighting elapsed time during a meal, and reflection helpers that reach into an optional taming
 * plugin and an optional mount plugin. `Providers.Initialize` loads those plugins' assemblies and
 * types. It also connects `Providers.Tames` to the taming plugin's static rule dictionary, so
 * rules are read and written through generated copy delegates instead of a local dictionary.
 */
using BepInEx; using BepInEx.Bootstrap; using HarmonyLib; using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils; using Splatform; using System; using System.IO; using System.Collections; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Reflection; using System.Reflection.Emit; using System.Linq; using UnityEngine; using System.Runtime.Serialization; using System.Text; namespace RenteNo { internal sealed class PresetTransferPanel{
 /// <summary>
 /// The three part toggles feed `Parts`. `cross` switches the source list to presets of other
 /// species, and the `proportional` toggle is only drawn while `cross` is on. `review` holds an
 /// inspected pack until the import is confirmed or fails.
 /// </summary>
 bool saddle=true,rider=true,packs=true,cross,proportional=true;string file="",status="";PresetPack review;
 /// <summary>
 /// Clears `queued` before running it, so an action that throws is not retried; the error text goes
 /// to `status`. Only one action is held: a later click in the same pass replaces an earlier one.
 /// </summary>
 System.Action queued;int page; internal void Tick(){var a=queued;queued=null;if(a!=null)try{a();}catch(Exception e){status=e.Message;}}
 /// <summary>
 /// Combines the toggles into flags; for example saddle and panniers on with rider off gives
 /// Saddle|Pannier, and all toggles off gives 0.
 /// </summary>
 internal PlacementParts Parts=>(saddle?PlacementParts.Saddle:0)|(rider?PlacementParts.Rider:0)|(packs?PlacementParts.Pannier:0);
 internal void Options(){using(new GUILayout.HorizontalScope()){saddle=GUILayout.Toggle(saddle,Texts.T("Copier selle","Copy saddle"));rider=GUILayout.Toggle(rider,Texts.T("Cavalier","Rider"));packs=GUILayout.Toggle(packs,Texts.T("Sacoches","Panniers"));}}
 /// <summary>
 /// Proportional adaptation applies only when the species differ and `proportional` is on. The copy
 /// gets a fresh GUID, so it never shares an id with its source, but it keeps the source's name.
 /// </summary>
 internal PresetRecord Copy(PresetRecord source,PresetRecord target){var copy=PlacementCopy.Into(source,target,Parts,source.species!=target.species&&proportional);copy.id=Guid.NewGuid().ToString();copy.name=source.name;return copy;}
 /// <summary>
 /// Lists candidate source presets for `target`; clicking one builds a copy and passes it to
 /// `choose`, without changing equipment.
 /// </summary>
 internal void Sources(PresetRecord target,Action<PresetRecord> choose){
  // The toggle change is queued rather than applied here, and the page resets to 0 because the
  // filtered list changes.
  Options();bool requestedCross=GUILayout.Toggle(cross,Texts.T("Copier depuis une autre espèce (action distincte)","Copy from another species (separate action)"));if(requestedCross!=cross)queued=()=>{cross=requestedCross;page=0;};
  // Server presets (flag true) come before personal ones; with no server library only personal
  // presets are listed. Pages hold 30 entries: 65 matches clamp `page` to at most (65-1)/30=2, and
  // the label shows (65+29)/30=3 pages. An empty list shows one page. ▶ may push `page` past the
  // end, and the next draw clamps it back.
  if(cross){proportional=GUILayout.Toggle(proportional,Texts.T("Adapter proportionnellement à l’espèce cible","Adapt to target species proportions"));GUILayout.Label(Texts.T("Les chemins d’os sont retirés ; vérifier les nouvelles attaches.","Bone paths are removed; inspect the target attachments."));}var all=(PresetLibrary.Server?.presets.Select(r=>(r,true))??Enumerable.Empty<(PresetRecord,bool)>()).Concat(PresetLibrary.Personal.presets.Select(r=>(r,false))).Where(t=>cross?t.Item1.species!=target.species:t.Item1.species==target.species).ToArray();page=Math.Max(0,Math.Min(page,(Math.Max(1,all.Length)-1)/30));GUILayout.BeginHorizontal();if(GUILayout.Button("◀",GUILayout.Width(45)))queued=()=>page=Math.Max(0,page-1);GUILayout.Label((page+1)+" / "+Math.Max(1,(all.Length+29)/30));if(GUILayout.Button("▶",GUILayout.Width(45)))queued=()=>page++;GUILayout.EndHorizontal();
  // The favourite star is looked up by the reference built from the server flag and id. `choose`
  // is only called when `Copy` succeeds; otherwise the exception message becomes `status`.
  foreach(var item in all.Skip(page*30).Take(30)){var (r,s)=item;var id=PresetRules.Reference(s,r.id);if(GUILayout.Button((cross?r.species+" / ":"")+StyleNames.Name(r.style)+" · "+r.name+" · "+(s?Texts.T("Serveur","Server"):Texts.T("Personnel","Personal"))+(PresetLibrary.Personal.favorites.Contains(id)?" ★":""))){try{choose(Copy(r,target));status=Texts.T("Copie indépendante prête à prévisualiser ; équipement inchangé.","Independent copy ready to preview; equipment unchanged.");}catch(Exception e){status=e.Message;}}}
  // `Exchange` exports this species' presets as packs and imports a named pack in two steps:
  // inspect, then confirm.
  GUILayout.Label(status);} internal void Exchange(string species){
  // `ExportPack`'s returned string is shown as the status.
  if(GUILayout.Button(Texts.T("Exporter tous mes presets de cette espèce","Export all my presets of this species")))try{status=PresetLibrary.ExportPack(PresetLibrary.Personal.presets.Where(r=>r.species==species));}catch(Exception e){status=e.Message;}
  // With no server library this exports an empty sequence.
  if(GUILayout.Button(Texts.T("Exporter les références serveur de cette espèce","Export server references for this species")))try{status=PresetLibrary.ExportPack(PresetLibrary.Server?.presets.Where(r=>r.species==species)??Enumerable.Empty<PresetRecord>());}catch(Exception e){status=e.Message;}
  // The filename is limited to 255 characters. Inspection is queued, and a failure clears `review`
  // so no stale summary remains.
  GUILayout.Label(Texts.T("Nom du pack JSON dans le dossier exchange","Pack JSON filename in the exchange folder"));file=GUILayout.TextField(file,255);if(GUILayout.Button(Texts.T("Analyser avant import","Inspect before import")))queued=()=>{try{review=PresetLibrary.InspectPack(file);status="";}catch(Exception e){review=null;status=e.Message;}};
  // Conflicts count incoming presets whose species, style and name all match a personal preset.
  // Unsupported lists each distinct species that `MountRegistry.Allowed` rejects. On a successful
  // import `review` is cleared, which hides this summary.
  if(review!=null){int conflicts=review.presets.Count(r=>PresetLibrary.Personal.presets.Any(p=>p.species==r.species&&p.style==r.style&&p.name==r.name));string unsupported=string.Join(", ",review.presets.Select(r=>r.species).Distinct().Where(s=>!MountRegistry.Allowed(s)));GUILayout.Box(Texts.T("Ajouts : ","Additions: ")+review.presets.Count+Texts.T(" ; remplacements : 0 ; noms en conflit renommés : ","; replacements: 0; conflicting names renamed: ")+conflicts+"\n"+Texts.T("Espèces absentes/non autorisées : ","Missing/unauthorized species: ")+(unsupported.Length>0?unsupported:"—")+"\n"+Texts.T("Dépendances : ","Dependencies: ")+string.Join(", ",review.dependencies));if(GUILayout.Button(Texts.T("Confirmer l’import personnel sans activation","Confirm personal import without activation")))queued=()=>{try{PresetLibrary.ImportPack(review);review=null;status=Texts.T("Importé. Sélectionner un preset pour le copier ou le publier avec les droits admin.","Imported. Select a preset to copy it or publish it with admin access.");}catch(Exception e){status=e.Message;}};}
  // Shows `PresetLibrary.Exchange` under the status.
  GUILayout.Label(status);GUILayout.Label(PresetLibrary.Exchange);}}
    /// <summary>
    /// The default additions are `Prefab:factor` pairs: each fish at 4 and `SerpentMeat` at 5.
    /// </summary>
    public static class ProgressMath{public const string AddedBearFoods="Fish1:4,Fish2:4,Fish3:4,Fish4_cave:4,Fish5:4,Fish6:4,Fish7:4,Fish8:4,Fish9:4,Fish10:4,Fish11:4,Fish12:4,SerpentMeat:5";
        /// <summary>
        /// Parsing the input first makes malformed text throw. Entries already present are
        /// rewritten with the new factor, using the trimmed prefab name. Missing entries are
        /// appended, and the final text is parsed again so out-of-range factors throw. Factors use
        /// invariant culture, so the decimal separator is always a point. Example:
        /// "RawMeat:1,Fish1:2" becomes "RawMeat:1,Fish1:4,Fish2:4,…,SerpentMeat:5".
        /// </summary>
        public static string ExtendBearFoods(string text,float fishFactor=4f,float serpentFactor=5f){var existing=ParseMeats(text);var add=ParseMeats(AddedBearFoods);var parts=text.Split(',');for(int i=0;i<parts.Length;i++){var prefab=parts[i].Trim().Split(':')[0];if(add.ContainsKey(prefab))parts[i]=prefab+":"+(prefab=="SerpentMeat"?serpentFactor:fishFactor).ToString(System.Globalization.CultureInfo.InvariantCulture);}text=string.Join(",",parts);foreach(var meat in add)if(!existing.ContainsKey(meat.Key))text+=","+meat.Key+":"+(meat.Key=="SerpentMeat"?serpentFactor:fishFactor).ToString(System.Globalization.CultureInfo.InvariantCulture);ParseMeats(text);return text;}
 /// <summary>
 /// Keys compare ordinally, so case matters. Each item is trimmed and must split into exactly two
 /// parts around ':'. The whole text is rejected for an empty name, an unparsable, NaN or infinite
 /// factor, a factor outside 1 to 5, or a repeated name.
 /// </summary>
 public static Dictionary<string,float> ParseMeats(string text){var result=new Dictionary<string,float>(StringComparer.Ordinal);foreach(var raw in text.Split(','))
        {var pair=raw.Trim().Split(':');float factor;if(pair.Length!=2||pair[0].Length==0||!float.TryParse(pair[1],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out factor)||float.IsNaN(factor)||float.IsInfinity(factor)||factor<1||factor>5||result.ContainsKey(pair[0]))throw new FormatException("Foods must be unique Prefab:factor pairs with factors from 1 to 5.");result.Add(pair[0],factor);}if(result.Count==0)throw new FormatException("At least one meat is required.");return result;}
 /// <summary>
 /// Adds the overlap with the meal window, weighted by factor-1, to the plain elapsed time; the
 /// factor is clamped to 1..5 and negative spans count as 0. Example: from 0 to 10000 ms with a
 /// meal from 4000 to 6000 ms and factor 3 gives (10000+2000*2)/1000 = 14 seconds.
 /// </summary>
 public static double WeightedSeconds(double fromMs,double toMs,double mealStartMs,double mealEndMs,double factor){double normal=Math.Max(0,toMs-fromMs);double boosted=Math.Max(0,Math.Min(toMs,mealEndMs)-Math.Max(fromMs,mealStartMs));return(normal+boosted*(Math.Max(1,Math.Min(5,factor))-1))/1000;}
    /// <summary>
    /// A start after `now` gives 0 instead of a negative age; milliseconds are converted to
    /// seconds.
    /// </summary>
    public static double AgeSeconds(long now,long start){return Math.Max(0,now-start)/1000.0;}}

    /// <summary>
    /// Each accessor resolves the static member by name on every call and throws
    /// `InvalidOperationException` while the taming manager type is unresolved.
    /// </summary>
    internal static class ProviderProbe{static Type Manager=>Providers.TameManager??throw new InvalidOperationException("This probe requires LetMeTameYou.");
        /// <summary>
        /// Reads and writes the manager's static `Root` field; the getter's cast throws if the
        /// field holds a different type.
        /// </summary>
        internal static GameObject Root{get=>(GameObject)AccessTools.Field(Manager,"Root").GetValue(null);set=>AccessTools.Field(Manager,"Root").SetValue(null,value);}
        internal static ZNetScene zns{get=>(ZNetScene)AccessTools.Field(Manager,"zns").GetValue(null);set=>AccessTools.Field(Manager,"zns").SetValue(null,value);}
        internal static GameObject heartEffectGO{get=>(GameObject)AccessTools.Field(Manager,"heartEffectGO").GetValue(null);set=>AccessTools.Field(Manager,"heartEffectGO").SetValue(null,value);}
        /// <summary>
        /// Static methods are invoked with a null target; exceptions raised inside them arrive
        /// wrapped in `TargetInvocationException`.
        /// </summary>
        internal static void createHeartEffect()=>AccessTools.Method(Manager,"createHeartEffect").Invoke(null,null);
        internal static GameObject SpawnMini(GameObject prefab,float seconds)=>(GameObject)AccessTools.Method(Manager,"SpawnMini").Invoke(null,new object[]{prefab,seconds});
        /// <summary>
        /// The rule is first converted by `Tames.Export` into the plugin's own rule type, so the
        /// invoked method receives the type it declares.
        /// </summary>
        internal static void AddTame(GameObject prefab,TameRule rule)=>AccessTools.Method(Manager,"AddTame").Invoke(null,new object[]{prefab,Providers.Tames.Export(rule)});}

    // A reversible adapter over LetMeTameYou's rule dictionary.
    internal sealed class RuleTable<T>:IDictionary<string,T>where T:class,new(){
        readonly Dictionary<string,T> local=new Dictionary<string,T>(StringComparer.Ordinal);
        Func<IDictionary> foreign;Type foreignType;Action<object,T> read;Action<T,object> write;
        readonly System.Runtime.CompilerServices.ConditionalWeakTable<object,T> wrappers=new System.Runtime.CompilerServices.ConditionalWeakTable<object,T>();
        readonly System.Runtime.CompilerServices.ConditionalWeakTable<T,object> originals=new System.Runtime.CompilerServices.ConditionalWeakTable<T,object>();
        internal void Connect(Type owner,string fieldName){var field=AccessTools.Field(owner,fieldName)??throw new MissingFieldException(owner.FullName,fieldName);foreignType=field.FieldType.GetGenericArguments()[1];var raw=System.Linq.Expressions.Expression.Parameter(typeof(object),"external");var rule=System.Linq.Expressions.Expression.Parameter(typeof(T),"rule");var typed=System.Linq.Expressions.Expression.Variable(foreignType,"typed");var convert=System.Linq.Expressions.Expression.Assign(typed,System.Linq.Expressions.Expression.Convert(raw,foreignType));var copyRead=new List<System.Linq.Expressions.Expression>{convert};var copyWrite=new List<System.Linq.Expressions.Expression>{convert};
            // A property of T is copied only when the foreign type has a readable and writable
            // property with the same name and exact type; any other property is skipped silently.
            // Read assigns rule.P = typed.P, and write does the reverse.
            foreach(var p in typeof(T).GetProperties()){var fp=foreignType.GetProperty(p.Name);if(fp?.PropertyType!=p.PropertyType||!fp.CanRead||!fp.CanWrite)continue;var lp=System.Linq.Expressions.Expression.Property(rule,p);var vp=System.Linq.Expressions.Expression.Property(typed,fp);copyRead.Add(System.Linq.Expressions.Expression.Assign(lp,vp));copyWrite.Add(System.Linq.Expressions.Expression.Assign(vp,lp));}
            // Ending each block with an empty expression gives the block a void value, matching
            // the `Action` delegates.
            copyRead.Add(System.Linq.Expressions.Expression.Empty());copyWrite.Add(System.Linq.Expressions.Expression.Empty());
            // Both delegates first cast the raw object to the foreign type, so passing any other
            // object throws `InvalidCastException`.
            read=System.Linq.Expressions.Expression.Lambda<Action<object,T>>(System.Linq.Expressions.Expression.Block(new[]{typed},copyRead),raw,rule).Compile();write=System.Linq.Expressions.Expression.Lambda<Action<T,object>>(System.Linq.Expressions.Expression.Block(new[]{typed},copyWrite),rule,raw).Compile();
            // The getter reads the static field on each call, so the table follows the plugin if
            // it replaces the dictionary instance.
            foreign=System.Linq.Expressions.Expression.Lambda<Func<IDictionary>>(System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Field(null,field),typeof(IDictionary))).Compile();
        }
        internal object Export(T value){if(foreignType==null)return value;var raw=originals.GetValue(value,_=>Activator.CreateInstance(foreignType));write(value,raw);wrappers.GetValue(raw,_=>value);return raw;}
        T Read(object raw){var direct=raw as T;if(direct!=null)return direct;var value=wrappers.GetValue(raw,_=>new T());originals.GetValue(value,_=>raw);read(raw,value);return value;}
        public T this[string key]{get{if(!TryGetValue(key,out var value))throw new KeyNotFoundException(key);return value;}set{if(foreign==null)local[key]=value;else foreign()[key]=Export(value);}}
        public bool TryGetValue(string key,out T value){if(foreign==null)return local.TryGetValue(key,out value);var raw=foreign()[key];value=raw==null?null:Read(raw);return raw!=null;}
        public bool ContainsKey(string key)=>foreign==null?local.ContainsKey(key):foreign().Contains(key);
        public ICollection<string> Keys=>foreign==null?(ICollection<string>)local.Keys:foreign().Keys.Cast<string>().ToArray();
        public ICollection<T> Values=>Keys.Select(key=>this[key]).ToArray();
        public int Count=>foreign==null?local.Count:foreign().Count;public bool IsReadOnly=>false;
        public void Add(string key,T value){if(foreign==null)local.Add(key,value);else foreign().Add(key,Export(value));}public void Add(KeyValuePair<string,T> item)=>Add(item.Key,item.Value);
        public bool Remove(string key){if(foreign==null)return local.Remove(key);var raw=foreign();if(!raw.Contains(key))return false;raw.Remove(key);return true;}public void Clear(){if(foreign==null)local.Clear();else foreign().Clear();}
        public bool Contains(KeyValuePair<string,T> item)=>TryGetValue(item.Key,out var value)&&ReferenceEquals(value,item.Value);public bool Remove(KeyValuePair<string,T> item)=>Contains(item)&&Remove(item.Key);
        public void CopyTo(KeyValuePair<string,T>[] array,int index){foreach(var item in this)array[index++]=item;}
        public IEnumerator<KeyValuePair<string,T>> GetEnumerator()=>Keys.Select(k=>new KeyValuePair<string,T>(k,this[k])).GetEnumerator();IEnumerator IEnumerable.GetEnumerator()=>GetEnumerator();
    }internal sealed class TameRule{public string PrefabName{get;set;}="";public bool removeTameable{get;set;}public bool commandable{get;set;}=true;public float tamingTime{get;set;}=1800f;public float fedDuration{get;set;}=600f;public float consumeRange{get;set;}=2f;public float consumeSearchInterval{get;set;}=10f;public float consumeSearchRange{get;set;}=10f;public string consumeItems{get;set;}="RawMeat";public bool procreation{get;set;}=true;public int maxCreatures{get;set;}=5;public float pregnancyChance{get;set;}=0.33f;public float pregnancyDuration{get;set;}=60f;public float growTime{get;set;}=3000f;public string offspringName{get;set;}="";public string offspringPrefab{get;set;}="";public bool offspringOverwrite{get;set;}public bool hostileToSelf{get;set;}public string requiredWorldKeys{get;set;}="";public float size{get;set;}=1f;public float followDistMulti{get;set;}=1f;public string specialGroup{get;set;}="";public string trade{get;set;}="";public string egg{get;set;}="";}internal sealed class MountRule{public string PrefabName{get;set;}="";public string mountPath{get;set;}="";public Vector3 mountPoint{get;set;}=new Vector3(0,0.01f,0);public float stamina{get;set;}=120;public float flyingStamina{get;set;}=-1;public int saddleTier{get;set;}=5;public string customSaddle{get;set;}="";public string customAttackOrder{get;set;}="";public Vector3 saddlePos{get;set;}=new Vector3(0,0.01f,0);public Vector3 saddleScale{get;set;}=Vector3.one;public Vector3 saddleRotation{get;set;}=Vector3.zero;}internal static class Providers{
        /// <summary>
        /// Each assembly stays null when its plugin is absent.
        /// </summary>
        internal static Assembly Taming,Mounts;
        /// <summary>
        /// Until `Connect` succeeds in `Initialize`, the table works on its own local dictionary.
        /// </summary>
        internal static readonly RuleTable<TameRule> Tames=new RuleTable<TameRule>();
        /// <summary>
        /// Returns the plugin's assembly only when the GUID is registered and its `Instance` is a
        /// live Unity object; otherwise returns null.
        /// </summary>
        internal static Type TameManager,TamePackage,AnimalAI,Mountable;internal static Assembly loaded(string guid)=>Chainloader.PluginInfos.TryGetValue(guid,out var info)&&info.Instance?info.Instance.GetType().Assembly:null;
        internal static void Initialize(){Taming=loaded("meldurson.LetMeTameYou");Mounts=loaded("meldurson.MountUpRestored");
            // Types are requested with throwOnError true, so a missing type aborts initialization.
            // The mount type is resolved independently of the taming plugin, and
            // `MountUpSetup.Initialize` runs even when neither plugin is loaded.
            if(Taming!=null){Tames.Connect(Taming.GetType("LetMeTameYou.LetMeTameYou",true),"customTamesList");TameManager=Taming.GetType("LetMeTameYou.TameManager",true);TamePackage=Taming.GetType("LetMeTameYou.RPC.CfgPackage",true);AnimalAI=Taming.GetType("LetMeTameYou.LMTY_AnimalAI",true);}if(Mounts!=null)Mountable=Mounts.GetType("MountUp.Mountable",true);MountUpSetup.Initialize();}
        /// <summary>
        /// Returns null when the type is absent. `MountMethod` looks on the mount plugin's
        /// `MountUp.MountUp` type.
        /// </summary>
        internal static MethodInfo Method(Type type,string name)=>type==null?null:AccessTools.Method(type,name);internal static MethodInfo MountMethod(string name)=>Method(Mounts?.GetType("MountUp.MountUp"),name);
        /// <summary>
        /// Without the mount type `Mount` returns null, and without the AI type `ForeignAi` returns
        /// false.
        /// </summary>
        internal static Component Mount(Component actor)=>Mountable==null?null:actor.GetComponent(Mountable);internal static bool ForeignAi(BaseAI ai)=>AnimalAI?.IsInstanceOfType(ai)??false;
        /// <summary>
        /// Nulls the package type's static `zpack` field; nothing happens when the taming plugin is
        /// absent.
        /// </summary>
        internal static void ClearTamePacket(){if(TamePackage!=null)AccessTools.Field(TamePackage,"zpack").SetValue(null,null);}}
}
