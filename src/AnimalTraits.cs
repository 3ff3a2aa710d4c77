/*
 * Defines enumerations for animal sex, mount theme areas, placement parts and sex mode; several
 * members are aliases that share another member's value.
 */
using System;

namespace RenteNo;

internal enum AnimalSex
{
    Unknown = 0,
    Male = 1,
    Female = 2
}

internal enum MountThemeArea
{
    Saddle = 0,
    Rider = 1,
    Panniers = 2,
    Management = 3,
    Pack = Panniers,
    Menu = Management
}

[Flags]
internal enum PlacementParts
{
    Saddle = 1,
    Rider = 2,
    Packs = 4,
    Pannier = Packs,
    /// <summary>
    /// Saddle | Rider | Packs combined: 1 + 2 + 4 = 7.
    /// </summary>
    All = 7
}

internal enum SexMode
{
    Disabled = 0,
    MaleFemale = 1,
    Hermaphrodite = 2,
    None = Disabled,
    Off = Disabled
}
