/*
 * Moves a saddle from the local player's inventory onto a tamed mount through a persisted escrow
 * and an owner-side RPC exchange. When the player uses a saddle on a mount, Use records an escrow
 * entry in a per-player JSON file, removes the item and asks the mount's ZDO owner to equip it.
 * Receive checks the request, equips through the game's own add-saddle routine and stores a
 * receipt per request id. Reply then deletes the escrow or rebuilds and returns the saddle. Update
 * resends pending escrows every two seconds, and the receipts make repeats return the first
 * answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using HarmonyLib;
namespace RenteNo;
/// <summary>
/// One pending equip request as written to the escrow file: packed holds the base64 item from Use,
/// while quality, durability, crafter and custom are kept separately so Reply can rebuild a refused
/// saddle.
/// </summary>
[Serializable] internal sealed class SaddleEscrow { public string id="", animal="", prefab="", packed="", style="classic", crafterName=""; public long world, player, crafter; public int quality=1; public float durability; public Dictionary<string,string> custom=new Dictionary<string,string>(); }
[Serializable] internal sealed class SaddleEscrows { public List<SaddleEscrow> entries=new List<SaddleEscrow>(); }
internal sealed class StyledSaddleEquip : MonoBehaviour
{
    /// <summary>
    /// ZDO keys that Receive writes just before the add-saddle call, holding the equipped prefab
    /// name and the packed item.
    /// </summary>
    internal const string EquippedPrefab="zf_equipped_saddle_prefab_v1",EquippedItem="zf_equipped_saddle_item_v1";
    /// <summary>
    /// Request and Result are RPC names; Animal is a GUID the owner writes into the mount's ZDO to
    /// key escrows on, and Receipt holds semicolon-separated id:1 or id:0 answers.
    /// </summary>
    const string Request="ZF_SaddleEquip_v3",Result="ZF_SaddleEquipResult_v1",Animal="zf_saddle_animal_v1",Receipt="zf_saddle_receipts_v1";
    /// <summary>
    /// Set by an accepted Reply: the style Update must re-apply to mount placement, and the
    /// realtime deadline ten seconds later after which it gives up.
    /// </summary>
    private string applyStyle="";private float applyUntil;
    /// <summary>
    /// True only while Receive calls the add-saddle routine; the finally block resets it even if
    /// that call throws.
    /// </summary>
    internal static bool InTransaction;
    /// <summary>
    /// Shared by every instance: the escrow list cached per file path, and next, the realtime of
    /// the next resend pass.
    /// </summary>
    static SaddleEscrows escrows=new SaddleEscrows();static string loadedFile="";static float next;
    ZNetView view;Tameable tame;
    /// <summary>
    /// Biome tier of the mount's native saddle prefab, or zero when there is no tamer or no native
    /// saddle.
    /// </summary>
    private static int NativeTier(Tameable tame)=>tame&&tame.m_saddleItem?StandaloneMounts.BiomeTier(tame.m_saddleItem.gameObject.name):0;
    private static bool MatchesTier(Tameable tame,string prefab,string style)
    {
        int tier=NativeTier(tame);
        // A mount whose native saddle is tier 2 matches only the bear saddle prefab with the
        // second biome style.
        return tier>0 && prefab=="Ellavex_BjornSaddle" && style==StyleIds.Biomes[tier-1];
    }
    internal static void Bind(Tameable t)
    {
        // Mounts that are neither supported nor carry a tiered native saddle get no component.
        if(!t||!MountCapabilities.Supported(t.GetComponent<Character>())&&NativeTier(t)==0)return;
        Character character=t.GetComponent<Character>();
        if(character.IsDead())
        {
            t.GetComponent<StyledSaddleEquip>()?.Release();
            return;
        }
        ZNetView z=t.GetComponent<ZNetView>();
        if(PlacementLifecycle.Ending||!z||!z.IsValid())return;
        StyledSaddleEquip b=t.GetComponent<StyledSaddleEquip>();
        if(!b)b=t.gameObject.AddComponent<StyledSaddleEquip>();
        // Already bound to this exact view and tamer; registering again would duplicate the RPC
        // handlers.
        if(b.view==z&&b.tame==t)return;
        // Unregisters from any earlier view before taking the new one.
        b.Release();
        b.view=z;
        b.tame=t;
        z.Register<string,string,string,string>(Request,b.Receive);
        z.Register<string,bool>(Result,b.Reply);
    }
    /// <summary>
    /// Checked before any work: on a dead mount, an invalid view or while placement is ending it
    /// releases the RPCs and returns false; otherwise it rebinds, which re-registers if the view
    /// changed, and reports whether the binding is usable.
    /// </summary>
    bool Context()
    {
        Character character=GetComponent<Character>();
        ZNetView z=GetComponent<ZNetView>();
        if(PlacementLifecycle.Ending||!character||character.IsDead()||!z||!z.IsValid()){Release();return false;}
        Bind(GetComponent<Tameable>());
        return view&&view.IsValid()&&tame;
    }
    internal void Release()
    {if(view){view.Unregister(Request);view.Unregister(Result);}view=null;tame=null;}
    void OnDisable()=>Release();
    void OnDestroy()=>Release();
    /// <summary>
    /// One escrow file per local player id, so a local player must exist.
    /// </summary>
    static string FilePath=>Path.Combine(PresetLibrary.Folder,"escrow",Player.m_localPlayer.GetPlayerID()+".json");
    static void Load()
    {
        // The cache is keyed by path, so the file is read again only when the local player, and
        // with it the path, changes.
        string file=FilePath;if(loadedFile==file)return;
        SaddleEscrows loaded=File.Exists(file)?PresetJson.FromJson<SaddleEscrows>(File.ReadAllText(file)):new SaddleEscrows();
        // A missing list or more than 128 entries throws before anything is replaced, so the next
        // call reads the file again. Load itself never writes the file.
        if(loaded.entries==null||loaded.entries.Count>128)throw new InvalidDataException("Invalid saddle escrow; original file preserved");
        escrows=loaded;loadedFile=file;
    }
    /// <summary>
    /// Writes the cached list back to the file it was loaded from, so Load must have run first.
    /// </summary>
    static void Save()=>PresetLibrary.Write(loadedFile,PresetJson.ToJson(escrows,false));
    /// <summary>
    /// Harmony prefix on item use: returning true lets the game's own handling run, returning false
    /// skips it and result becomes the outcome.
    /// </summary>
    internal static bool Use(Tameable t,Humanoid user,ItemDrop.ItemData item,ref bool result)
    {
        if(item==null)return true;
        bool native=t.m_saddleItem&&item.m_shared.m_name==t.m_saddleItem.m_itemData.m_shared.m_name;
        bool styled=SaddleStyles.Species(item).Length>0;
        string species=Utils.GetPrefabName(t.gameObject);string itemPrefab=item.m_dropPrefab?Utils.GetPrefabName(item.m_dropPrefab):"";
        bool targetMatch=styled&&MatchesTier(t,itemPrefab,SaddleStyles.ItemStyle(item));
        if((native||styled)&&!NativeMountAccess.Allowed(t.GetComponent<Character>())){result=false;return false;}
        if(MountAccessRules.NativeItem(native,MountRegistry.Allowed(species),NativeMountAccess.Owned(species)))return true;
        if(!styled)return true;
        if((styled||native)&&!targetMatch&&!MountRegistry.Allowed(species)){result=false;if(user==Player.m_localPlayer)MountPacks.Message("Espèce non autorisée ou synchronisation en attente ; selle conservée.","Species unauthorized or synchronization pending; saddle retained.");return false;}
        if((!targetMatch&&!MountCapabilities.Supported(t.GetComponent<Character>()))||(!styled&&!native))return true;
        // A bear saddle or back carrier that does not fit the mount's posture counts as handled,
        // and the message names the item that fits.
        if(!targetMatch&&(itemPrefab=="Ellavex_BjornSaddle"||itemPrefab=="Ellavex_BackCarrier")&&!AutomaticSaddles.Compatible(Utils.GetPrefabName(t.gameObject),itemPrefab))
        {result=true;((Character)user).Message(MessageHud.MessageType.Center,Texts.T("Cet équipement ne correspond pas à la posture : utiliser ",
            "Equipment does not match this posture: use ")+Texts.L(AutomaticSaddles.Upright(Utils.GetPrefabName(t.gameObject))?"$zf_back_carrier":"$zf_bear_saddle"));return false;}
        result=true;if(!t.IsTamed()||user!=Player.m_localPlayer){result=false;return false;}
        Bind(t);StyledSaddleEquip b=t.GetComponent<StyledSaddleEquip>();
        if(!b||!b.Context())return false;
        if(b.view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash,false)){((Character)user).Message(MessageHud.MessageType.Center,"$hud_saddle_already");return false;}
        // The owner's Update writes the Animal id; until it arrives there is nothing to key the
        // escrow on.
        string animal=b.view.GetZDO().GetString(Animal,"");if(animal.Length==0){((Character)user).Message(MessageHud.MessageType.Center,
            Texts.T("Synchronisation de la monture ; réessayer.","Mount synchronizing; try again."));return false;}
        ObjectDB db=ObjectDB.instance;if(!item.m_dropPrefab||!db)return false;Load();
        // At most one pending escrow per mount and world; a second use waits for the first Reply.
        if(escrows.entries.Any(e=>e.world==ZNet.instance.GetWorldUID()&&e.animal==animal))return false;
        if(!user.GetInventory().GetAllItems().Contains(item)||item.m_stack<1)return false;
        SaddleEscrow escrow=new SaddleEscrow{world=ZNet.instance.GetWorldUID(),player=Player.m_localPlayer.GetPlayerID(),id=Guid.NewGuid().ToString("N"),
            animal=animal,prefab=itemPrefab,
            style=SaddleStyles.Species(item).Length>0?SaddleStyles.ItemStyle(item):species=="Bjorn"||species=="Lox"?"classic":"native",
            quality=item.m_quality,durability=item.m_durability,crafter=item.m_crafterID,crafterName=item.m_crafterName,custom=new Dictionary<string,string>(item.m_customData)};
        // Only a single-item copy is serialized, so the packed stack is one, as Receive requires.
        ZPackage package=new ZPackage();ItemDrop.ItemData pattern=item.Clone();pattern.m_stack=1;pattern.Save(package);escrow.packed=package.GetBase64();
        // The same 32768-character cap that Receive enforces.
        if(escrow.packed.Length>32768){MountPacks.Message("Données de selle trop volumineuses ; objet conservé.","Saddle data too large; item retained.");return false;}
        escrows.entries.Add(escrow);
        // The escrow is saved before the item leaves the inventory; if saving throws, the entry
        // leaves the cache and the item stays, so the saddle sits in the inventory or in the file.
        try{Save();}catch{escrows.entries.Remove(escrow);throw;}
        user.GetInventory().RemoveOneItem(item);
        b.view.InvokeRPC(Request,escrow.id,escrow.style,escrow.prefab,escrow.packed);
        return false;
    }
    private void Update()
    {
        if(!Context())return;
        // After an accepted Reply, waits until presets are ready and the mount shows the saddle in
        // the expected style, then applies placement and clears the pending style once that
        // succeeds.
        if(applyStyle.Length>0&&Player.m_localPlayer)
        {
            if(Time.realtimeSinceStartup>applyUntil)applyStyle="";
            else if(PresetLibrary.PersonalReady&&PresetLibrary.Server!=null&&view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash,false)
                &&SaddleStyles.Style(tame)==applyStyle)
            {MountPlacement p=MountPlacement.Bind(GetComponent<Character>());
                if(p&&p.Ready()&&PlacementAuthority.Apply(p,PlacementAuthority.Resolve(p),PlacementAuthority.Source(p),null))applyStyle="";}
        }
        // Only the owner assigns the Animal id, so every peer reads one id for the same mount.
        if(view.IsOwner()&&view.GetZDO().GetString(Animal,"").Length==0)view.GetZDO().Set(Animal,Guid.NewGuid().ToString("N"));
        if(!Player.m_localPlayer||!ZNet.instance||Time.realtimeSinceStartup<next)return;
        // next is static, so the first instance past this check runs the pass for all mounts.
        next=Time.realtimeSinceStartup+2;
        Load();
        // Each pending escrow is resent every pass until a Reply removes it.
        foreach(StyledSaddleEquip b in FindObjectsByType<StyledSaddleEquip>(FindObjectsSortMode.None))
            if(b.view&&b.view.IsValid())
                foreach(SaddleEscrow e in escrows.entries.Where(e=>e.world==ZNet.instance.GetWorldUID()&&e.animal==b.view.GetZDO().GetString(Animal,"")).ToArray())
                    b.view.InvokeRPC(Request,e.id,e.style,e.prefab,e.packed);
    }
    /// <summary>
    /// Runs on the mount's owner. The id must be a 32-character N-format GUID and the style
    /// supported by this species; anything else is dropped without a reply.
    /// </summary>
    void Receive(long sender,string id,string style,string prefab,string packed)
    {
        if(!Context()||!ZNet.instance||!view.IsOwner()||id is null||id.Length!=32||!Guid.TryParseExact(id,"N",out Guid _)||!StyleIds.Supports(Utils.GetPrefabName(gameObject),style))return;
        ZDO zdo=view.GetZDO();
        List<string> receipts=zdo.GetString(Receipt,"").Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries).ToList();
        string token=id+":";string old=receipts.FirstOrDefault(r=>r.StartsWith(token,StringComparison.Ordinal));
        // An already answered id gets its stored answer back, so resends never equip twice.
        if(old!=null){view.InvokeRPC(sender,Result,id,old.EndsWith("1",StringComparison.Ordinal));return;}
        ZNetPeer peer=ZNet.instance.GetPeer(sender);ZDO senderDoc=peer is null?null:ZDOMan.instance.GetZDO(peer.m_characterID);
        // An unknown sender gets a point far enough away to fail the 10 metre check below, and an
        // unknown player id stays 0, which also fails.
        Vector3 senderPosition=sender==ZDOMan.GetSessionID()&&Player.m_localPlayer?Player.m_localPlayer.transform.position:senderDoc?.GetPosition()??Vector3.one*100000;
        long senderPlayer=sender==ZDOMan.GetSessionID()&&Player.m_localPlayer?Player.m_localPlayer.GetPlayerID():senderDoc?.GetLong(ZDOVars.s_playerID,0)??0;
        GameObject prefabObject=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(prefab):null;
        bool targetMatch=MatchesTier(tame,prefab,style);
        // The two shared prefabs need a tier match or a posture fit; any other prefab must share
        // the item name of this mount's native saddle.
        bool prefabOk=(prefab=="Ellavex_BjornSaddle"||prefab=="Ellavex_BackCarrier")?
            (targetMatch||AutomaticSaddles.Compatible(Utils.GetPrefabName(gameObject),prefab)):
            prefabObject&&prefabObject.GetComponent<ItemDrop>()&&tame.m_saddleItem&&prefabObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_name==tame.m_saddleItem.m_itemData.m_shared.m_name;
        bool data=prefabObject&&prefabObject.GetComponent<ItemDrop>()&&packed!=null&&packed.Length>0&&packed.Length<=32768;
        if(data)
        {
            // The payload must load as exactly one item with finite, non-negative durability; a
            // tier match also needs the packed style to equal the requested one.
            try{ItemDrop.ItemData item=prefabObject.GetComponent<ItemDrop>().m_itemData.Clone();ItemDrop.ItemData.Load(new ZPackage(packed),item,Version.E8);item.m_dropPrefab=prefabObject;
                data=item.m_stack==1&&MovementMath.Finite(item.m_durability)&&item.m_durability>=0&&(!targetMatch||SaddleStyles.ItemStyle(item)==style);}
            catch(Exception exception) when(exception is FormatException||exception is ArgumentException||exception is IOException){data=false;MountRegistry.Diagnostic("saddle-payload",exception.GetType().Name);}
        }
        bool ok=prefabOk && data && senderPlayer!=0 && MountPacks.Access(senderPlayer,transform.position) && NativeMountAccess.Allowed(tame.GetComponent<Character>()) && (MountRegistry.Allowed(Utils.GetPrefabName(gameObject)) ||
            targetMatch)&&tame.IsTamed()&&!zdo.GetBool(ZDOVars.s_haveSaddleHash,false)&&!MountInteractions.Occupied(tame.m_saddle)&&
            Vector3.Distance(senderPosition,transform.position)<=10f;
        if(ok)
        {
            // These keys are set before the add-saddle routine runs so code inside that call can
            // read them; success is then judged by the saddle flag.
            zdo.Set(EquippedPrefab,prefab);zdo.Set(EquippedItem,packed);zdo.Set("zf_saddle_style_v1",style);
            try{InTransaction=true;AccessTools.Method(typeof(Tameable),"RPC_AddSaddle").Invoke(tame,new object[]{sender});}
            finally{InTransaction=false;}
            ok=zdo.GetBool(ZDOVars.s_haveSaddleHash,false);
        }
        // Refusals are recorded too, so a resent refused id is refused again.
        receipts.Add(token+(ok?"1":"0"));zdo.Set(Receipt,string.Join(";",receipts));view.InvokeRPC(sender,Result,id,ok);
        Plugin.Info("SADDLE EQUIP receipt="+id+" accepted="+ok+" style="+style+" animal="+zdo.m_uid+" sender="+sender);
    }
    void Reply(long sender,string id,bool accepted)
    {
        // Answers count only from the mount's current ZDO owner and only for an escrow matching
        // id, world and animal.
        if(!Context()||sender!=view.GetZDO().GetOwner()||!Player.m_localPlayer)return;
        Load();SaddleEscrow e=escrows.entries.FirstOrDefault(x=>x.id==id&&x.world==ZNet.instance.GetWorldUID()&&x.animal==view.GetZDO().GetString(Animal,""));
        if(e==null)return;
        if(!accepted)
        {
            // A refused saddle is rebuilt from the packed item with the escrowed fields and style
            // variant written over it; with a full inventory it drops above the player.
            GameObject prefab=ObjectDB.instance.GetItemPrefab(e.prefab);if(!prefab)return;
            ItemDrop.ItemData item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            if(e.packed.Length>0)ItemDrop.ItemData.Load(new ZPackage(e.packed),item,Version.E8);
            item.m_dropPrefab=prefab;item.m_stack=1;
            if(SaddleStyles.Species(item).Length>0)item.m_variant=StyleIds.Index(e.style);
            item.m_quality=e.quality;item.m_durability=e.durability;item.m_crafterID=e.crafter;item.m_crafterName=e.crafterName;
            item.m_customData=e.custom;
            if(!Player.m_localPlayer.GetInventory().AddItem(item))
                ItemDrop.DropItem(item,1,Player.m_localPlayer.transform.position+Vector3.up,Quaternion.identity);
        }
        if(accepted){applyStyle=e.style;applyUntil=Time.realtimeSinceStartup+10f;}
        // Either answer ends the escrow, so a saddle is never returned twice.
        escrows.entries.Remove(e);Save();
        ((Character)Player.m_localPlayer).Message(MessageHud.MessageType.Center,accepted?"$hud_saddle_ready":
            Texts.T("Pose refusée ; selle restituée.","Equip refused; saddle returned."));
    }
}
[HarmonyPatch(typeof(Tameable),nameof(Tameable.UseItem))] internal static class EquipSaddleStyle { [HarmonyPrefix] static bool Prefix(Tameable __instance,Humanoid user,ItemDrop.ItemData item,ref bool __result)=>StyledSaddleEquip.Use(__instance,user,item,ref __result); }
[HarmonyPatch(typeof(Tameable),nameof(Tameable.Awake))] internal static class BindStyledSaddle { [HarmonyPostfix] static void Postfix(Tameable __instance)=>StyledSaddleEquip.Bind(__instance); }
