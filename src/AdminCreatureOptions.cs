/*
 * Holds a serializable admin-chosen creature name and sex, and checks them against a sex mode,
 * species and level.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RenteNo;
using System;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace RenteNo
{
    [Serializable]
    internal sealed class AdminCreatureOptions
    {
        public string name = "";
        public string sex = "Automatic";
        /// <summary>
        /// Automatic sex always passes; Male or Female needs MaleFemale mode, and a Deer must be
        /// Female exactly at level 1, so a level 2 Deer passes only as Male.
        /// </summary>
        internal bool Valid(SexMode mode, string species, int level) =>
            ValidName(name) && (sex == "Automatic" ||
            (mode == SexMode.MaleFemale && (sex == "Male" || sex == "Female") &&
             (species != "Deer" || (sex == "Female" == (level == 1)))));
        /// <summary>
        /// Null fails; an empty name passes; at most 64 characters, with no control characters or
        /// angle brackets.
        /// </summary>
        internal static bool ValidName(string value) => value == null ? false : value.Length <= 64 && !value.Any(c => char.IsControl(c) || c == '<' || c == '>');
    }
}
