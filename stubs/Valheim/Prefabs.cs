// Stand-in of the game Valheim: the game's prefabs, built in code as placeholders (blank meshes and
// textures): the player, creatures with their skeletons, saddles and animators, items, effects, pieces.
//
// HOST HOOK (not game API), called by Game.Boot (Boot.cs):
//   Prefabs.Create()    builds every prefab once (idempotent) under the inactive root "_Prefabs", so templates
//                       never wake; Instantiate(template, pos, rot) gives an active clone whose Awake runs.
//   Prefabs.Network     every prefab ZNetScene registers (creatures, young, "Player", items, effects, pieces).
//   Prefabs.Items       the item prefabs (ItemDrop) for ObjectDB.m_items.
//   Prefabs.Recipes     the recipes for ObjectDB.m_recipes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Every prefab is recorded by name in a private table, and Get and the Effects helper look up
/// earlier builds there, with Effects skipping any name not yet built. That makes the build order
/// in Create matter: effects come first, items next, and the player and creatures later, because
/// those use the effects, foods, saddles and attack items already registered. Eggs are queued and
/// get their hatch prefab only after all creatures exist. Young are clones of their finished
/// adults, and each adult's offspring link is set after the young exist. Recipes come last because
/// they use the items and crafting stations.
/// </summary>
public static class Prefabs
{
    public static readonly List<GameObject> Network = new List<GameObject>();
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();

    private static GameObject s_root;
    private static Mesh s_mesh;
    private static Material s_material;
    private static Sprite s_icon;
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();

    public static GameObject Get(string name) => s_byName.TryGetValue(name, out GameObject go) ? go : null;

    public static void Create()
    {
        if (s_root) return;
        Network.Clear();
        Items.Clear();
        Recipes.Clear();
        s_byName.Clear();
        s_root = new GameObject("_Prefabs");
        s_root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_root);
        s_mesh = BlankMesh();
        s_material = new Material(Shader.Find("Standard")) { name = "placeholder_mat" };
        Texture2D texture = new Texture2D(32, 32) { name = "placeholder_icon" };
        s_icon = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        s_icon.name = "placeholder_icon";

        BuildEffects();
        BuildItems();
        BuildPieces();
        BuildPlayer();
        BuildCreatures();
        BuildRecipes();
    }

    // ---------------------------------------------------------------- helpers

    private static GameObject New(string name, string layer = "Default")
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.layer = Math.Max(0, LayerMask.NameToLayer(layer));
        s_byName[name] = go;
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPos)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPos;
        go.layer = parent.layer;
        return go;
    }

    private static Mesh BlankMesh()
    {
        Mesh mesh = new Mesh { name = "placeholder_mesh" };
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 1f, -0.5f), new Vector3(-0.5f, 1f, -0.5f),
            new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 1f, 0.5f), new Vector3(-0.5f, 1f, 0.5f)
        };
        mesh.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
        };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    private static void Renderer(GameObject go, Vector3 scale)
    {
        GameObject model = Child(go, "model", Vector3.zero);
        model.transform.localScale = scale;
        model.AddComponent<MeshFilter>().sharedMesh = s_mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = s_material;
    }

    private static EffectList Effects(params string[] names)
    {
        List<EffectList.EffectData> list = new List<EffectList.EffectData>();
        foreach (string n in names)
        {
            GameObject prefab = Get(n);
            if (prefab) list.Add(new EffectList.EffectData { m_prefab = prefab });
        }
        return new EffectList { m_effectPrefabs = list.ToArray() };
    }

    // ---------------------------------------------------------------- effects

    private static void BuildEffects()
    {
        foreach (string name in new[] { "vfx_creature_soothed", "fx_creature_tamed", "fx_boar_pet", "fx_wolf_pet", "vfx_lox_love", "vfx_boar_love", "vfx_boar_birth",
            "vfx_lox_birth", "vfx_wolf_love", "vfx_wolf_birth", "vfx_HitSparks", "vfx_Potion_health_medium", "fx_chicken_egg_hatch", "vfx_Drowning", "vfx_creature_consume" })
        {
            GameObject fx = New(name, "effect");
            fx.AddComponent<ZNetView>();
            fx.AddComponent<TimedDestruction>().m_timeout = 2f;
            // The soothe effect (the taming hearts' source) emits from a sphere 1 m up, as the game's does.
            bool soothe = name == "vfx_creature_soothed";
            GameObject particles = Child(fx, "particles", soothe ? Vector3.up : Vector3.zero);
            ParticleSystem ps = particles.AddComponent<ParticleSystem>();
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.radius = 0.3f;
            if (soothe) shape.shapeType = ParticleSystemShapeType.Sphere;
            particles.AddComponent<ParticleSystemRenderer>();
            Network.Add(fx);
        }
    }

    // ---------------------------------------------------------------- items

    private static GameObject Item(string name, string displayName, ItemDrop.ItemData.ItemType type, int maxStack, float weight, Action<ItemDrop.ItemData.SharedData> setup = null)
    {
        GameObject go = New(name, "item");
        go.AddComponent<ZNetView>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = Mathf.Max(0.1f, weight);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.3f, 0.3f, 0.3f);
        box.center = new Vector3(0f, 0.15f, 0f);
        Renderer(go, new Vector3(0.3f, 0.3f, 0.3f));
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = displayName;
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_weight = weight;
        shared.m_icons = new[] { s_icon };
        shared.m_attack = new Attack { m_attackType = Attack.AttackType.None };
        shared.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
        setup?.Invoke(shared);
        drop.m_itemData.m_dropPrefab = go;
        Items.Add(go);
        Network.Add(go);
        return go;
    }

    private static void Weapon(ItemDrop.ItemData.SharedData s, Skills.SkillType skill, Attack.AttackType type, string animation, float range, float damage)
    {
        s.m_skillType = skill;
        s.m_attack = new Attack { m_attackType = type, m_attackAnimation = animation, m_attackRange = range };
        s.m_aiAttackRange = range + 0.5f;
        s.m_aiAttackInterval = 2f;
        s.m_aiAttackMaxAngle = 15f;
        s.m_damages.m_blunt = damage;
    }

    private static void BuildItems()
    {
        var Consumable = ItemDrop.ItemData.ItemType.Consumable;
        var Material = ItemDrop.ItemData.ItemType.Material;
        foreach (var (name, label) in new[]
        {
            ("RawMeat", "$item_boar_meat"), ("DeerMeat", "$item_deer_meat"), ("WolfMeat", "$item_wolf_meat"), ("LoxMeat", "$item_loxmeat"),
            ("SerpentMeat", "$item_serpentmeat"), ("Dandelion", "$item_dandelion"), ("Carrot", "$item_carrot"), ("Turnip", "$item_turnip"),
            ("Cloudberry", "$item_cloudberries"), ("Raspberry", "$item_raspberries"), ("Blueberries", "$item_blueberries"), ("Mushroom", "$item_mushroomcommon"),
            ("Barley", "$item_barley"), ("Flax", "$item_flax"), ("AncientSeed", "$item_ancientseed"), ("Acorn", "$item_acorn")
        })
            Item(name, label, Consumable, 50, 0.5f);
        foreach (var (name, label) in new[]
        {
            ("Resin", "$item_resin"), ("Iron", "$item_iron"), ("Silver", "$item_silver"), ("WolfPelt", "$item_wolfpelt"), ("DeerHide", "$item_deerhide"),
            ("LeatherScraps", "$item_leatherscraps"), ("TrollHide", "$item_trollhide"), ("LoxPelt", "$item_loxpelt"), ("Wood", "$item_wood"),
            ("FineWood", "$item_finewood"), ("BronzeNails", "$item_bronzenails"), ("TrophyBjorn", "$item_trophy_bjorn"), ("Feathers", "$item_feathers"), ("AsksvinHide", "$item_asksvinhide")
        })
            Item(name, label, Material, 50, 1f);
        for (int i = 1; i <= 12; i++) Fish("Fish" + i, "$animal_fish" + i);
        Fish("Fish4_cave", "$animal_fish4_cave");
        Item("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, s => Weapon(s, Skills.SkillType.Clubs, Attack.AttackType.Horizontal, "swing_club", 1.8f, 12f));
        Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1.5f, s => Weapon(s, Skills.SkillType.Swords, Attack.AttackType.Horizontal, "swing_longsword", 2f, 55f));
        Item("Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, 1, 1f, s =>
        {
            Weapon(s, Skills.SkillType.Bows, Attack.AttackType.Projectile, "bow_fire", 40f, 22f);
            s.m_attack.m_bowDraw = true;
            s.m_attack.m_drawAnimationState = "bow_aim";
            s.m_animationState = ItemDrop.ItemData.AnimationState.Bow;
        });
        Item("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f);
        GameObject loxSaddle = Item("SaddleLox", "$item_saddlelox", ItemDrop.ItemData.ItemType.Utility, 1, 10f, s => s.m_teleportable = true);
        loxSaddle.GetComponentInChildren<MeshRenderer>(true).sharedMaterial = new UnityEngine.Material(Shader.Find("Custom/Creature")) { name = "SaddleLox_mat" };
        Item("SaddleAsksvin", "$item_saddle_asksvin", ItemDrop.ItemData.ItemType.Utility, 1, 10f);
        Item("SaddleMoose", "$item_saddle_moose", ItemDrop.ItemData.ItemType.Utility, 1, 10f);
        Egg("ChickenEgg", "$item_chicken_egg", "Hen");
        Egg("AsksvinEgg", "$item_asksvin_egg", "Asksvin_hatchling");
    }

    private static void Fish(string name, string label)
    {
        GameObject go = Item(name, label, ItemDrop.ItemData.ItemType.Fish, 1, 1f);
        go.AddComponent<Fish>();
    }

    private static void Egg(string name, string label, string hatch)
    {
        GameObject go = Item(name, label, ItemDrop.ItemData.ItemType.Material, 20, 1f);
        EggGrow egg = go.AddComponent<EggGrow>();
        egg.m_growTime = 1800f;
        egg.m_tamed = true;
        egg.m_hatchEffect = Effects("fx_chicken_egg_hatch");
        s_pendingEggs.Add((egg, hatch));
    }

    private static readonly List<(EggGrow egg, string hatch)> s_pendingEggs = new List<(EggGrow, string)>();

    private static GameObject AttackItem(string creature, string suffix, Attack.AttackType type, float range, float damage, bool walking = true, bool flying = false, bool swimming = true)
    {
        string name = creature.ToLowerInvariant() + "_" + suffix;
        GameObject go = New(name, "item");
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = name;
        s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        Weapon(s, Skills.SkillType.Unarmed, type, suffix, range, damage);
        s.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
        s.m_aiWhenWalking = walking;
        s.m_aiWhenFlying = flying;
        s.m_aiWhenSwiming = swimming;
        drop.m_itemData.m_dropPrefab = go;
        Items.Add(go);
        return go;
    }

    // ---------------------------------------------------------------- pieces

    private static void BuildPieces()
    {
        foreach (var (name, label) in new[] { ("forge", "$piece_forge"), ("piece_workbench", "$piece_workbench") })
        {
            GameObject go = New(name, "piece");
            go.AddComponent<ZNetView>().m_persistent = true;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(2f, 2f, 1f);
            box.center = new Vector3(0f, 1f, 0f);
            Renderer(go, new Vector3(2f, 2f, 1f));
            go.AddComponent<Piece>();
            go.AddComponent<CraftingStation>().m_name = label;
            Network.Add(go);
        }
        GameObject bellows = New("forge_ext1", "piece");
        bellows.AddComponent<ZNetView>().m_persistent = true;
        Renderer(bellows, new Vector3(1f, 1f, 1f));
        bellows.AddComponent<Piece>();
        bellows.AddComponent<StationExtension>().m_craftingStation = Get("forge").GetComponent<CraftingStation>();
        Network.Add(bellows);
        GameObject floor = New("wood_floor", "piece");
        floor.AddComponent<ZNetView>().m_persistent = true;
        floor.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 2f);
        Renderer(floor, new Vector3(2f, 0.2f, 2f));
        floor.AddComponent<Piece>();
        floor.AddComponent<StaticTarget>();
        Network.Add(floor);

        GameObject chest = New("piece_chest_wood", "piece");
        chest.AddComponent<ZNetView>().m_persistent = true;
        chest.AddComponent<BoxCollider>().size = new Vector3(1f, 0.8f, 0.6f);
        Renderer(chest, new Vector3(1f, 0.8f, 0.6f));
        chest.AddComponent<Piece>();
        Container container = chest.AddComponent<Container>();
        container.m_name = "$piece_chestwood";
        container.m_width = 5;
        container.m_height = 2;
        chest.AddComponent<StaticTarget>();
        Network.Add(chest);

        GameObject log = New("beech_log", "piece");
        log.AddComponent<ZNetView>().m_persistent = true;
        log.AddComponent<Rigidbody>().mass = 1000f;
        CapsuleCollider trunk = log.AddComponent<CapsuleCollider>();
        trunk.height = 6f;
        trunk.direction = 2;
        Renderer(log, new Vector3(0.6f, 0.6f, 6f));
        log.AddComponent<TreeLog>();
        Network.Add(log);

        GameObject fire = New("fire_pit", "piece");
        fire.AddComponent<ZNetView>().m_persistent = true;
        fire.AddComponent<SphereCollider>().radius = 3f;
        fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Fire | EffectArea.Type.Heat;
        fire.AddComponent<Piece>();
        Network.Add(fire);

        GameObject portal = New("portal_wood", "piece");
        portal.AddComponent<ZNetView>().m_persistent = true;
        portal.AddComponent<Piece>();
        portal.AddComponent<TeleportWorld>().m_exitDistance = 2.5f;
        // The trigger fills the portal's opening, so an arrival in front of it stands clear.
        GameObject trigger = Child(portal, "TELEPORT", new Vector3(0f, 1.25f, 0f));
        BoxCollider opening = trigger.AddComponent<BoxCollider>();
        opening.size = new Vector3(2f, 2.5f, 0.4f);
        opening.isTrigger = true;
        trigger.AddComponent<TeleportWorldTrigger>();
        Network.Add(portal);

        GameObject ward = New("guard_stone", "piece");
        ward.AddComponent<ZNetView>().m_persistent = true;
        ward.AddComponent<Piece>();
        ward.AddComponent<PrivateArea>();
        Network.Add(ward);
    }

    // ---------------------------------------------------------------- skeletons, animators

    /// <summary>Bone chain below Visual; returns every bone, root first.</summary>
    private static List<Transform> Skeleton(GameObject visual, float size, params string[] chain)
    {
        List<Transform> bones = new List<Transform>();
        Transform parent = visual.transform;
        foreach (string path in chain)
        {
            string[] names = path.Split('/');
            Transform at = visual.transform;
            for (int i = 0; i < names.Length; i++)
            {
                Transform next = at.Find(names[i]);
                if (!next)
                {
                    GameObject bone = new GameObject(names[i]);
                    bone.transform.SetParent(at, false);
                    bone.transform.localPosition = i == 0 ? Vector3.zero : new Vector3(0f, i <= 2 ? size * 0.35f : 0f, i > 2 ? size * 0.25f : 0f);
                    next = bone.transform;
                    bones.Add(next);
                }
                at = next;
            }
        }
        return bones;
    }

    private static void Skin(GameObject visual, List<Transform> bones, Vector3 size)
    {
        GameObject body = Child(visual, "Body", Vector3.zero);
        SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
        Mesh mesh = UnityEngine.Object.Instantiate(s_mesh);
        mesh.name = visual.transform.parent.name + "_mesh";
        Vector3[] v = mesh.vertices;
        for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], size);
        mesh.vertices = v;
        BoneWeight[] weights = new BoneWeight[v.Length];
        Matrix4x4[] bind = new Matrix4x4[bones.Count];
        for (int i = 0; i < bones.Count; i++) bind[i] = bones[i].worldToLocalMatrix * visual.transform.parent.localToWorldMatrix;
        for (int i = 0; i < v.Length; i++)
        {
            int b = Mathf.Min(bones.Count - 1, (int)(v[i].z / Mathf.Max(0.01f, size.z) * bones.Count + bones.Count * 0.5f));
            weights[i] = new BoneWeight { boneIndex0 = Mathf.Clamp(b, 0, bones.Count - 1), weight0 = 1f };
        }
        mesh.boneWeights = weights;
        mesh.bindposes = bind;
        mesh.RecalculateBounds();
        skin.sharedMesh = mesh;
        skin.bones = bones.ToArray();
        skin.rootBone = bones.Count > 0 ? bones[0] : visual.transform;
        skin.sharedMaterial = new Material(s_material) { name = visual.transform.parent.name + "_mat" };
    }

    private static Animator Animator(GameObject visual, string species, params string[] extraClips)
    {
        Animator animator = visual.AddComponent<Animator>();
        RuntimeAnimatorController controller = new RuntimeAnimatorController { name = species + "_controller" };
        List<AnimationClip> clips = new List<AnimationClip>();
        // Named as the game's creature clips are (the plugin picks its gait clips by these names).
        foreach (string clip in new[] { "Idle", "Walk", "Run", "Swim", "Attack", "Consume" })
            clips.Add(new AnimationClip { name = clip });
        foreach (string clip in extraClips) clips.Add(new AnimationClip { name = clip });
        controller.animationClips = clips.ToArray();
        List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        foreach (string f in new[] { "forward_speed", "sideway_speed", "turn_speed" }) parameters.Add(new AnimatorControllerParameter { name = f, type = AnimatorControllerParameterType.Float });
        foreach (string b in new[] { "onGround", "inWater", "alert", "sleeping", "crouching", "flying" }) parameters.Add(new AnimatorControllerParameter { name = b, type = AnimatorControllerParameterType.Bool });
        foreach (string t in new[] { "consume", "attack", "stagger", "wakeup" }) parameters.Add(new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger });
        foreach (string clip in extraClips)
            if (clip.StartsWith("attach_", StringComparison.Ordinal))
            {
                parameters.Add(new AnimatorControllerParameter { name = clip, type = AnimatorControllerParameterType.Bool });
                controller.stateTags[clip] = "sitting";
            }
        controller.parameters = parameters.ToArray();
        animator.runtimeAnimatorController = controller;
        visual.AddComponent<CharacterAnimEvent>();
        return animator;
    }

    // ---------------------------------------------------------------- player

    private static void BuildPlayer()
    {
        GameObject go = New("Player", "character");
        go.AddComponent<ZNetView>();
        Body(go, 0.4f, 1.85f, 70f);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Skills>();
        go.AddComponent<VisEquipment>();
        GameObject visual = Child(go, "Visual", Vector3.zero);
        List<Transform> bones = Skeleton(visual, 1.8f, "Armature/Hips/Spine/Spine1/Spine2/Neck/Head");
        Skin(visual, bones, new Vector3(0.5f, 1.8f, 0.3f));
        Animator playerAnimator = Animator(visual, "Player", "attach_lox", "attach_asksvin", "attach_chair", "attach_bed", "bow_aim", "bow_fire", "swing_club", "swing_longsword");
        RuntimeAnimatorController playerController = playerAnimator.runtimeAnimatorController;
        // The player's bow draw flag (the bow's draw animation state) and its movement state number.
        List<AnimatorControllerParameter> playerParameters = new List<AnimatorControllerParameter>(playerController.parameters);
        playerParameters.Add(new AnimatorControllerParameter { name = "bow_aim", type = AnimatorControllerParameterType.Bool });
        playerParameters.Add(new AnimatorControllerParameter { name = "statei", type = AnimatorControllerParameterType.Int });
        playerController.parameters = playerParameters.ToArray();
        playerAnimator.Rebind();
        Child(go, "EyePos", new Vector3(0f, 1.7f, 0f));
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_faction = Character.Faction.Players;
        player.m_walkSpeed = 1.6f;
        player.m_speed = 4f;
        player.m_runSpeed = 7f;
        player.m_swimSpeed = 2f;
        player.m_swimDepth = 1.4f;
        player.m_health = 25f;
        player.m_acceleration = 1f;
        player.m_eye = go.transform.Find("EyePos");
        GameObject unarmed = AttackItem("Player", "unarmed", Attack.AttackType.Horizontal, 1.5f, 5f);
        player.m_unarmedWeapon = unarmed.GetComponent<ItemDrop>();
        Network.Add(go);
    }

    private static void Body(GameObject go, float radius, float height, float mass)
    {
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.freezeRotation = true;
        body.mass = mass;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = Mathf.Max(height, radius * 2f);
        capsule.center = new Vector3(0f, capsule.height * 0.5f + 0.1f, 0f);
    }

    // ---------------------------------------------------------------- creatures

    private sealed class Spec
    {
        public string Name;
        public string Label;
        public Character.Faction Faction = Character.Faction.ForestMonsters;
        public bool Humanoid = true;
        public bool Animal;
        public float Health = 100f;
        public float Radius = 0.5f;
        public float Height = 1.5f;
        public float Walk = 2f, Speed = 4f, Run = 8f, Swim = 2f, SwimDepth = 1f;
        public bool Flying;
        public bool AvoidLand;
        public string[] Bones = { "Armature/Root/CoG/Hip/Spine_01/Spine_02/Neck/Head" };
        public string[] Food = Array.Empty<string>();
        public bool Tameable;
        public float TamingTime = 1800f;
        public float FedDuration = 600f;
        public bool Commandable;
        public string Saddle;
        public string SaddleItem;
        public string Young;
        public string[] Drops = Array.Empty<string>();
        public float Damage = 10f;
        public bool Lox;
        public Action<GameObject> Extra;
    }

    private static void BuildCreatures()
    {
        // The riding mounts stand on four legs: upper leg, lower leg and foot, below the hips and the chest.
        string[] legs = { "UpperLeg.L/LowerLeg.L/Foot.L", "UpperLeg.R/LowerLeg.R/Foot.R", "FrontUpperLeg.L/FrontLowerLeg.L/FrontFoot.L", "FrontUpperLeg.R/FrontLowerLeg.R/FrontFoot.R" };
        string[] Legged(string hips, string chest, params string[] bones) => bones.Concat(legs.Select((leg, i) => (i < 2 ? hips : chest) + "/" + leg)).ToArray();
        string[] bear = Legged("Armature/Root/CoG/Hip", "Armature/Root/CoG/Hip/Spine_01/Spine_02", "Armature/Root/CoG/Hip/Spine_01/Spine_02/Neck/Head", "Armature/Root/CoG/Hip/Tail");
        string[] quad = { "Armature/Hips/Spine/Spine1/Spine2/Neck/Head", "Armature/Hips/Tail" };
        string[] lox = Legged("Armature/Hips", "Armature/Hips/Spine/Spine1/Spine2", quad);
        string[] drake = { "Armature/Root/Spine1/Spine2/Neck1/Head", "Armature/Root/Spine1/Spine2/Uwing.l", "Armature/Root/Spine1/Spine2/Uwing.r" };
        string[] seal = { "Armature/Chest/Spine_01/Spine_02/Neck/Head", "Armature/Chest/Tail" };
        string[] wolf = { "WolfSmooth/CG/Pelvis/Spine/Spine1/Spine2/Neck/Head", "WolfSmooth/CG/Pelvis/Tail" };
        string[] boar = { "CG/Pelvis/Spine/Spine1/Spine2/Neck/Head", "CG/Pelvis/Tail" };
        Spec[] specs =
        {
            new Spec { Name = "Greyling", Label = "$enemy_greyling", Health = 20f, Radius = 0.4f, Height = 1f, Drops = new[] { "Resin" } },
            new Spec { Name = "Greydwarf", Label = "$enemy_greydwarf", Health = 40f, Radius = 0.5f, Height = 1.6f, Drops = new[] { "Resin" } },
            new Spec { Name = "Greydwarf_Elite", Label = "$enemy_greydwarfbrute", Health = 150f, Radius = 0.7f, Height = 2f },
            new Spec { Name = "Greydwarf_Shaman", Label = "$enemy_greydwarfshaman", Health = 60f },
            new Spec { Name = "Hare", Label = "$enemy_hare", Faction = Character.Faction.AnimalsVeg, Humanoid = false, Health = 20f, Radius = 0.3f, Height = 0.6f, Run = 10f, Bones = quad, Drops = new[] { "LeatherScraps" } },
            new Spec { Name = "Bjorn", Label = "$enemy_bjorn", Health = 450f, Radius = 0.9f, Height = 1.8f, Run = 9f, SwimDepth = 1.4f, Bones = bear, Damage = 40f, Drops = new[] { "TrophyBjorn" } },
            new Spec { Name = "Unbjorn", Label = "$enemy_unbjorn", Faction = Character.Faction.PlainsMonsters, Health = 800f, Radius = 0.9f, Height = 1.9f, Bones = bear, Damage = 60f },
            new Spec { Name = "Bjorn_spiritcaller", Label = "$enemy_bjornspiritcaller", Health = 500f, Radius = 0.9f, Height = 1.8f, Bones = bear },
            new Spec { Name = "Lox", Label = "$enemy_lox", Faction = Character.Faction.PlainsMonsters, Health = 1000f, Radius = 1.6f, Height = 3f, Run = 8f, SwimDepth = 1.6f, Bones = lox, Lox = true,
                Food = new[] { "Cloudberry", "Barley", "Flax" }, Tameable = true, TamingTime = 3000f, FedDuration = 600f, Saddle = "SaddleLox", SaddleItem = "SaddleLox", Young = "Lox_Calf", Drops = new[] { "LoxMeat", "LoxPelt" }, Damage = 70f },
            new Spec { Name = "Wolf", Label = "$enemy_wolf", Faction = Character.Faction.MountainMonsters, Health = 80f, Radius = 0.5f, Height = 1f, Run = 10f, Bones = wolf,
                Food = new[] { "RawMeat", "DeerMeat", "WolfMeat", "LoxMeat", "SerpentMeat" }, Tameable = true, TamingTime = 1800f, FedDuration = 600f, Commandable = true, Young = "Wolf_cub", Drops = new[] { "WolfPelt", "WolfMeat" }, Damage = 20f },
            new Spec { Name = "Boar", Label = "$enemy_boar", Health = 10f, Radius = 0.4f, Height = 0.8f, Bones = boar,
                Food = new[] { "Carrot", "Raspberry", "Blueberries", "Mushroom", "Turnip" }, Tameable = true, TamingTime = 1800f, FedDuration = 600f, Young = "Boar_piggy", Drops = new[] { "RawMeat", "LeatherScraps" }, Damage = 6f },
            new Spec { Name = "Deer", Label = "$enemy_deer", Faction = Character.Faction.AnimalsVeg, Humanoid = false, Animal = true, Health = 10f, Radius = 0.5f, Height = 1.6f, Run = 10f, Bones = quad, Drops = new[] { "DeerMeat", "DeerHide" } },
            new Spec { Name = "Asksvin", Label = "$enemy_asksvin", Faction = Character.Faction.Demon, Health = 400f, Radius = 0.8f, Height = 1.8f, Run = 11f, Bones = quad,
                Food = new[] { "Carrot", "Turnip", "Barley" }, Tameable = true, TamingTime = 2400f, Commandable = true, Saddle = "SaddleAsksvin", SaddleItem = "SaddleAsksvin", Young = "Asksvin_hatchling", Drops = new[] { "AsksvinHide" }, Damage = 40f },
            new Spec { Name = "Moose", Label = "$enemy_moose", Faction = Character.Faction.AnimalsVeg, Health = 300f, Radius = 1f, Height = 2.4f, Bones = quad,
                Tameable = true, TamingTime = 2400f, Commandable = true, Saddle = "SaddleMoose", SaddleItem = "SaddleMoose", Young = "Moose_calf", Drops = new[] { "DeerHide" }, Damage = 30f },
            new Spec { Name = "Volture", Label = "$enemy_volture", Faction = Character.Faction.Demon, Health = 200f, Radius = 0.5f, Height = 1f, Flying = true, Bones = drake, Damage = 30f },
            new Spec { Name = "Seal", Label = "$enemy_seal", Faction = Character.Faction.AnimalsVeg, Health = 80f, Radius = 0.6f, Height = 0.8f, Swim = 6f, SwimDepth = 0.5f, Bones = seal },
            new Spec { Name = "Troll", Label = "$enemy_troll", Health = 600f, Radius = 1.2f, Height = 5f, Bones = quad, Drops = new[] { "TrollHide" }, Damage = 70f },
            new Spec { Name = "Hatchling", Label = "$enemy_drake", Faction = Character.Faction.MountainMonsters, Health = 100f, Radius = 0.6f, Height = 1f, Flying = true, Bones = drake, Damage = 30f },
            new Spec { Name = "GoblinBrute", Label = "$enemy_goblinbrute", Faction = Character.Faction.PlainsMonsters, Health = 800f, Radius = 1f, Height = 2.8f, Damage = 80f },
            new Spec { Name = "Serpent", Label = "$enemy_serpent", Faction = Character.Faction.SeaMonsters, Health = 1000f, Radius = 1f, Height = 2f, Swim = 6f, SwimDepth = 0.4f, AvoidLand = true, Bones = quad, Drops = new[] { "SerpentMeat" }, Damage = 60f },
            new Spec { Name = "BonemawSerpent", Label = "$enemy_bonemawserpent", Faction = Character.Faction.SeaMonsters, Health = 2000f, Radius = 1.2f, Height = 2.4f, Swim = 7f, SwimDepth = 0.4f, AvoidLand = true, Bones = quad, Damage = 90f },
            new Spec { Name = "Neck", Label = "$enemy_neck", Faction = Character.Faction.ForestMonsters, Health = 5f, Radius = 0.4f, Height = 0.8f, Bones = quad },
            new Spec { Name = "Hen", Label = "$enemy_hen", Faction = Character.Faction.AnimalsVeg, Health = 10f, Radius = 0.25f, Height = 0.5f, Bones = quad, Food = new[] { "Barley", "Flax" }, Tameable = true, TamingTime = 1f },
            new Spec { Name = "Blob", Label = "$enemy_blob", Faction = Character.Faction.Undead, Health = 50f, Radius = 0.6f, Height = 1f },
        };
        Dictionary<string, GameObject> adults = new Dictionary<string, GameObject>();
        foreach (Spec spec in specs) adults[spec.Name] = Creature(spec);
        foreach (var (young, adult, label) in new[] { ("Lox_Calf", "Lox", "$enemy_loxcalf"), ("Wolf_cub", "Wolf", "$enemy_wolfcub"), ("Boar_piggy", "Boar", "$enemy_boarpiggy"),
            ("Asksvin_hatchling", "Asksvin", "$enemy_asksvin_hatchling"), ("Moose_calf", "Moose", "$enemy_moosecalf") })
            YoungOf(young, adults[adult], label);
        foreach (Spec spec in specs)
        {
            if (spec.Young == null) continue;
            Procreation procreation = adults[spec.Name].GetComponent<Procreation>();
            if (procreation) procreation.m_offspring = Get(spec.Young);
        }
        foreach (var (egg, hatch) in s_pendingEggs) egg.m_grownPrefab = Get(hatch);
    }

    private static GameObject Creature(Spec spec)
    {
        GameObject go = New(spec.Name, "character");
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        Body(go, spec.Radius, spec.Height, spec.Health);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        GameObject visual = Child(go, "Visual", Vector3.zero);
        List<Transform> bones = Skeleton(visual, spec.Height, spec.Bones);
        Skin(visual, bones, new Vector3(spec.Radius * 2f, spec.Height, spec.Radius * 3f));
        Animator(visual, spec.Name);
        LevelEffects level = visual.AddComponent<LevelEffects>();
        level.m_mainRender = visual.GetComponentInChildren<SkinnedMeshRenderer>();
        level.m_levelSetups = new List<LevelEffects.LevelSetup>
        {
            new LevelEffects.LevelSetup { m_scale = 1.1f, m_hue = -0.05f, m_saturation = 0.1f, m_value = 0.05f },
            new LevelEffects.LevelSetup { m_scale = 1.2f, m_hue = 0.1f, m_saturation = -0.1f, m_value = -0.05f }
        };

        Character character = spec.Humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        character.m_name = spec.Label;
        character.m_group = spec.Name.ToLowerInvariant();
        character.m_faction = spec.Faction;
        character.m_health = spec.Health;
        character.m_walkSpeed = spec.Walk;
        character.m_speed = spec.Speed;
        character.m_runSpeed = spec.Run;
        character.m_swimSpeed = spec.Swim;
        character.m_swimDepth = spec.SwimDepth;
        character.m_flying = spec.Flying;
        character.m_acceleration = 0.6f;
        character.m_hitEffects = Effects("vfx_HitSparks");

        if (character is Humanoid humanoid)
        {
            humanoid.m_consumeItemEffects = Effects("vfx_creature_consume");
            humanoid.m_defaultItems = new[] { AttackItem(spec.Name, "attack", Attack.AttackType.Horizontal, spec.Radius + 1f, spec.Damage, !spec.Flying, spec.Flying) };
            if (spec.Lox) humanoid.m_randomWeapon = new[] { AttackItem(spec.Name, "stomp", Attack.AttackType.Area, spec.Radius + 2f, spec.Damage * 1.5f) };
        }

        BaseAI ai;
        if (spec.Animal) ai = go.AddComponent<AnimalAI>();
        else
        {
            MonsterAI monster = go.AddComponent<MonsterAI>();
            monster.m_avoidLand = spec.AvoidLand;
            monster.m_consumeItems = new List<ItemDrop>();
            foreach (string food in spec.Food) if (Get(food)) monster.m_consumeItems.Add(Get(food).GetComponent<ItemDrop>());
            monster.m_consumeSearchRange = 10f;
            monster.m_consumeSearchInterval = 10f;
            monster.m_fleeIfLowHealth = spec.Faction == Character.Faction.AnimalsVeg ? 0.5f : 0f;
            monster.m_alertedEffects = new EffectList();
            ai = monster;
        }
        ai.m_pathAgentType = spec.Radius > 1.2f ? Pathfinding.AgentType.TrollSize : spec.Radius > 0.8f ? Pathfinding.AgentType.HorseSize : Pathfinding.AgentType.Humanoid;
        ai.m_afraidOfFire = spec.Faction == Character.Faction.AnimalsVeg;
        ai.m_avoidFire = true;

        if (spec.Tameable)
        {
            Tameable tame = go.AddComponent<Tameable>();
            tame.m_tamingTime = spec.TamingTime;
            tame.m_fedDuration = spec.FedDuration;
            tame.m_commandable = spec.Commandable;
            tame.m_sootheEffect = Effects("vfx_creature_soothed");
            tame.m_tamedEffect = Effects("fx_creature_tamed");
            tame.m_petEffect = Effects(spec.Name == "Wolf" ? "fx_wolf_pet" : "fx_boar_pet");
            if (spec.SaddleItem != null) tame.m_saddleItem = Get(spec.SaddleItem).GetComponent<ItemDrop>();
            if (spec.Saddle != null) tame.m_saddle = SaddleOn(go, spec);
            if (spec.Young != null)
            {
                Procreation procreation = go.AddComponent<Procreation>();
                procreation.m_loveEffects = Effects(spec.Name == "Wolf" ? "vfx_wolf_love" : spec.Lox ? "vfx_lox_love" : "vfx_boar_love");
                procreation.m_birthEffects = Effects(spec.Name == "Wolf" ? "vfx_wolf_birth" : spec.Lox ? "vfx_lox_birth" : "vfx_boar_birth");
                procreation.m_pregnancyDuration = 60f;
            }
        }

        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        foreach (string item in spec.Drops)
            if (Get(item)) drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(item), m_amountMin = 1, m_amountMax = 2 });

        if (spec.Lox)
        {
            MovementDamage movement = go.AddComponent<MovementDamage>();
            GameObject damage = Child(go, "RunDamage", new Vector3(0f, 1f, 1.5f));
            damage.layer = Math.Max(0, LayerMask.NameToLayer("character_trigger"));
            damage.AddComponent<SphereCollider>().radius = 1.5f;
            Aoe aoe = damage.AddComponent<Aoe>();
            aoe.m_radius = 1.5f;
            aoe.m_damage.m_blunt = 20f;
            aoe.m_damage.m_chop = 40f;
            aoe.m_damage.m_pickaxe = 40f;
            aoe.m_attackForce = 50f;
            aoe.m_hitInterval = 0.5f;
            aoe.m_hitCharacters = true;
            aoe.m_hitProps = true;
            movement.m_runDamageObject = damage;
        }
        spec.Extra?.Invoke(go);
        Network.Add(go);
        return go;
    }

    private static Sadle SaddleOn(GameObject creature, Spec spec)
    {
        Transform spine = null;
        foreach (Transform t in creature.GetComponentsInChildren<Transform>(true))
            if (t.name == "Spine2" || t.name == "Spine_02") { spine = t; break; }
        GameObject saddle = new GameObject("saddle");
        saddle.transform.SetParent(spine ? spine : creature.transform, false);
        // The saddle sits on the back (the top of the body capsule); its box wraps the upper body and stands
        // out of it, so the camera's ray meets the saddle before the body when the player looks at the back.
        float back = Mathf.Max(spec.Height, spec.Radius * 2f) + 0.1f;
        saddle.transform.position = creature.transform.position + Vector3.up * back;
        saddle.layer = creature.layer;
        GameObject model = Child(saddle, "saddletree", Vector3.zero);
        model.transform.localScale = new Vector3(spec.Radius * 1.2f, 0.2f, spec.Radius * 1.2f);
        model.AddComponent<MeshFilter>().sharedMesh = s_mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = s_material;
        BoxCollider box = saddle.AddComponent<BoxCollider>();
        box.size = new Vector3(spec.Radius * 2.4f, spec.Radius, spec.Radius * 2.4f);
        box.center = new Vector3(0f, 0.2f - spec.Radius * 0.5f, 0f);
        box.isTrigger = true;
        GameObject attach = Child(saddle, "attach", new Vector3(0f, 0.3f, 0f));
        Sadle sadle = saddle.AddComponent<Sadle>();
        sadle.m_attachPoint = attach.transform;
        sadle.m_hoverText = spec.Lox ? "$hud_loxsaddle" : "$hud_saddle";
        sadle.m_attachAnimation = spec.Lox ? "attach_lox" : "attach_asksvin";
        sadle.m_maxStamina = spec.Lox ? 200f : 250f;
        sadle.m_runStaminaDrain = 10f;
        sadle.m_swimStaminaDrain = 15f;
        sadle.m_staminaRegen = 10f;
        sadle.m_staminaRegenHungry = 5f;
        sadle.m_maxUseRange = 10f;
        sadle.m_drownEffects = Effects("vfx_Drowning");
        sadle.m_mountIcon = s_icon;
        // Shown only while the creature is saddled (Tameable.SetSaddle).
        saddle.SetActive(false);
        return sadle;
    }

    private static void YoungOf(string name, GameObject adult, string label)
    {
        GameObject young = UnityEngine.Object.Instantiate(adult, s_root.transform, false);
        young.name = name;
        s_byName[name] = young;
        young.transform.localScale = adult.transform.localScale * 0.5f;
        Character character = young.GetComponent<Character>();
        character.m_name = label;
        character.m_health *= 0.3f;
        foreach (Component c in new Component[] { young.GetComponent<Tameable>(), young.GetComponent<Procreation>(), young.GetComponent<CharacterDrop>(), young.GetComponent<MovementDamage>() })
            if (c) UnityEngine.Object.DestroyImmediate(c);
        foreach (Sadle s in young.GetComponentsInChildren<Sadle>(true)) UnityEngine.Object.DestroyImmediate(s.gameObject);
        Growup growup = young.AddComponent<Growup>();
        growup.m_grownPrefab = adult;
        growup.m_growTime = 3000f;
        growup.m_inheritTame = true;
        Network.Add(young);
    }

    // ---------------------------------------------------------------- recipes

    private static void BuildRecipes()
    {
        Recipe saddle = ScriptableObject.CreateInstance<Recipe>();
        saddle.name = "Recipe_SaddleLox";
        saddle.m_item = Get("SaddleLox").GetComponent<ItemDrop>();
        saddle.m_craftingStation = Get("forge").GetComponent<CraftingStation>();
        saddle.m_minStationLevel = 2;
        saddle.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = Get("LoxPelt").GetComponent<ItemDrop>(), m_amount = 3 },
            new Piece.Requirement { m_resItem = Get("Iron").GetComponent<ItemDrop>(), m_amount = 5 }
        };
        Recipes.Add(saddle);
        Recipe club = ScriptableObject.CreateInstance<Recipe>();
        club.name = "Recipe_Club";
        club.m_item = Get("Club").GetComponent<ItemDrop>();
        club.m_resources = new[] { new Piece.Requirement { m_resItem = Get("Wood").GetComponent<ItemDrop>(), m_amount = 6 } };
        Recipes.Add(club);
        Recipe bow = ScriptableObject.CreateInstance<Recipe>();
        bow.name = "Recipe_Bow";
        bow.m_item = Get("Bow").GetComponent<ItemDrop>();
        bow.m_craftingStation = Get("piece_workbench").GetComponent<CraftingStation>();
        bow.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = Get("Wood").GetComponent<ItemDrop>(), m_amount = 10 },
            new Piece.Requirement { m_resItem = Get("LeatherScraps").GetComponent<ItemDrop>(), m_amount = 8 }
        };
        Recipes.Add(bow);
    }
}
