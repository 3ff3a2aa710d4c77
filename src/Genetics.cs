/*
 * Data-contract records for a bear's lineage: its id, variant and origin, three ancestor
 * generations, numeric arrays and a seed.
 */
using System;
using System.Runtime.Serialization;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
[DataContract]
sealed class BearGenes
{
 [DataMember]public int schema = 1;
 [DataMember]public string id = "";
 [DataMember]public string variant = "";
 [DataMember]public string origin = "";
 /// <summary>
 /// Defaults come from BearInheritance.Unknown with 2, 4 and 8, doubling per generation.
 /// </summary>
 [DataMember]public Ancestor[] g1 = BearInheritance.Unknown(2);
 [DataMember]public Ancestor[] g2 = BearInheritance.Unknown(4);
 [DataMember]public Ancestor[] g3 = BearInheritance.Unknown(8);
 [DataMember]public double[] birth = Array.Empty<double>();
 [DataMember]public double[] weights = Array.Empty<double>();
 [DataMember]public string seed = "";
 [DataMember]public long conceptionToken;
}

[DataContract]
sealed class Ancestor
{
 [DataMember]public string id = "";
 [DataMember]public string variant = "";
 /// <summary>
 /// A new Ancestor holding the same two strings.
 /// </summary>
 internal Ancestor Copy()=>new() { id = id, variant = variant };
}
}
