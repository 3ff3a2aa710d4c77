/*
 * Converts saddlebag inventories to and from the game's own ZPackage item encoding under strict
 * validation. Save and PackRaw enforce the MaxBytes storage limit; Read parses each stored item by
 * hand, rejects malformed data, loads the bytes into a real Inventory and requires that saving it
 * again reproduces the input, so data the runtime would alter is refused instead of silently
 * changed. Combine and Slice stack one or two bag pairs vertically and split them again, sending
 * each result through Save and Read. Pack and Unpack wrap bytes with a header and dimensions as
 * Base64, while Unit and ReadUnit carry one single-count item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace RenteNo;

internal static class MountPackCodec {
  /// <summary>
  /// MaxBytes caps stored inventory bytes; MaxPacket caps incoming byte arrays and Base64 text,
  /// which is longer than the binary it encodes.
  /// </summary>
  internal const int MaxBytes = 96 * 1024, MaxPacket = 256 * 1024, NativeHigh = 109;
  internal const string Cargo="zf_pack_cargo_v1",CargoWeight="zf_pack_weight_v1",Ticket="zf_pack_ticket_v1";
  private const int Magic = 0x5A465047;

  // The item format this runtime writes, probed from a throwaway inventory save.
  private static int NativeFormat() {
    // The first int written by Inventory.Save is read back; Read compares stored data against it.
    var probe = new ZPackage(); new Inventory("format probe",null,2,1).Save(probe); probe.SetPos(0); return probe.ReadInt();
  }

  /// <summary>
  /// Width 2 to 8; 1 or 2 pairs, with height split evenly into at most 6 rows per pair, e.g. width
  /// 4, height 6, 2 pairs passes with 3 rows each, while height 5 with 2 pairs fails.
  /// </summary>
  internal static bool Dimensions(int width,int height,int pairs=1) => pairs>=1&&pairs<=2&&width>=2&&width<=8&&height>=pairs&&height<=6*pairs&&height%pairs==0;

  internal static byte[] Save(Inventory inventory) {
    var package=new ZPackage(); inventory.Save(package);
    if (package.Size()>MaxBytes) throw new InvalidDataException("Saddlebag data exceeds the storage limit");
    return package.GetArray();
  }

  internal static Inventory Read(byte[] bytes,int width,int height,Sprite background=null,int pairs=1) {
    // Six bytes are the minimum for the leading int version and ushort count.
    if (!Dimensions(width,height,pairs)||bytes==null||bytes.Length<6||bytes.Length>MaxPacket||!ObjectDB.instance) throw new InvalidDataException("Saddlebag dimensions, size or item database unavailable");
    var reader=new ZPackage(bytes); int format=reader.ReadInt(), native=NativeFormat();
    bool legacy=format!=native;
    // Only NativeHigh and the next number are accepted, and never a version newer than the
    // runtime's; an accepted older version is the legacy case.
    if ((format!=NativeHigh && format!=NativeHigh+1) || format>native) throw new InvalidDataException("Unsupported native item format; stored data preserved");
    // Each item needs its own cell, so the count may not exceed width times height.
    int count=reader.ReadUShort(); if (count>width*height) throw new InvalidDataException("Too many saddlebag stacks");
    var occupied=new HashSet<int>();
    // Items are parsed by hand first so missing prefabs, zero stack or quality, non-finite or
    // negative durability, and out-of-range or duplicate slots throw before an Inventory is built;
    // the slot key is y*width+x, e.g. (3,1) at width 4 gives 7.
    for (int s=0;s<count;s++) {
      var loaded=ItemDrop.ItemData.Load(reader,(Version.Item)format); ItemDrop.ItemData item=loaded.Item2;
      GameObject prefab=ObjectDB.instance.GetItemPrefab(loaded.Item1);
      if (!prefab||!prefab.GetComponent<ItemDrop>()||item.m_stack<=0||item.m_quality<=0||!MovementMath.Finite(item.m_durability)||item.m_durability<0||item.m_gridPos.x<0||item.m_gridPos.x>=width||item.m_gridPos.y<0||item.m_gridPos.y>=height||!occupied.Add(item.m_gridPos.y*width+item.m_gridPos.x)) throw new InvalidDataException("Missing item prefab or invalid item/slot; stored data preserved");
    }
    // Every byte must be consumed by the item loop.
    if (reader.GetPos()!=reader.Size()) throw new InvalidDataException("Trailing saddlebag data");
    // A fresh package over the original bytes is needed because reader has already advanced.
    var result=new Inventory("$zf_mount_packs",background,width,height); result.Load(new ZPackage(bytes));
    if (result.NrOfItems()!=count) throw new InvalidDataException("Native inventory did not retain every item");
    var copy=new ZPackage(); result.Save(copy);
    // Re-saving writes the current version, so for legacy data the expected bytes are a copy whose
    // first four bytes hold the native version; the caller's array is left unchanged.
    byte[] expected=legacy ? (byte[])bytes.Clone() : bytes;
    if (legacy) Buffer.BlockCopy(BitConverter.GetBytes(native),0,expected,0,4);
    if (!copy.GetArray().SequenceEqual(expected)) throw new InvalidDataException("Native inventory would alter an item; stored data preserved");
    return result;
  }

  internal static Inventory Combine(Inventory first,Inventory second,Sprite background=null) {
    // Width and rows take the larger of the two bags, e.g. 4x3 and 5x2 give 5 columns and 3 rows
    // per pair.
    int pairs=second==null?1:2, width=Math.Max(first.GetWidth(),second?.GetWidth()??0), rows=Math.Max(first.GetHeight(),second?.GetHeight()??0);
    if(!Dimensions(width,rows)) throw new InvalidDataException("Invalid per-pair capacity");
    var result=new Inventory("$zf_mount_packs",background,width,rows*pairs);
    // Items from the second bag move down by rows, e.g. with 3 rows its row 1 becomes row 4.
    for(int p=0;p<pairs;p++) foreach(ItemDrop.ItemData item in (p==0?first:second).GetAllItems()){ ItemDrop.ItemData copy=item.Clone(); copy.m_gridPos=new Vector2i(copy.m_gridPos.x,copy.m_gridPos.y+p*rows); result.GetAllItems().Add(copy); }
    // The Save and Read round trip validates slots, size and encoding of the combined bag.
    return Read(Save(result),width,rows*pairs,background,pairs);
  }
  internal static Inventory Slice(Inventory combined,int pair,int pairs) {
    if(!Dimensions(combined.GetWidth(),combined.GetHeight(),pairs)||pair<0||pair>=pairs) throw new InvalidDataException("Invalid pair partition");
    int rows=combined.GetHeight()/pairs;
    var result=new Inventory("$zf_mount_packs",null,combined.GetWidth(),rows);
    // Items in the pair's band move up to start at row 0, e.g. with 3 rows pair 1 maps rows 3 to 5
    // onto 0 to 2.
    foreach(ItemDrop.ItemData item in combined.GetAllItems().Where(i=>i.m_gridPos.y>=pair*rows&&i.m_gridPos.y<(pair+1)*rows)){
      ItemDrop.ItemData copy=item.Clone(); copy.m_gridPos=new Vector2i(copy.m_gridPos.x,copy.m_gridPos.y-pair*rows); result.GetAllItems().Add(copy);
    }
    return Read(Save(result),result.GetWidth(),rows);
  }
  internal static string Pack(Inventory inventory) { return PackRaw(Save(inventory),inventory.GetWidth(),inventory.GetHeight()); }
  internal static string PackRaw(byte[] bytes,int width,int height) {
    if (bytes.Length>MaxBytes) throw new InvalidDataException("Recovery inventory exceeds the storage limit");
    // Layout is magic, schema 1, width, height, then the byte array; Unpack reads the same fields
    // in the same order.
    var package=new ZPackage(); package.Write(Magic); package.Write(1); package.Write(width); package.Write(height); package.Write(bytes);
    return package.GetBase64();
  }
  internal static Inventory Unpack(string text) {
    if (text==null||text.Length>MaxPacket) throw new InvalidDataException("Recovery payload size");
    var package=new ZPackage(Convert.FromBase64String(text));
    if (package.Size()>MaxPacket||package.ReadInt()!=Magic||package.ReadInt()!=1) throw new InvalidDataException("Recovery payload schema");
    int width=package.ReadInt(), height=package.ReadInt(); byte[] bytes=package.ReadByteArray();
    // The payload must end exactly after the byte array.
    if (package.GetPos()!=package.Size()) throw new InvalidDataException("Trailing recovery payload");
    return Read(bytes,width,height);
  }
  internal static string Unit(ItemDrop.ItemData item) {
    var inventory=new Inventory("transfer",null,2,1);
    // Only the clone is changed to stack 1 at slot (0,0).
    ItemDrop.ItemData copy=item.Clone(); copy.m_stack=1; copy.m_gridPos=new Vector2i(0,0); inventory.GetAllItems().Add(copy);
    var package=new ZPackage(); inventory.Save(package); string text=package.GetBase64();
    if(text.Length>MaxPacket) throw new InvalidDataException("Transfer payload exceeds the limit"); return text;
  }
  internal static ItemDrop.ItemData ReadUnit(string text) {
    if(text==null||text.Length>MaxPacket) throw new InvalidDataException("Transfer payload size");
    Inventory inventory=Read(Convert.FromBase64String(text),2,1);
    // The single transfer item must have exactly one unit and be a pack item.
    if(inventory.NrOfItems()!=1||inventory.GetAllItems()[0].m_stack!=1) throw new InvalidDataException("Exactly one saddlebag item required");
    ItemDrop.ItemData item=inventory.GetAllItems()[0]; if(!MountPacks.IsItem(item)) throw new InvalidDataException("Unexpected transfer item"); return item;
  }
  internal static bool CanAdd(Inventory inventory,ItemDrop.ItemData item) {
    // A pack item already carrying cargo cannot go inside a bag.
    if(MountPacks.IsItem(item)&&item.m_customData.ContainsKey(Cargo)) return false;
    // The item's standalone encoding is added to the current inventory's save size and compared
    // with MaxBytes.
    var unit=new ZPackage(); item.Save(unit); var current=new ZPackage(); inventory.Save(current);
    return current.Size()+unit.Size()<=MaxBytes;
  }
}
