/*
 * Holds time-limited reservations that claim two distinct ids together, each id mapped to their
 * shared expiry time.
 */
namespace RenteNo{
using System.Collections.Generic;using System.Linq;
internal sealed class PairReservations{
 readonly Dictionary<string,double>held=new();
 internal void Clear()=>held.Clear();
 internal void Prune(double now){foreach(string id in held.Where(p=>p.Value<=now).Select(p=>p.Key).ToArray())held.Remove(id);}
 internal bool Reserve(string a,string b,double now,double seconds){
  // Reserve("x","y",10,5) holds both ids until 15; either id is refused until a Prune at time 15
  // or later removes it.
  Prune(now);if(string.IsNullOrEmpty(a)||string.IsNullOrEmpty(b)||a==b||seconds<=0||held.Count>=1024||held.ContainsKey(a)||held.ContainsKey(b))return false;
  held[a]=held[b]=now+seconds;return true;
 }
}}
