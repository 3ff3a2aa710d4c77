/*
 * Converts preset data to and from UTF-8 JSON with DataContractJsonSerializer. Every object read
 * back passes through PresetMigration.Normalize, so callers receive data already upgraded to the
 * current format.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
namespace RenteNo
{
 internal static class PresetJson
 {
  /// <summary>
  /// Dictionaries are read and written as plain JSON objects keyed by entry key, and the item cap
  /// bounds graph size in both directions.
  /// </summary>
  private static DataContractJsonSerializer Serializer<T>() => new DataContractJsonSerializer(typeof(T),
   new DataContractJsonSerializerSettings{MaxItemsInObjectGraph=1048576,UseSimpleDictionaryFormat=true});
  internal static string ToJson<T>(T value,bool pretty=false)
  { using(var m=new MemoryStream()){ Serializer<T>().WriteObject(m,value); return Encoding.UTF8.GetString(m.ToArray()); } }
  internal static T FromJson<T>(string json)
  { using(var m=new MemoryStream(Encoding.UTF8.GetBytes(json))){ var value=(T)Serializer<T>().ReadObject(m); PresetMigration.Normalize(value); return value; } }
 }
}
