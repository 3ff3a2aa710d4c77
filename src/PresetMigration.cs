/*
 * Upgrades deserialized preset objects in place from format 2 to 3, setting legacy records to the
 * classic style and giving containers empty choice dictionaries. It then builds missing catalog
 * geometry references from the default presets.
 */
using System.Collections.Generic;
using System.Linq;
namespace RenteNo
{
 internal static class PresetMigration
 {
  internal static void Record(PresetRecord r){ if(r.format==2){ r.style="classic"; r.format=3; } }
  internal static void Normalize(object data)
  {
   if(data is PresetRecord r) Record(r);
   if(data is PresetCatalog c&&c.format==2){ c.format=3; c.styleDefaults=new Dictionary<string,string>(); foreach(var p in c.presets) Record(p); }
   if(data is PresetCatalog geometry&&geometry.geometryFormat==0)
   {
    geometry.geometryFormat=2;
    geometry.geometryReferences=new Dictionary<string,PresetRecord>();
    // This runs after the format upgrade above, so a format-2 record already has style classic
    // here; each record named by bjornDefault or loxDefault is copied under its own species, and a
    // later match replaces an earlier one.
    foreach(var record in geometry.presets.Where(p=>p.style=="classic"&&(p.id==geometry.bjornDefault||p.id==geometry.loxDefault)))
     geometry.geometryReferences[record.species]=record.Copy();
   }
   if(data is PersonalPresets p2&&p2.format==2){ p2.format=3; p2.styleChoices=new Dictionary<string,string>(); foreach(var p in p2.presets) Record(p); }
  }
 }
}
