/*
 * Serializable world rules: food and mount setting maps keyed by name, flat settings, a revision
 * number, and two JSON text fields that default to empty objects.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Networking;

namespace RenteNo;

[DataContract]
internal sealed class WorldRules
{
    [DataMember] public long revision;
    [DataMember] public Dictionary<string, Dictionary<string, string>> food =
        new(StringComparer.Ordinal);
    [DataMember] public Dictionary<string, Dictionary<string, string>> mounts =
        new(StringComparer.Ordinal);
    [DataMember] public Dictionary<string, string> settings =
        new(StringComparer.Ordinal);
    [DataMember] public string naturalFood = "{}";
    [DataMember] public string speciesActivities = "{}";
}
