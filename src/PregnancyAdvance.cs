/*
 * Lets an admin shorten an existing animal pregnancy through a console command whose request
 * passes from client to server, from server to the ZDO owner, and back through the server to the
 * client over routed RPCs. The command checks a duration and a target ZDOID, then sends a request
 * tagged with a fresh GUID. The server checks admin rights, deduplicates the GUID and records a
 * pending entry before forwarding the current pregnancy value to the owner. The owner rewrites the
 * pregnancy timing on the ZDO and stamps a receipt, and its reply is relayed back. Tick must run
 * regularly to register handlers, reset state when the world changes and expire pending requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RenteNo;

internal static class PregnancyMath
{
    /// <summary>
    /// Accepts an ordered integer h/m/s string such as "11h21m", which gives (11*3600+21*60)*1000 =
    /// 40860000 ms. Each part is optional but the order is fixed. The empty string matches the
    /// pattern, so it is rejected separately. Hours above 168, minutes or seconds above 59, and a
    /// zero total such as "0s" all fail, so the result lies between 1 s and 604800000 ms (168 h).
    /// </summary>
    internal static bool Duration(string text,out long milliseconds)
    {
        milliseconds=0;
        if(text==null||text.Length>20)return false;
        var match=Regex.Match(text,@"\A(?:(\d{1,3})h)?(?:(\d{1,2})m)?(?:(\d{1,2})s)?\z",RegexOptions.CultureInvariant);
        // Missing groups count as 0, and the digit limits in the pattern keep long.Parse far from
        // overflow.
        long P(int i){return match.Groups[i].Success?long.Parse(match.Groups[i].Value,CultureInfo.InvariantCulture):0;}
        if(!match.Success||text.Length==0)return false;
        long h=P(1),mi=P(2),s=P(3);
        if(h>168||mi>59||s>59)return false;
        milliseconds=(h*3600+mi*60+s)*1000;
        return milliseconds>0&&milliseconds<=604800000;
    }

    /// <summary>
    /// Returns a new start timestamp, in the same unit as now and start, that makes the pregnancy
    /// older by advance milliseconds without passing the full duration. Example: a duration of 600
    /// s gives full = 600000; with now 1000000 and start 900000, old is 100000. Advancing 60000
    /// yields 1000000-160000 = 840000, while advancing 1000000 is capped and yields 400000. A start
    /// in the future counts as age 0.
    /// </summary>
    internal static long Advance(long now,long start,long advance,double durationSeconds)
    {
        var full=(long)Math.Ceiling(durationSeconds*1000);
        var old=Math.Max(0,now-start);
        return now-Math.Min(full,old+advance);
    }

    /// <summary>
    /// ValidDuration rejects NaN, infinities, zero and negatives, and it caps the number of
    /// seconds. NativeAge turns a tick difference into seconds (10^7 ticks per second) and adds a
    /// millisecond credit, clamping each part at zero so a future start or a negative credit adds
    /// nothing.
    /// </summary>
    internal static bool ValidDuration(double seconds){return !double.IsNaN(seconds)&&!double.IsInfinity(seconds)&&seconds>0&&seconds<=315537897600;}    internal static double NativeAge(long nowTicks,long startTicks,long creditMs)=>Math.Max(0,((double)nowTicks-startTicks)/1e7)+Math.Max(0,creditMs)/1000d;
    /// <summary>
    /// Grows the stored credit by advanceMs, but never past what remains of the pregnancy measured
    /// without any credit. Example: a duration of 600 s with a native age of 500 s leaves 100000
    /// ms; with credit 30000 and advance 200000 the result is min(100000, 230000) = 100000.
    /// </summary>
    internal static long AdvanceCredit(long nowTicks,long startTicks,long creditMs,long advanceMs,double durationSeconds)=>Math.Min((long)Math.Ceiling(Math.Max(0,durationSeconds-NativeAge(nowTicks,startTicks,0))*1000),Math.Max(0,creditMs)+advanceMs);
}

internal static class PregnancyAdvance
{
    /// <summary>
    /// Routed RPC names: Query goes from client to server, Grant from server to owner, Reply from
    /// owner to server, and Result from server to client. Receipt is the ZDO key holding the last
    /// applied request GUID.
    /// </summary>
    private const string Query="ZF_PregnancyAdvance_v1";
    private const string Grant="ZF_PregnancyAdvanceOwner_v1";
    private const string Reply="ZF_PregnancyAdvanceReply_v1";
    private const string Result="ZF_PregnancyAdvanceResult_v1";
    private const string Receipt="zf_pregnancy_advance_receipt_v1";
    /// <summary>
    /// Cached instances are compared on each Tick: a new ZNet clears the queues, and a new
    /// ZRoutedRpc has the handlers registered on it again.
    /// </summary>
    private static ZNet world;
    private static ZRoutedRpc rpc;
    /// <summary>
    /// output is the console writer of the latest command and local is its request GUID. Only
    /// messages carrying that GUID are printed, so a newer command silences the answer to an older
    /// one.
    /// </summary>
    private static Action<string> output;
    /// <summary>
    /// Server side: pending maps a request GUID to its client, owner, target and 10 s deadline,
    /// while seen keeps each GUID for 120 s so that a replayed request is dropped.
    /// </summary>
    private static readonly Dictionary<string,Pending>pending=new();
    private static readonly Dictionary<string,float>seen=new();
    private static string local="";
    private sealed class Pending{internal long Client,Owner;internal ZDOID Target;internal float Until;}

    internal static void Tick()
    {
        // Without a world, loaded config or RPC layer, all state is dropped so nothing carries
        // into the next session.
        if(!ZNet.instance||!Plugin.ConfigReady||ZRoutedRpc.instance==null){world=null;rpc=null;pending.Clear();seen.Clear();output=null;return;}
        if(world!=ZNet.instance){world=ZNet.instance;pending.Clear();seen.Clear();}
        if(rpc!=ZRoutedRpc.instance)
        {
            rpc=ZRoutedRpc.instance;
            rpc.Register<ZPackage>(Query,Request);
            rpc.Register<ZPackage>(Grant,Apply);
            rpc.Register<ZPackage>(Reply,ReceiveReply);
            rpc.Register<ZPackage>(Result,ReceiveResult);
        }
        // Expired requests get a timeout message before removal; ToArray copies the keys because
        // the dictionary changes inside the loop.
        foreach(var key in pending.Where(x=>x.Value.Until<Time.realtimeSinceStartup).Select(x=>x.Key).ToArray()){Deliver(key,pending[key].Client,Texts.Wire("Délai dépassé : vérifier zf_breeding avant de réessayer.","Timeout: check zf_breeding before retrying."));pending.Remove(key);}
        foreach(var key in seen.Where(x=>x.Value<Time.realtimeSinceStartup).Select(x=>x.Key).ToArray())seen.Remove(key);
    }

    internal static void Register()
    {
        new Terminal.ConsoleCommand("zf_pregnancy_advance","Admin: zf_pregnancy_advance <target|ZDO-ID> <11h21m>. Integer h/m/s, ordered, m/s 0–59, maximum 168h. Advances an existing pregnancy of any species with Procreation; birth uses the next native attempt.",args=>
        {
            // This check only happens on the issuing side; the server checks admin rights again in
            // Request.
            if(!SynchronizationAccess.Admin||!world||!Player.m_localPlayer||rpc==null){args.Context.AddString(Texts.T("Monde et droits administrateur requis.","A world and admin access are required."));return;}
            if(args.Args.Length!=3||!PregnancyMath.Duration(args.Args[2],out long ms)){args.Context.AddString("Syntaxe / syntax: zf_pregnancy_advance <target|1:12345> <11h21m> (1s…168h ; h/m/s). ");return;}
            ZDOID target;
            if(args.Args[1]=="target")
            {
                // The hovered object is walked up to a Procreation component, so only an aimed
                // breeding animal with a valid network view qualifies.
                var hover=((Humanoid)Player.m_localPlayer).GetHoverObject();
                var animal=hover?hover.GetComponentInParent<Procreation>():null;
                var view=animal?animal.GetComponent<ZNetView>():null;
                if(view==null||!view.IsValid()){args.Context.AddString(Texts.T("Viser explicitement un animal, ou fournir son identifiant zf_breeding.","Aim at an animal explicitly, or supply its zf_breeding ID."));return;}
                target=view.GetZDO().m_uid;
            }
            else if(!Id(args.Args[1],out target)){args.Context.AddString(Texts.T("Identifiant invalide. Aucun nom ni recherche approximative accepté.","Invalid ID. Names and approximate searches are not accepted."));return;}
            // A new GUID per command ties the eventual answer to this console. The trailing false
            // is carried to the owner unchanged.
            local=Guid.NewGuid().ToString("N");output=args.Context.AddString;
            var p=BreedingWire.New(world.GetWorldUID());p.Write(local);p.Write(target);p.Write(ms);p.Write(false);
            args.Context.AddString(Texts.T("Demande ciblée envoyée : ","Targeted request sent: ")+target+" +"+args.Args[2]);
            // On a host, the server handler is called directly with a reader over the same package
            // instead of sending a routed RPC.
            if(world.IsServer())Request(ZDOMan.GetSessionID(),BreedingWire.Reader(p));else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid,Query,p);
        });
    }

    /// <summary>
    /// Parses "user:item" with digits only, since NumberStyles.None forbids signs, spaces and
    /// separators, and both parts must be nonzero. So "1:12345" gives ZDOID(1,12345), while "0:5",
    /// "-1:5" and "1:2:3" fail.
    /// </summary>
    private static bool Id(string text,out ZDOID id)
    {
        id=default;
        var parts=text.Split(':');
        if(parts.Length!=2||!long.TryParse(parts[0],NumberStyles.None,CultureInfo.InvariantCulture,out var user)||!uint.TryParse(parts[1],NumberStyles.None,CultureInfo.InvariantCulture,out var item)||user==0||item==0)return false;
        id=new ZDOID(user,item);return true;
    }

    /// <summary>
    /// True when the message came from the server: on a host that is its own session ID, otherwise
    /// it is the server peer's uid.
    /// </summary>
    private static bool Server(long sender)=>world&&sender==(world.IsServer()?ZDOMan.GetSessionID():world.GetServerPeer().m_uid);

    private static void Request(long sender,ZPackage p)
    {
        if(!world||!world.IsServer())return;
        try
        {
            // Header and End frame the package against this world's UID. Any read failure throws
            // and lands in the catch.
            BreedingWire.Header(p,world.GetWorldUID());string request=p.ReadString();var target=p.ReadZDOID();long ms=p.ReadLong();bool fr=p.ReadBool();BreedingWire.End(p);
            // Only the host itself or a connected admin peer may ask.
            if(sender!=ZDOMan.GetSessionID()&&(world.GetPeer(sender)==null||!world.IsAdmin(sender)))return;
            // Malformed or reused GUIDs, out-of-range durations and anything beyond 16 pending
            // requests are dropped without an answer.
            if(!Guid.TryParseExact(request,"N",out _)||seen.ContainsKey(request)||pending.Count>=16||ms<=0||ms>604800000)return;
            // The GUID is marked as seen before the target checks, so even a refused request
            // cannot be resent under the same GUID for 120 s.
            seen[request]=Time.realtimeSinceStartup+120;
            var z=ZDOMan.instance.GetZDO(target);var prefab=z==null?null:ZNetScene.instance.GetPrefab(z.GetPrefab());
            // The owner must be the host or a connected peer, because the grant is routed to it.
            if(z==null||!prefab||z.GetLong(ZDOVars.s_pregnant,0)==0||z.GetOwner()==0||(z.GetOwner()!=ZDOMan.GetSessionID()&&world.GetPeer(z.GetOwner())==null)){Deliver(request,sender,Texts.Wire("Refus : cible absente, non gestante ou sans propriétaire chargé.","Refused: missing/non-pregnant target or unavailable owner."));return;}
            // Only one operation per animal may be pending at a time.
            if(pending.Values.Any(x=>x.Target==target)){Deliver(request,sender,Texts.Wire("Refus : une opération sur cet animal est déjà en cours.","Refused: an operation is already pending for this animal."));return;}
            pending[request]=new Pending{Client=sender,Owner=z.GetOwner(),Target=target,Until=Time.realtimeSinceStartup+10};
            // The current pregnancy value is forwarded so the owner can refuse if the pregnancy
            // changed in the meantime.
            var q=BreedingWire.New(world.GetWorldUID());q.Write(request);q.Write(target);q.Write(z.GetLong(ZDOVars.s_pregnant,0));q.Write(ms);q.Write(fr);
            if(z.GetOwner()==ZDOMan.GetSessionID())Apply(ZDOMan.GetSessionID(),BreedingWire.Reader(q));else rpc.InvokeRoutedRPC(z.GetOwner(),Grant,q);
        }
        catch(Exception e){Plugin.Error("Pregnancy advance request rejected: "+e.GetType().Name);}
    }

    /// <summary>
    /// Runs on the ZDO owner and accepts grants only from the server. The animal is searched among
    /// active Procreation components by ZDO uid; if there are zero or several matches, null is
    /// passed and ApplyOwner refuses.
    /// </summary>
    private static void Apply(long sender,ZPackage p)
    {
        if(!Server(sender))return;
        try
        {
            BreedingWire.Header(p,world.GetWorldUID());string id=p.ReadString();var target=p.ReadZDOID();long pregnancy=p.ReadLong(),ms=p.ReadLong();bool fr=p.ReadBool();BreedingWire.End(p);
            if(!Guid.TryParseExact(id,"N",out _)||ms<=0||ms>604800000)return;
            var candidates=UnityEngine.Object.FindObjectsByType<Procreation>(FindObjectsInactive.Exclude,FindObjectsSortMode.None).Where(c=>{var v=c.GetComponent<ZNetView>();return v!=null&&v.GetZDO()?.m_uid==target;}).ToArray();
            string text=ApplyOwner(candidates.Length==1?candidates[0]:null,pregnancy,ms,id,fr);
            var r=BreedingWire.New(world.GetWorldUID());r.Write(id);r.Write(text);
            if(world.IsServer())ReceiveReply(ZDOMan.GetSessionID(),BreedingWire.Reader(r));else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid,Reply,r);
        }
        catch(Exception e){Plugin.Error("Pregnancy advance owner rejected: "+e.GetType().Name);}
    }
    /// <summary>
    /// Checks that this peer owns the animal, that the pregnancy value is unchanged and within tick
    /// range, and that the duration is sane. It then applies the advance once per GUID: a matching
    /// receipt returns an "already applied" text without touching the ZDO. oldAge and newAge hold
    /// the remaining seconds before and after, clamped at zero.
    /// </summary>
    internal static string ApplyOwner(Procreation animal,long pregnancy,long ms,string id,bool fr)
    {
        string Refused()=>Texts.Wire("Refus : cible non chargée/ambiguë, propriétaire ou gestation changé, durée invalide, ou horloge non synchronisée.","Refused: unloaded/ambiguous target, changed owner/pregnancy, invalid duration, or clock not synchronized.");
        if(!animal||!CreatureState.Owner(animal,out var z)||pregnancy<=0||pregnancy>DateTime.MaxValue.Ticks)return Refused();
        if(z.GetLong(ZDOVars.s_pregnant,0)!=pregnancy||!Guid.TryParseExact(id,"N",out _)||ms<=0||ms>604800000||!PregnancyMath.ValidDuration(animal.m_pregnancyDuration))return Refused();
        if(z.GetString(Receipt,"")==id)return Texts.Wire("Déjà appliqué : aucun second avancement.","Already applied: no second advancement.");
        double duration=animal.m_pregnancyDuration,oldAge,newAge;bool running=CreatureState.Breeding(animal);
        if(running)
        {
            // While the plugin's own breeding clock runs, the stored start is moved back with
            // Advance using the server clock, and the signed flag is set along with it.
            if(!CreatureState.HasPregnancyStart(z)||!ServerClock.TryNow(out long now))return Refused();
            long before=z.GetLong("zf_pregnancy_start_v1",0),after=PregnancyMath.Advance(now,before,ms,duration);
            oldAge=Math.Max(0,duration-ProgressMath.AgeSeconds(now,before));
            z.Set("zf_pregnancy_signed_v1",true);z.Set("zf_pregnancy_start_v1",after);
            newAge=Math.Max(0,duration-ProgressMath.AgeSeconds(now,after));
        }
        else
        {
            // Otherwise the native timer is left alone. A capped credit in milliseconds is stored
            // on the ZDO together with the pregnancy value it belongs to, measured against ZNet
            // time in ticks.
            if(!ZNet.instance)return Refused();
            var now=ZNet.instance.GetTime().Ticks;
            oldAge=Math.Max(0,duration-NativePregnancy.AgeSeconds(z,now));
            long after=PregnancyMath.AdvanceCredit(now,pregnancy,NativePregnancy.Credit(z),ms,duration);
            z.Set("zf_native_pregnancy_advance_id_v1",pregnancy);z.Set("zf_native_pregnancy_advance_ms_v1",after);newAge=Math.Max(0,duration-NativePregnancy.AgeSeconds(z,now));
        }
        // The receipt is written along with the change and the ZDO is pushed at once, so a
        // repeated grant with the same GUID finds it.
        z.Set(Receipt,id);ZDOMan.instance.ForceSendZDO(z.m_uid);
        var character=animal.GetComponent<Character>();
        string name=character?Texts.L(character.GetHoverName()):Utils.GetPrefabName(animal.gameObject);
        string text=Texts.Wire("{0} ZDO={1} — restant avant {2}, après {3}. Naissance laissée à la prochaine tentative native, une seule fois.","{0} ZDO={1} — remaining before {2}, after {3}. Birth left to the next native attempt, once.",name,z.m_uid,TimeSpan.FromSeconds(oldAge),TimeSpan.FromSeconds(newAge));
        Plugin.Info("PREGNANCY EXPLICIT ADMIN advance receipt="+id+" clock="+(running?"server-running":"native")+"\n"+text);
        return text;
    }

    /// <summary>
    /// Server relay: a reply counts only if its GUID is pending, it comes from the owner recorded
    /// for it, it has not expired and its text is at most 4096 characters. The entry is removed
    /// before delivery, so a second reply is ignored.
    /// </summary>
    private static void ReceiveReply(long sender,ZPackage p)
    {
        if(!world||!world.IsServer())return;
        try
        {
            BreedingWire.Header(p,world.GetWorldUID());string id=p.ReadString(),text=p.ReadString();BreedingWire.End(p);
            if(text.Length>4096||!pending.TryGetValue(id,out var state)||state.Owner!=sender||state.Until<Time.realtimeSinceStartup)return;
            pending.Remove(id);Deliver(id,state.Client,text);
        }
        catch(Exception e){Plugin.Error("Pregnancy advance reply rejected: "+e.GetType().Name);}
    }

    private static void Deliver(string id,long client,string text)
    {
        // On the host, the text is printed only for this console's latest GUID; other clients
        // receive it through Result.
        if(client==ZDOMan.GetSessionID()){if(id==local)output?.Invoke(Texts.Resolve(text));return;}
        var p=BreedingWire.New(world.GetWorldUID());p.Write(id);p.Write(text);rpc.InvokeRoutedRPC(client,Result,p);
    }

    private static void ReceiveResult(long sender,ZPackage p)
    {
        // Client side: only server messages for the latest local GUID are printed.
        if(!Server(sender))return;
        try{BreedingWire.Header(p,world.GetWorldUID());string id=p.ReadString(),text=p.ReadString();BreedingWire.End(p);if(id==local&&text.Length<=4096)output?.Invoke(Texts.Resolve(text));}
        catch(Exception e){Plugin.Error("Pregnancy advance result rejected: "+e.GetType().Name);}
    }
}
