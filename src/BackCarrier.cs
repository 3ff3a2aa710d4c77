/*
 * Registers and describes the back-carrier item, the alternative to the fixed saddle for upright
 * species. Register clones the lox saddle into a forge-crafted item once and hands it to
 * SaddleStyles. RefreshRecipe later rebuilds the item's cost from the same Saddle.Requirements.
 * NativeModel decides whether a model belongs to a carrier, AddSocket attaches a cargo point to
 * built geometry, and Cargo finds that point again.
 */
using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RenteNo;

internal static class BackCarrier {
  internal const string Id = "Ellavex_BackCarrier";

  internal const string Name = "$zf_back_carrier";

  internal const string SocketName = "ZF_CarrierCargoSocket";

  private static CustomItem? item;

  /// <summary>
  /// The literal BackCarrier stands for the carrier's own style entry; for any other name the
  /// species posture decides.
  /// </summary>
  internal static bool For(string species) => species == "BackCarrier" || AutomaticSaddles.Upright(species);

  /// <summary>
  /// The style native maps to classic, and any style that StyleIds rejects also falls back to
  /// classic.
  /// </summary>
  internal static string AssetStyle(string style) =>
    style == "native" ? "classic" :
    StyleIds.Valid(style) ? style :
    "classic";

  internal static void Register() {
    // Registration happens once; later calls return immediately.
    if (item != null) return;
    item = new CustomItem(Id, "SaddleLox", new ItemConfig {
      Name = Name, Description = "$zf_back_carrier_desc",
      CraftingStation = "forge", MinStationLevel = 2, Amount = 1,
      Requirements = Saddle.Requirements()
    });
    ItemManager.Instance.AddItem(item);
    SaddleStyles.Register(item.ItemPrefab, "BackCarrier");
  }

  internal static bool NativeModel(string species, Transform model) {
    if (species == "BackCarrier") return true;
    var character = model.GetComponentInParent<Character>(true);
    var network = character ? character.GetComponent<ZNetView>() : null;
    // A saddle prefab name stored in the creature's network data takes precedence. The Tameable's
    // saddle item is checked only when no name is recorded.
    var recorded = network && network.IsValid() ? network.GetZDO().GetString("zf_equipped_saddle_prefab_v1", "") : "";
    if (recorded.Length > 0) return recorded == Id;
    var tameable = character ? character.GetComponent<Tameable>() : null;
    return For(species) && tameable && tameable!.m_saddleItem != null && tameable.m_saddleItem && Utils.GetPrefabName(tameable.m_saddleItem.gameObject) == Id;
  }

  internal static GameObject Geometry(Transform parent, string style = "classic") =>
    SaddleStyles.Geometry("BackCarrier", AssetStyle(style), parent, new Bounds(Vector3.zero, Vector3.one), null);

  internal static void AddSocket(GameObject root, float[] values) {
    // Exactly three finite numbers are needed for the local position. Otherwise it throws before
    // any object is created.
    if (values == null || values.Length != 3 || values.Any(v => !MovementMath.Finite(v)))
      throw new InvalidDataException("Carrier cargo socket unavailable");
    var socket = new GameObject(SocketName).transform;
    socket.SetParent(root.transform, false);
    socket.localPosition = new Vector3(values[0], values[1], values[2]);
    // Publish only after creation and local transform succeed.
    root.AddComponent<CarrierGeometry>().Cargo = socket;
  }
  internal static Transform? Cargo(Transform? model) {
    if (!model) return null;
    var direct = model!.GetComponent<CarrierGeometry>();
    // A CarrierGeometry on an active object wins. Otherwise the style renderer's cargo is used, or
    // null when there is no renderer.
    return direct && direct.gameObject.activeSelf ? direct.Cargo : model.GetComponent<SaddleStyleRenderer>()?.Cargo;
  }

  internal static void RefreshRecipe() {
    if (item?.Recipe == null || !ObjectDB.instance) return;
    // Resources are rebuilt from the current requirements, and none are recovered on
    // deconstruction.
    item!.Recipe.Recipe.m_resources = Saddle.Requirements().Select(r => new Piece.Requirement {
      m_resItem = ObjectDB.instance.GetItemPrefab(r.Item).GetComponent<ItemDrop>(),
      m_amount = r.Amount, m_recover = false
    }).ToArray();
  }
}

/// <summary>
/// Holds the cargo socket created by AddSocket so that Cargo can find it on the model.
/// </summary>
internal sealed class CarrierGeometry : MonoBehaviour { [SerializeField] internal Transform? Cargo; }
