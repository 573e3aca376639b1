// Stand-in host helper, not part of the game: builds a small game world (network, prefab registry, item database
// with the vanilla prefabs the mod uses, camera, HUD, ground) and spawns players, creatures, trees and walls.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.PostProcessing;
using Object = UnityEngine.Object;

public static class StandInWorld
{
    // inactive parent of the prefabs, so they do not wake up until instantiated
    private static GameObject s_prefabs;
    private static AudioMixerGroup s_sfxGroup;
    private static Material s_material;
    private static Mesh s_bladeMesh;
    private static RuntimeAnimatorController s_playerController;
    private static readonly HashSet<string> s_states = new HashSet<string>();

    // the player's bones: name, parent, local position (metres; +x right, +z forward)
    private static readonly (string Name, string Parent, Vector3 Local)[] Bones =
    {
        ("Hips", "Visual", new Vector3(0f, 1f, 0f)),
        ("Spine", "Hips", new Vector3(0f, 0.1f, 0f)),
        ("Spine1", "Spine", new Vector3(0f, 0.12f, 0f)),
        ("Spine2", "Spine1", new Vector3(0f, 0.14f, 0f)),
        ("Neck", "Spine2", new Vector3(0f, 0.15f, 0f)),
        ("Head", "Neck", new Vector3(0f, 0.1f, 0f)),
        ("LeftShoulder", "Spine2", new Vector3(-0.07f, 0.12f, 0f)),
        ("LeftArm", "LeftShoulder", new Vector3(-0.11f, 0f, 0f)),
        ("LeftForeArm", "LeftArm", new Vector3(-0.28f, 0f, 0f)),
        ("LeftHand", "LeftForeArm", new Vector3(-0.25f, 0f, 0f)),
        ("RightShoulder", "Spine2", new Vector3(0.07f, 0.12f, 0f)),
        ("RightArm", "RightShoulder", new Vector3(0.11f, 0f, 0f)),
        ("RightForeArm", "RightArm", new Vector3(0.28f, 0f, 0f)),
        ("RightHand", "RightForeArm", new Vector3(0.25f, 0f, 0f)),
        ("LeftUpLeg", "Hips", new Vector3(-0.1f, -0.05f, 0f)),
        ("LeftLeg", "LeftUpLeg", new Vector3(0f, -0.43f, 0f)),
        ("LeftFoot", "LeftLeg", new Vector3(0f, -0.42f, 0f)),
        ("RightUpLeg", "Hips", new Vector3(0.1f, -0.05f, 0f)),
        ("RightLeg", "RightUpLeg", new Vector3(0f, -0.43f, 0f)),
        ("RightFoot", "RightLeg", new Vector3(0f, -0.42f, 0f))
    };

    // the sounds: prefab name and its clip (the mod looks some clips up by name)
    private static readonly (string Prefab, string Clip)[] Sounds =
    {
        ("sfx_metal_blocked", "Metal_Blocked_01"),
        ("sfx_metal_blocked_overlay", "Metal_Blocked_Overlay_01"),
        ("sfx_sword_hit", "Sword_Hit_01"),
        ("sfx_sword_swing", "Player_Movement_SwordSwing_M_03,Player_Movement_SwordSwing_Overlay_M_03"),
        ("sfx_metalbars_break", "Metalbars_Break_01"),
        ("sfx_pickaxe_hit_vibration_only", "Pickaxe_Hit_Vibration_01"),
        ("sfx_build_hammer_metal", "Build_Hammer_Metal_01"),
        ("fx_turret_newtarget", "Turret_NewTarget_01"),
        ("sfx_kromsword_swing", "Krom_Swing_01"),
        ("sfx_knife_swing", "Knife_Swing_01"),
        ("sfx_battleaxe_swing_wosh", "Battleaxe_Swing_01"),
        ("sfx_dverger_heal_start", "Enemy_Dverger_ChargeUp_Big_01"),
        ("sfx_fallenvalkyrie_attack_spin_charge", "Enemy_FallenValkyrie_Attack_Wingspin_Charge_01"),
        ("sfx_weapons_lightning_enable", "Player_Weapons_Enchant_Lightning_Enable_02"),
        ("ChainLightning", "Player_Weapons_Enchant_Lightning_Chain_01,Player_Weapons_Enchant_Lightning_Chain_02,Player_Weapons_Enchant_Lightning_Chain_03,Player_Weapons_Enchant_Lightning_Chain_04,Player_Weapons_Enchant_Lightning_Chain_05,Player_Weapons_Enchant_Lightning_Chain_06"),
        ("fx_Lightning", "EnergyRifle_ElecHumLoop1"),
        ("vfx_lever", "Thunder01")
    };

    // recipe materials and upgrade idols
    private static readonly string[] Ingredients =
    {
        "Iron", "Coal", "FineWood", "LinenThread", "FlametalNew", "Blackwood", "AskHide", "GemstoneBlue", "Gold",
        "BarkaBranch", "OrbThunderBlood", "Upgrader4Weapon", "Upgrader6Weapon", "Upgrader7Weapon"
    };

    // ---- the world ----

    // ZNet, ZNetScene and ObjectDB with the prefabs, a camera with post-processing, the HUD and flat ground at y = 0
    public static void Create()
    {
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB));
        var camera = new GameObject("Main Camera", typeof(Camera), typeof(PostProcessingBehaviour), typeof(CameraEffects), typeof(GameCamera));
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0f, 2.5f, -4f);
        camera.GetComponent<PostProcessingBehaviour>().profile = new PostProcessingProfile { name = "profile" };
        new GameObject("Hud", typeof(Hud));
        AddGround();

        s_prefabs = new GameObject("_Prefabs");
        s_prefabs.SetActive(false);
        s_sfxGroup = new AudioMixerGroup { name = "SFX" };
        s_material = new Material(Shader.Find("Custom/Creature")) { name = "sword_mat" };
        s_bladeMesh = BoxMesh(new Vector3(0.06f, 1.4f, 0.02f), new Vector3(0f, 0.7f, 0f));
        s_playerController = PlayerController();

        foreach (var (prefab, clip) in Sounds)
        {
            Sound(prefab, clip);
        }
        Particles("vfx_HitSparks");
        var shockwave = Particles("fx_eikthyr_forwardshockwave");
        Sound(Child(shockwave, "sfx"), "Eikthyr_Forward_Shockwave_01");
        foreach (var name in Ingredients)
        {
            Item(name);
        }
        Station("workbench", "$piece_workbench");
        Station("forge", "$piece_forge");
        Station("blackforge", "$piece_blackforge");
        TreeParts();
        Weapons();
    }

    // ---- spawning ----

    // a player at `at`, with a body, an animator with the attack states and a skeleton; made the local player
    public static Player SpawnPlayer(Vector3 at)
    {
        var go = Body("Player", at, 0.4f, 1.8f);
        go.AddComponent<ZSyncAnimation>();
        AttackStates();
        var visual = Child(go, "Visual");
        var animator = visual.AddComponent<Animator>();
        animator.runtimeAnimatorController = s_playerController;
        // the characters animate with the physics step, so the mod's Player.Update finds this frame's pose
        animator.updateMode = AnimatorUpdateMode.AnimatePhysics;
        var animEvent = visual.AddComponent<CharacterAnimEvent>();
        var vis = visual.AddComponent<VisEquipment>();
        foreach (var bone in Bones)
        {
            var parent = bone.Parent == "Visual" ? visual.transform : Find(visual.transform, bone.Parent);
            Child(parent.gameObject, bone.Name).transform.localPosition = bone.Local;
        }
        // the skeleton as the model has it is the pose the animator writes back each frame
        animator.Rebind();
        vis.m_rightHand = Child(Find(visual.transform, "RightHand").gameObject, "RightHand_Attach").transform;
        vis.m_leftHand = Child(Find(visual.transform, "LeftHand").gameObject, "LeftHand_Attach").transform;
        var back = Find(visual.transform, "Spine2").gameObject;
        vis.m_backMelee = Child(back, "BackOneHanded_Attach").transform;
        vis.m_backTwohandedMelee = Child(back, "BackTwohanded_Attach").transform;
        vis.m_backTool = Child(back, "BackTool_Attach").transform;
        vis.m_backShield = Child(back, "BackShield_Attach").transform;
        vis.m_backBow = Child(back, "BackBow_Attach").transform;
        vis.m_backAtgeir = Child(back, "BackAtgeir_Attach").transform;
        animEvent.m_leftShoulder = Find(visual.transform, "LeftShoulder");
        animEvent.m_rightShoulder = Find(visual.transform, "RightShoulder");
        var player = go.AddComponent<Player>();
        player.m_name = "Player";
        player.m_eye = Child(Find(visual.transform, "Head").gameObject, "EyePos").transform;
        go.SetActive(true);
        Player.m_localPlayer = player;
        return player;
    }

    // gives the player a copy of the item prefab (from ObjectDB) and equips it
    public static ItemDrop.ItemData Equip(Player player, string prefabName)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (!prefab)
        {
            throw new ArgumentException("no item prefab named " + prefabName);
        }
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        player.EquipItem(item);
        return item;
    }

    // an enemy creature with a body and that much health
    public static Character SpawnCreature(string name, Vector3 at, float health)
    {
        var go = Body(name, at, 0.5f, 1.8f);
        var creature = go.AddComponent<Character>();
        creature.m_name = name;
        creature.m_faction = Character.Faction.ForestMonsters;
        creature.m_health = health;
        go.SetActive(true);
        return creature;
    }

    // a tree that takes chop from tool tier minToolTier up; it falls into a log and leaves a stump
    public static TreeBase SpawnTree(Vector3 at, int minToolTier)
    {
        var go = new GameObject("Beech1");
        go.SetActive(false);
        go.transform.position = at;
        var tree = go.AddComponent<TreeBase>();
        tree.m_health = 200f;
        tree.m_minToolTier = minToolTier;
        tree.m_logPrefab = ZNetScene.instance.GetPrefab("Beech_log");
        tree.m_stubPrefab = ZNetScene.instance.GetPrefab("Beech_Stub");
        Capsule(Child(go, "trunk"), 0.3f, 8f, 1);
        go.SetActive(true);
        return tree;
    }

    // a solid box on the static_solid layer (walls and rocks stop dashes, swings and chops)
    public static GameObject AddWall(Vector3 center, Vector3 size)
    {
        var go = new GameObject("Wall", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("static_solid") };
        go.transform.position = center;
        go.GetComponent<BoxCollider>().size = size;
        return go;
    }

    // a workbench placed at `at`; its build range counts for CraftingStation.HaveBuildStationInRange
    public static CraftingStation SpawnWorkbench(Vector3 at)
    {
        return Object.Instantiate(ZNetScene.instance.GetPrefab("workbench"), at, Quaternion.identity).GetComponent<CraftingStation>();
    }

    // ---- prefabs ----

    private static void Weapons()
    {
        var krom = Weapon("THSwordKrom", "$item_thswordkrom", Greatsword(), Damage(slash: 120f), 6f, 54f);
        Trail(Find(krom.transform, "attach").gameObject);
        var slayer = Weapon("THSwordSlayer", "$item_thswordslayer", Greatsword(), Damage(slash: 130f, lightning: 20f), 6f, 60f);
        Trail(Find(slayer.transform, "attach").gameObject);
        var slayerLightning = Weapon("THSwordSlayerLightning", "$item_thswordslayer_lightning", Greatsword(),
            Damage(slash: 130f, lightning: 40f), 6f, 60f);
        LightningFx(Child(Find(slayerLightning.transform, "attach").gameObject, "default"));
        var blood = Weapon("THSwordGold_BloodLightning", "$item_thswordgold_bloodlightning", Greatsword(),
            Damage(slash: 140f, lightning: 40f), 6f, 66f);
        LightningFx(Find(blood.transform, "attach").gameObject);
        var frost = Weapon("THSwordGold_FrostFire", "$item_thswordgold_frostfire", Greatsword(), Damage(slash: 140f, frost: 40f), 6f, 66f);
        var burny = Child(Child(Find(frost.transform, "attach").gameObject, "Krom"), "Burny vfx");
        Particles(Child(burny, "flames"));
        Particles(Child(burny, "fx_Torch_Basic"));
        Child(burny, "Point light").AddComponent<Light>();

        var iron = Weapon("SledgeIron", "$item_sledgeiron", Sledge(4f), Damage(blunt: 35f), 6f, 10f);
        iron.GetComponent<ItemDrop>().m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedClub;
        var stag = Weapon("SledgeStagbreaker", "$item_sledgestagbreaker", Sledge(3f), Damage(blunt: 20f, pierce: 5f), 3f, 8f);
        stag.GetComponent<ItemDrop>().m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedClub;
        foreach (var sledge in new[] { iron, stag })
        {
            sledge.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Clubs;
        }
    }

    // a two-handed weapon: ItemDrop with its data, and an "attach" child with the mesh, renderer and collider
    private static GameObject Weapon(string name, string token, (Attack Primary, Attack Secondary) attacks,
        HitData.DamageTypes damage, float perLevel, float blockPower)
    {
        var go = Prefab(name, true);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        var drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        shared.m_animationState = ItemDrop.ItemData.AnimationState.Greatsword;
        shared.m_skillType = Skills.SkillType.Swords;
        shared.m_damages = damage;
        shared.m_damagesPerLevel = Scaled(damage, perLevel / Mathf.Max(1f, damage.GetTotalDamage()));
        shared.m_blockPower = blockPower;
        shared.m_blockPowerPerLevel = 0f;
        shared.m_deflectionForce = 40f;
        shared.m_timedBlockBonus = 2f;
        shared.m_attackForce = 60f;
        shared.m_attack = attacks.Primary;
        shared.m_secondaryAttack = attacks.Secondary;
        shared.m_hitEffect = Effects("vfx_HitSparks", "sfx_sword_hit");
        shared.m_blockEffect = Effects("sfx_metal_blocked", "vfx_HitSparks");
        var attach = Child(go, "attach");
        attach.AddComponent<MeshFilter>().sharedMesh = s_bladeMesh;
        attach.AddComponent<MeshRenderer>().sharedMaterial = s_material;
        var box = attach.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.7f, 0f);
        box.size = new Vector3(0.06f, 1.4f, 0.02f);
        return go;
    }

    private static (Attack, Attack) Greatsword()
    {
        var primary = new Attack
        {
            m_attackAnimation = "greatsword", m_attackChainLevels = 3, m_attackStamina = 18f, m_attackRange = 2.8f,
            m_attackHeight = 1.2f, m_attackAngle = 120f, m_attackType = Attack.AttackType.Horizontal
        };
        var secondary = new Attack
        {
            m_attackAnimation = "greatsword_secondary", m_attackStamina = 30f, m_damageMultiplier = 3f, m_attackRange = 3f,
            m_attackHeight = 1.2f, m_attackAngle = 60f, m_attackType = Attack.AttackType.Vertical
        };
        return (primary, secondary);
    }

    private static (Attack, Attack) Sledge(float range)
    {
        var primary = new Attack
        {
            m_attackAnimation = "swing_sledge", m_attackStamina = 25f, m_attackRange = range, m_attackHeight = 1f,
            m_attackAngle = 360f, m_attackType = Attack.AttackType.Area
        };
        return (primary, new Attack());
    }

    private static HitData.DamageTypes Damage(float slash = 0f, float blunt = 0f, float pierce = 0f, float lightning = 0f, float frost = 0f) =>
        new HitData.DamageTypes { m_slash = slash, m_blunt = blunt, m_pierce = pierce, m_lightning = lightning, m_frost = frost };

    private static HitData.DamageTypes Scaled(HitData.DamageTypes damage, float factor)
    {
        var scaled = damage;
        scaled.Modify(factor);
        return scaled;
    }

    private static EffectList Effects(params string[] prefabs)
    {
        var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[prefabs.Length] };
        for (var i = 0; i < prefabs.Length; i++)
        {
            list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab(prefabs[i]) };
        }
        return list;
    }

    // the swing trail, with the material the mod copies for its own trails
    private static void Trail(GameObject attach)
    {
        var trail = Child(attach, "trail").AddComponent<MeleeWeaponTrail>();
        var material = new Material(Shader.Find("Particles/Additive")) { name = "trail_mat" };
        typeof(MeleeWeaponTrail).GetField("_material", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(trail, material);
    }

    // the sword's lightning: VFX with Lightning (particles with a trail material), Sparcs and a Point light
    private static void LightningFx(GameObject parent)
    {
        var vfx = Child(parent, "VFX");
        vfx.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Additive")) { name = "lightning_glow" };
        var lightning = Particles(Child(vfx, "Lightning"));
        lightning.GetComponent<ParticleSystemRenderer>().trailMaterial = new Material(Shader.Find("Particles/Additive")) { name = "lightning_trail" };
        Particles(Child(vfx, "Sparcs"));
        Child(vfx, "Point light").AddComponent<Light>();
    }

    private static void Item(string name)
    {
        var go = Prefab(name, true);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_animationState = ItemDrop.ItemData.AnimationState.Unarmed;
        shared.m_skillType = Skills.SkillType.None;
        shared.m_maxQuality = 1;
        shared.m_useDurability = false;
    }

    private static void Station(string name, string token)
    {
        var go = Prefab(name, false);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        go.AddComponent<CraftingStation>().m_name = token;
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
    }

    // the fallen log and the stump trees leave
    private static void TreeParts()
    {
        var log = Prefab("Beech_log", false);
        log.AddComponent<TreeLog>().m_health = 60f;
        Capsule(log, 0.3f, 6f, 2);
        var stub = Prefab("Beech_Stub", false);
        stub.AddComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
        Capsule(stub, 0.35f, 0.8f, 1);
    }

    // a sound prefab: an AudioSource on the SFX mixer group and a ZSFX with one clip
    private static GameObject Sound(string prefab, string clip) => Sound(Prefab(prefab, false), clip);

    private static GameObject Sound(GameObject go, string clip)
    {
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.outputAudioMixerGroup = s_sfxGroup;
        source.spatialBlend = 1f;
        var sfx = go.AddComponent<ZSFX>();
        sfx.m_audioClips = Array.ConvertAll(clip.Split(','), name => AudioClip.Create(name, 44100, 1, 44100, false));
        sfx.m_minPitch = 0.9f;
        sfx.m_maxPitch = 1.1f;
        return go;
    }

    private static GameObject Particles(string prefab) => Particles(Prefab(prefab, false));

    private static GameObject Particles(GameObject go)
    {
        go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>();
        return go;
    }

    // the animator states of the player's attacks, each clip with its hit, chain and stop events
    private static RuntimeAnimatorController PlayerController()
    {
        // Unity's RuntimeAnimatorController has no AddState and cannot be given states from
        // script. Here each state is added by name with its clip, and attack names are also
        // recorded in s_states so that AttackStates adds only the triggers still missing.
        var controller = new RuntimeAnimatorController { name = "player" };
        s_states.Clear();
        s_states.UnionWith(new[] { "greatsword0", "greatsword1", "greatsword2", "greatsword_secondary", "swing_sledge", "shovel0", "shovel1", "shovel2" });
        controller.AddState("greatsword0", Clip("Greatsword BaseAttack (1)", 1.2f, 0.62f, 0.8f));
        controller.AddState("greatsword1", Clip("Greatsword BaseAttack (2)", 1.1f, 0.5f, 0.7f));
        controller.AddState("greatsword2", Clip("Greatsword BaseAttack (3)", 1.3f, 0.64f, 0.85f));
        controller.AddState("greatsword_secondary", Clip("Greatsword Secondary Attack", 2f, 1.33f, 0f));
        controller.AddState("swing_sledge", Clip("Sledge-Attack1", 2f, 1.33f, 0f));
        controller.AddState("shovel0", Clip("Shovel Attack (1)", 0.8f, 0.301f, 0.5f));
        controller.AddState("shovel1", Clip("Shovel Attack (2)", 0.8f, 0.314f, 0.5f));
        controller.AddState("shovel2", Clip("Shovel Attack (3)", 1f, 0.34f, 0f));
        controller.AddState("idle", new AnimationClip { name = "Greatsword Idle", length = 2f, isLooping = true }, "", 0, true);
        controller.AddState("run", new AnimationClip { name = "Run New Greatsword", length = 0.8f, isLooping = true }, "", 0, true);
        controller.AddState("stagger", new AnimationClip { name = "Stagger", length = 1f }, "stagger", 0, false);
        controller.AddState("dodge", new AnimationClip { name = "Dodge", length = 0.7f }, "dodge", 0, false);
        controller.AddState("equip_hip", new AnimationClip { name = "Equip Hip", length = 0.5f }, "equip", 1, false);
        return controller;
    }

    // a plain state for every attack trigger of the items in ObjectDB the controller does not have yet
    private static void AttackStates()
    {
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            var shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
            foreach (var attack in shared != null ? new[] { shared.m_attack, shared.m_secondaryAttack } : new Attack[0])
            {
                if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
                {
                    continue;
                }
                var count = Mathf.Max(attack.m_attackChainLevels, attack.m_attackRandomAnimations);
                for (var i = -1; i < count; i++)
                {
                    var trigger = i < 0 ? attack.m_attackAnimation : attack.m_attackAnimation + i;
                    if (s_states.Add(trigger))
                    {
                        s_playerController.AddState(trigger, Clip(trigger, 1f, 0.45f, 0.7f));
                    }
                }
            }
        }
    }

    // attack clips of those names for the asset bundles to yield (the embedded bundle is a blank placeholder)
    public static void AddBundleClips(params string[] names)
    {
        foreach (string name in names)
        {
            if (!AssetBundle.StandInAssets.Exists(a => a.name == name))
            {
                AssetBundle.StandInAssets.Add(Clip(name, 1.2f, 0.55f, 0.8f));
            }
        }
    }

    private static AnimationClip Clip(string name, float length, float hit, float chain)
    {
        // Unity's AnimationClip.length is read-only and comes from the clip's curves. Here it is
        // set directly, and the events are timed against it; for example, Clip("x", 1.2f, 0.55f,
        // 0.8f) gets OnAttackTrigger at 0.55 s, Chain at 0.8 s and Stop at 1.15 s.
        var clip = new AnimationClip { name = name, length = length };
        clip.AddEvent(new AnimationEvent { time = hit, functionName = "OnAttackTrigger" });
        if (chain > 0f)
        {
            clip.AddEvent(new AnimationEvent { time = chain, functionName = "Chain" });
        }
        clip.AddEvent(new AnimationEvent { time = length - 0.05f, functionName = "Stop" });
        return clip;
    }

    // ---- pieces ----

    // a prefab under the inactive holder, registered with ZNetScene (and ObjectDB for items)
    private static GameObject Prefab(string name, bool item)
    {
        var go = Child(s_prefabs, name);
        ZNetScene.instance.m_prefabs.Add(go);
        if (item)
        {
            ObjectDB.instance.m_items.Add(go);
        }
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static Transform Find(Transform root, string name)
    {
        if (root.name == name)
        {
            return root;
        }
        foreach (Transform child in root)
        {
            var found = Find(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    // an inactive object on the character layer with a network view, a rigidbody and a standing capsule
    private static GameObject Body(string name, Vector3 at, float radius, float height)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        Capsule(go, radius, height, 1);
        return go;
    }

    private static void Capsule(GameObject go, float radius, float height, int direction)
    {
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.direction = direction;
        capsule.center = direction == 1 ? new Vector3(0f, height * 0.5f, 0f) : Vector3.zero;
    }

    private static void AddGround()
    {
        var ground = new GameObject("Terrain", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        var box = ground.GetComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(2000f, 1f, 2000f);
    }

    // a box of that size around center
    private static Mesh BoxMesh(Vector3 size, Vector3 center)
    {
        var h = size * 0.5f;
        var mesh = new Mesh { name = "blade" };
        var vertices = new Vector3[8];
        for (var i = 0; i < 8; i++)
        {
            vertices[i] = center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        }
        mesh.vertices = vertices;
        mesh.triangles = new[]
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
