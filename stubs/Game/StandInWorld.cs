// Stand-in world for the example host and the tests; not part of the game. It builds the game's
// registries with the vanilla prefabs the mod clones or asks for by name, and places players,
// creatures, trees, walls and workbenches in it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.PostProcessing;

public static class StandInWorld
{
    // the inactive holder of the vanilla prefabs, as the game keeps them
    public static GameObject Prefabs;

    private static readonly string[] Materials =
    {
        "Iron", "Coal", "FineWood", "LinenThread", "FlametalNew", "Blackwood", "AskHide", "GemstoneBlue",
        "Gold", "BarkaBranch", "OrbThunderBlood", "Upgrader4Weapon", "Upgrader6Weapon", "Upgrader7Weapon"
    };

    private static readonly string[] Effects =
    {
        "sfx_metal_blocked", "sfx_metal_blocked_overlay", "sfx_sword_hit", "sfx_metalbars_break", "sfx_pickaxe_hit_vibration_only",
        "sfx_build_hammer_metal", "fx_turret_newtarget", "sfx_sword_swing", "sfx_knife_swing", "sfx_kromsword_swing",
        "sfx_battleaxe_swing_wosh", "sfx_dverger_heal_start", "sfx_fallenvalkyrie_attack_spin_charge", "sfx_weapons_lightning_enable",
        "fx_Lightning", "ChainLightning", "vfx_lever", "fx_eikthyr_forwardshockwave", "fx_Torch_Basic",
        "THSwordSlayerLightning", "THSwordGold_FrostFire"
    };

    // the game's registries, camera and the vanilla prefabs
    public static void Create()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<Hud>();
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        camera.AddComponent<PostProcessingBehaviour>().profile = new PostProcessingProfile();
        camera.AddComponent<CameraEffects>();
        Prefabs = new GameObject("_VanillaPrefabs");
        Prefabs.SetActive(false);
        foreach (string name in Effects)
        {
            GameObject fx = Prefab(name);
            if (name.StartsWith("sfx_"))
            {
                fx.AddComponent<AudioSource>();
                fx.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(name, 22050, 1, 44100, false) };
            }
            ZNetScene.instance.m_prefabs.Add(fx);
        }
        foreach (string name in Materials)
        {
            Item(Prefab(name), ItemDrop.ItemData.ItemType.Material);
        }
        Weapon("THSwordKrom", 110f, "greatsword", 3, "greatsword_secondary", 0.5f);
        Weapon("THSwordSlayer", 120f, "greatsword", 3, "greatsword_secondary", 0.5f);
        Weapon("THSwordGold_BloodLightning", 130f, "greatsword", 3, "greatsword_secondary", 0.5f);
        Weapon("SledgeIron", 35f, "swing_sledge", 0, "swing_sledge", 1f);
        Weapon("SledgeStagbreaker", 20f, "swing_sledge", 0, "swing_sledge", 1f);
        Station("forge", "$piece_forge");
        Station("blackforge", "$piece_blackforge");
        Station("workbench", "$piece_workbench");
    }

    // a player with the bones the mod reads, an animator holding a state for every attack in ObjectDB
    public static Player SpawnPlayer(Vector3 at)
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncAnimation>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        var controller = new RuntimeAnimatorController();
        controller.AddState("idle", Clip("idle", 1f, false), "", 0, true);
        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            AttackStates(controller, shared.m_attack);
            AttackStates(controller, shared.m_secondaryAttack);
        }
        visual.AddComponent<Animator>().runtimeAnimatorController = controller;
        visual.AddComponent<CharacterAnimEvent>();
        VisEquipment vis = visual.AddComponent<VisEquipment>();
        Transform hips = Bone(visual.transform, "Hips", 0f, 0.91f, 0f);
        Transform spine2 = Bone(Bone(Bone(hips, "Spine", 0f, 0.1f, 0f), "Spine1", 0f, 0.15f, 0f), "Spine2", 0f, 0.15f, 0f);
        Bone(Bone(spine2, "Neck", 0f, 0.15f, 0f), "Head", 0f, 0.1f, 0f);
        foreach (string side in new[] { "Left", "Right" })
        {
            float x = side == "Left" ? -1f : 1f;
            Transform hand = Bone(Bone(Bone(Bone(spine2, side + "Shoulder", 0.08f * x, 0.1f, 0f), side + "Arm", 0.1f * x, 0f, 0f), side + "ForeArm", 0.28f * x, 0f, 0f), side + "Hand", 0.25f * x, 0f, 0f);
            Bone(Bone(Bone(hips, side + "UpLeg", 0.1f * x, -0.05f, 0f), side + "Leg", 0f, -0.42f, 0f), side + "Foot", 0f, -0.4f, 0f);
            Transform attach = Bone(hand, side + "Hand_Attach", 0.08f * x, 0f, 0f);
            if (x > 0f) vis.m_rightHand = attach; else vis.m_leftHand = attach;
        }
        vis.m_backMelee = vis.m_backTwohandedMelee = vis.m_backTool = spine2;
        Player player = go.AddComponent<Player>();
        go.SetActive(true);
        player.SetLocalPlayer();
        return player;
    }

    // gives the player the item of that prefab and equips it
    public static ItemDrop.ItemData Equip(Humanoid who, string prefab)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        who.EquipItem(item);
        return item;
    }

    // an enemy with that health
    public static Character SpawnCreature(string name, Vector3 at, float health)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = at;
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<ZNetView>();
        Character creature = go.AddComponent<Character>();
        creature.m_faction = Character.Faction.ForestMonsters;
        creature.m_health = health;
        go.SetActive(true);
        return creature;
    }

    public static TreeBase SpawnTree(Vector3 at, int minToolTier)
    {
        var go = new GameObject("Beech1");
        go.transform.position = at;
        go.AddComponent<CapsuleCollider>();
        TreeBase tree = go.AddComponent<TreeBase>();
        tree.m_minToolTier = minToolTier;
        return tree;
    }

    public static GameObject AddWall(Vector3 center, Vector3 size)
    {
        var go = new GameObject("wall");
        go.layer = LayerMask.NameToLayer("static_solid");
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    public static CraftingStation SpawnWorkbench(Vector3 at)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("workbench"), at, Quaternion.identity);
        return go.GetComponent<CraftingStation>();
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform, false);
        return go;
    }

    private static ItemDrop Item(GameObject go, ItemDrop.ItemData.ItemType type)
    {
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + go.name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.m_prefabs.Add(go);
        return drop;
    }

    // a two-handed weapon with a blade model and collider under its attach point
    private static void Weapon(string name, float slash, string animation, int chains, string secondary, float secondaryDamage)
    {
        GameObject go = Prefab(name);
        var attach = new GameObject("attach");
        attach.transform.SetParent(go.transform, false);
        var blade = new GameObject("model");
        blade.transform.SetParent(attach.transform, false);
        blade.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        blade.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        blade.AddComponent<BoxCollider>().size = new Vector3(0.05f, 1.2f, 0.02f);
        ItemDrop.ItemData.SharedData shared = Item(go, ItemDrop.ItemData.ItemType.TwoHandedWeapon).m_itemData.m_shared;
        shared.m_damages = new HitData.DamageTypes { m_slash = slash };
        shared.m_attack = new Attack { m_attackAnimation = animation, m_attackChainLevels = chains, m_attackStamina = 15f, m_attackRange = 2.5f, m_attackOriginJoint = "RightHand" };
        shared.m_blockEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab("sfx_metal_blocked") } };
        shared.m_secondaryAttack = new Attack { m_attackAnimation = secondary, m_attackStamina = 25f, m_damageMultiplier = secondaryDamage, m_attackRange = 2.5f, m_attackOriginJoint = "RightHand" };
    }

    private static void Station(string prefab, string name)
    {
        GameObject go = Prefab(prefab);
        go.AddComponent<CraftingStation>().m_name = name;
        ZNetScene.instance.m_prefabs.Add(go);
    }

    private static Transform Bone(Transform parent, string name, float x, float y, float z)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = new Vector3(x, y, z);
        return bone;
    }

    private static AnimationClip Clip(string name, float length, bool attack)
    {
        var clip = new AnimationClip { name = name, length = length };
        if (attack)
        {
            clip.AddEvent(new AnimationEvent { time = 0.45f * length, functionName = "OnAttackTrigger" });
            clip.AddEvent(new AnimationEvent { time = 0.7f * length, functionName = "Chain" });
            clip.AddEvent(new AnimationEvent { time = 0.95f * length, functionName = "Stop" });
        }
        return clip;
    }

    // the states an attack's triggers start: its animation, with the chain level when it chains
    private static void AttackStates(RuntimeAnimatorController controller, Attack attack)
    {
        if (string.IsNullOrEmpty(attack.m_attackAnimation))
        {
            return;
        }
        var names = new List<string> { attack.m_attackAnimation };
        for (int i = 0; i < attack.m_attackChainLevels; i++)
        {
            names.Add(attack.m_attackAnimation + i);
        }
        foreach (string name in names)
        {
            controller.AddState(name, Clip(name, 1f, true));
        }
    }
}
