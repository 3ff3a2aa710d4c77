/*
 * Frames breeding payloads with a magic number, a protocol version and a world id. Header rejects
 * packages under 16 bytes (the header itself) or over 131072 bytes, and any mismatch; End rejects
 * unread trailing bytes. Reader rewraps the written bytes so that reading starts at the header.
 */
namespace RenteNo;

using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System.IO;

internal static class BreedingWire {
  const int Magic = 0x5A464232, Version = 2;
  internal static ZPackage New(long world) {
    ZPackage package = new ZPackage();
    package.Write(Magic);
    package.Write(Version);
    package.Write(world);
    return package;
  }
  internal static ZPackage Reader(ZPackage written) => new ZPackage(written.GetArray());
  internal static void Header(ZPackage p, long world) {
    if (p.Size() < 16 || p.Size() > 131072 || p.ReadInt() != Magic || p.ReadInt() != Version ||
      p.ReadLong() != world) throw new InvalidDataException("Breeding protocol/world/size");
  }
  internal static void End(ZPackage p) {
    if (p.GetPos() != p.Size()) throw new InvalidDataException("Trailing breeding payload");
  }
}
