/*
 * Predicates that decide whether preset records, catalogs and personal settings are acceptable.
 * The record check is reused inside the catalog and personal checks. The two Reference overloads
 * build and test the server: or personal: keys that link choices to presets, and the last two
 * methods gate rider requests on identity and timing.
 */
using System;
using System.Linq;
namespace RenteNo
{
 internal static class PresetRules
 {
  /// <summary>
  /// A key has the form species/style, e.g. "Bjorn/classic" splits into two parts that are checked
  /// separately; a null key is treated as empty and fails the two-part test.
  /// </summary>
  internal static bool ValidStyleKey(string key) { var p=(key ?? "").Split('/'); return p.Length==2&&Species(p[0])&&StyleIds.Supports(p[0],p[1]); }
  internal static bool Species(string s)=>MountBridgeRules.Prefab(s);
  internal static bool Anchor(string path)=>path!=null&&path.Length<=256&&!path.Contains("..")&&!path.StartsWith("/",StringComparison.Ordinal)&&!path.Any(char.IsControl)&&path.IndexOf('\\')<0&&path.IndexOf(':')<0;
  internal static bool Name(string n)=>n!=null&&n.Trim().Length>0&&n.Length<=64&&!n.Any(char.IsControl);
  internal static bool Vector(float[] v,double min,double max)=>v!=null&&v.Length==3&&v.All(x=>MovementMath.Finite(x)&&x>=min&&x<=max);
  /// <summary>
  /// scaleFormat 0 is accepted only for Bjorn records, and every other species needs scaleFormat 2.
  /// Positions and seats are bounded to ±20, rotations to ±360, and scale and reference must be
  /// strictly positive.
  /// </summary>
  internal static bool Valid(PresetRecord r)=>r!=null&&r.format==3&&StyleIds.Supports(r.species,r.style)&&Guid.TryParse(r.id,out var _)&&Name(r.name)&&Species(r.species)&&((r.scaleFormat==2)||(r.scaleFormat==0&&r.species=="Bjorn"))
   &&Vector(r.position,-20,20)&&Vector(r.seat,-20,20)&&Vector(r.rotation,-360,360)&&Vector(r.seatRotation,-360,360)&&Vector(r.scale,.001,1000)&&r.placementFormat==1&&Anchor(r.anchor)&&Anchor(r.seatAnchor)&&Vector(r.reference,.001,10000)&&r.packs!=null&&r.packs.Valid();
  /// <summary>
  /// Each geometry reference must sit under its own species and be a classic record. Each style
  /// default maps a species/style key to the id of a preset with exactly that species and style,
  /// and preset ids must be unique.
  /// </summary>
  internal static bool Valid(PresetCatalog c)=>c!=null&&c.format==3&&c.geometryFormat==2&&(c.scope==""||MountBridgeRules.Scope(c.scope))&&c.presets!=null&&c.geometryReferences!=null&&c.geometryReferences.Count<=256
   &&c.geometryReferences.All(k=>Species(k.Key)&&k.Value.species==k.Key&&k.Value.style=="classic"&&Valid(k.Value))&&c.styleDefaults!=null&&c.styleDefaults.Count<=4096
   &&c.styleDefaults.All(k=>c.presets.Any(r=>r.id==k.Value&&k.Key==r.species+"/"+r.style))&&c.revision>=0&&c.presets.Count<=4096&&c.presets.All(Valid)&&c.presets.Select(r=>r.id).Distinct().Count()==c.presets.Count
   &&(c.bjornDefault==""||c.presets.Any(r=>r.id==c.bjornDefault&&r.species=="Bjorn"&&r.style=="classic"))
   &&(c.loxDefault==""||c.presets.Any(r=>r.id==c.loxDefault&&r.species=="Lox"&&r.style=="classic"));
  internal static string Reference(bool server,string id)=>(server?"server:":"personal:")+id;
  /// <summary>
  /// An empty key means no choice and passes; otherwise the text after server: (7 characters) or
  /// personal: (9 characters) must parse as a Guid.
  /// </summary>
  internal static bool Reference(string key)=>key!=null&&(key.Length==0||key.StartsWith("server:",StringComparison.Ordinal)&&Guid.TryParse(key.Substring(7),out var _)||key.StartsWith("personal:",StringComparison.Ordinal)&&Guid.TryParse(key.Substring(9),out var _));
  /// <summary>
  /// Species and scoped choices may only point at personal presets: a species choice needs a record
  /// of that species with scaleFormat 2, and a scoped key must end in /species/style of the record
  /// it names. uiTheme runs 0 to 4 and uiScale from .65 to 1.6.
  /// </summary>
  internal static bool Valid(PersonalPresets p)=>p!=null&&p.animalMap!=null&&p.animalMap.Valid()&&p.format==3&&p.uiTheme>=0&&p.uiTheme<5&&p.styleChoices!=null&&p.styleChoices.Count<=4096
   &&p.styleChoices.All(k=>ValidStyleKey(k.Key)&&Reference(k.Value))&&MovementMath.Finite(p.uiScale)&&p.uiScale>=.65f&&p.uiScale<=1.6f
   &&p.presets!=null&&p.presets.Count<=128&&p.presets.All(Valid)&&p.presets.Select(r=>r.id).Distinct().Count()==p.presets.Count&&p.favorites!=null&&p.favorites.Count<=256
   &&p.favorites.All(k=>k!=null&&k.Length>0&&Reference(k))&&p.favorites.Distinct().Count()==p.favorites.Count&&Reference(p.bjornChoice)&&Reference(p.loxChoice)
   &&p.speciesChoices!=null&&p.speciesChoices.Count<=256
   &&p.speciesChoices.All(k=>Species(k.Key)&&k.Value!=null&&p.presets.Any(r=>r.species==k.Key&&r.scaleFormat==2&&k.Value==Reference(false,r.id)))
   &&(p.legacyChoiceScope==""||MountBridgeRules.Scope(p.legacyChoiceScope))
   &&p.scopedChoices!=null&&p.scopedChoices.Count<=4096
   &&p.scopedChoices.All(k=>MountBridgeRules.ScopedKey(k.Key)&&p.presets.Any(r=>k.Value==Reference(false,r.id)
    &&k.Key.EndsWith("/"+r.species+"/"+r.style,StringComparison.Ordinal)));
  /// <summary>
  /// Passes only when the sender is nonzero and equals the rider, and all three flags are true.
  /// </summary>
  internal static bool AuthorizedRider(long sender,long rider,bool owner,bool occupied,bool tamed)=>sender!=0&&sender==rider&&owner&&occupied&&tamed;
  /// <summary>
  /// Fresh only if the stamp is nonzero and still matches the current rider while occupied, with
  /// age from 0 up to but not including 3, so 2.9 passes and 3.0 fails.
  /// </summary>
  internal static bool FreshRider(long stamped,long current,bool occupied,double age)=>stamped!=0&&stamped==current&&occupied&&age>=0&&age<3;
 }
}
