/*
 * Serializable records for pack transfers, each holding world and player numbers, string
 * identifiers and a stage that starts as pending, kept in a list wrapper.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    [Serializable] sealed class PackTransfer
    {
        public long world, player; public string id = "", animal = "",
            unit = "", stage = "pending";
    }

    [Serializable] sealed class PackTransferList
    {
        public System.Collections.Generic.List<PackTransfer> entries =
            new System.Collections.Generic.List<PackTransfer>();
    }
}
