/*
 * Builds the vanilla world in a fixed order. For a dedicated server it first reports a Null
 * graphics device. It then runs the plug-in loader and creates an inactive holder object whose
 * children serve as templates: the items, the crafting stations, the sound effects and a player.
 * Next the network starts as server, client or neither, and the scene and object database are
 * woken with those templates. A server stops there. A player's machine goes on to build the land,
 * the fog, a few props, the cameras, and finally the local player copied from the Player template.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    // The vanilla world the mod expects, as Valheim would load it: the prefabs it looks up, the
    // network, scene and object database waking with them, and on a player's machine the local
    // player, the cameras, the weather and the land.
    public sealed class World
    {
        /// <summary>
        /// Parent of every template made by Under; it is kept inactive.
        /// </summary>
        public GameObject Prefabs;
        public GameObject Net;
        public GameObject Scene;
        /// <summary>
        /// These remain null on a dedicated server, which returns before they are set.
        /// </summary>
        public Player Player;
        public GameObject Chair;
        public GameObject Ship;
        public GameObject Bed;

        // The land: hills rising to the north and east, the sea to the south (below the water
        // level at 30).
        public static float Height(float x, float z) => 32f + 0.02f * z + 3f * Mathf.Sin(0.04f * x);

        public World(Options options, Action loadPlugin)
        {
            if (options.Server)
            {
                // This is set before loadPlugin, so the plug-in already sees the Null device when
                // it loads.
                SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            }

            // BepInEx loads the plug-ins before the game loads a world.
            loadPlugin();

            Prefabs = new GameObject("prefabs");
            // Children created under this object through Under are inactive in the hierarchy, so
            // the templates stay out of the running scene.
            Prefabs.SetActive(false);
            // The item templates go both into the scene's prefab list and into the object
            // database.
            var items = new List<GameObject>
            {
                Club(),
                Item("FineWood", "$item_finewood", new Color(0.72f, 0.55f, 0.34f)),
                Item("Bronze", "$item_bronze", new Color(0.80f, 0.50f, 0.20f)),
                Item("Resin", "$item_resin", new Color(0.85f, 0.60f, 0.10f)),
                Item("Wood", "$item_wood", new Color(0.50f, 0.35f, 0.20f)),
            };
            var prefabs = new List<GameObject>(items)
            {
                Station("forge", "$piece_forge"),
                Station("piece_workbench", "$piece_workbench"),
                Sfx("sfx_grapplinghook_reload"),
                Sfx("sfx_equip_start"),
                Sfx("sfx_pickable_pick"),
                Sfx("sfx_equip"),
                PlayerPrefab(),
            };

            Net = new GameObject("_NetScene");
            Net.AddComponent<ZNet>();
            if (options.Server)
            {
                // When neither --server nor --connect is given, no network is started and the
                // world runs offline.
                ZNet.instance.StartServer(options.Port, options.Admins);
            }
            else if (options.Connect)
            {
                ZNet.instance.StartClient(options.Port, options.Id);
            }

            // Scene and object database wake with their lists filled, as the game's own do.
            Scene = new GameObject("_GameMain");
            Scene.SetActive(false);
            Scene.AddComponent<ZNetScene>().m_prefabs = prefabs;
            // The object database gets its own copy of the list, so later changes to prefabs do
            // not reach it.
            Scene.AddComponent<ObjectDB>().m_items = new List<GameObject>(items);
            Scene.AddComponent<Chat>();
            Scene.SetActive(true);

            if (options.Server)
            {
                // A server builds no land, props, cameras or local player.
                return;
            }

            var land = new GameObject("_Zone").AddComponent<ZoneSystem>();
            land.m_waterLevel = 30f;
            land.m_heightAt = Height;
            new GameObject("_Environment").AddComponent<EnvMan>().m_fogDensity = 0.01f;

            // A stone house to the north to look at.
            var house = GameObject.CreatePrimitive(PrimitiveType.Cube);
            house.name = "house";
            house.layer = LayerMask.NameToLayer("piece");
            // Height(0, 40) = 32 + 0.8 + 3·sin 0 = 32.8, and raising the centre by 4 (half the
            // cube's height of 8) sets its base on that ground.
            house.transform.position = new Vector3(0f, Height(0f, 40f) + 4f, 40f);
            house.transform.localScale = new Vector3(10f, 8f, 10f);

            // Somewhere to sit east of the player, a ship out at sea, a bed to the west.
            Chair = new GameObject("chair", typeof(Chair));
            // Height(20, 0) = 32 + 3·sin 0.8 ≈ 34.15.
            Chair.transform.position = new Vector3(20f, Height(20f, 0f), 0f);
            Ship = new GameObject("karve", typeof(ShipControlls));
            // At z = -150 the land is at 32 - 3 = 29, below the water level of 30, so the ship
            // floats half a metre above the sea.
            Ship.transform.position = new Vector3(0f, 30.5f, -150f);
            Bed = new GameObject("bed", typeof(Bed));
            // Height(-10, 0) = 32 + 3·sin(-0.4) ≈ 30.83.
            Bed.transform.position = new Vector3(-10f, Height(-10f, 0f), 0f);

            var sky = new GameObject("SkyCamera").AddComponent<Camera>();
            // The MainCamera tag is what Unity's Camera.main looks for.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            // GameCamera copies its field of view to this sky camera every frame.
            camera.AddComponent<GameCamera>().m_skyCamera = sky;

            // Looks up the template by name in ZNetScene, so this must come after the scene has
            // been activated above.
            var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"));
            player.name = "Player";
            player.transform.position = new Vector3(0f, Height(0f, 0f), 0f);
            player.SetActive(true);
            Player = player.GetComponent<Player>();
            Player.m_playerName = options.Id;
            // GameCamera follows this player's eye, and Player.Update reads input only for this
            // player.
            Player.m_localPlayer = Player;
        }

        private GameObject Club()
        {
            // The club's layout is club/attach/club (a cylinder mesh) plus attach/collider.
            // VisEquipment copies only the attach child into the hand.
            var club = Under("Club");
            var drop = club.AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_club";
            shared.m_useDurability = true;
            shared.m_maxDurability = 100f;
            shared.m_damages.m_blunt = 12f;
            shared.m_attackForce = 50f;
            shared.m_itemStandOffsets = new List<ItemStand.OrientationSettings>
            {
                new ItemStand.OrientationSettings { m_orientations = ItemStand.Orientation.Horizontal, m_position = new Vector3(0f, 0.05f, -0.2f), m_rotation = new Vector3(90f, 0f, 0f), m_scale = Vector3.one },
                new ItemStand.OrientationSettings { m_orientations = ItemStand.Orientation.Wall, m_position = new Vector3(0f, 0f, 0.1f), m_rotation = new Vector3(0f, 90f, 0f), m_scale = Vector3.one },
            };
            // The club starts at full durability, matching m_maxDurability.
            drop.m_itemData.m_durability = 100f;

            var attach = new GameObject("attach");
            attach.transform.SetParent(club.transform, false);
            var mesh = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            mesh.name = "club";
            mesh.transform.SetParent(attach.transform, false);
            // The cylinder's built-in collider is removed at once, leaving the box below as the
            // club's only collider.
            Object.DestroyImmediate(mesh.GetComponent<Collider>());
            var collider = new GameObject("collider", typeof(BoxCollider));
            collider.transform.SetParent(attach.transform, false);
            // The box collider is 0.8 long along local z with its centre 0.3 forward, so it spans
            // -0.1 to 0.7 from the attach point.
            collider.transform.localPosition = new Vector3(0f, 0f, 0.3f);
            collider.GetComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.8f);
            return club;
        }

        private GameObject Item(string name, string token, Color color)
        {
            var item = Under(name);
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = token;
            var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            model.name = "model";
            model.transform.SetParent(item.transform, false);
            // Each item gets its own material, named after the item and tinted in its colour.
            model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name, color = color };
            return item;
        }

        private GameObject Station(string name, string token)
        {
            var station = Under(name);
            station.AddComponent<CraftingStation>().m_name = token;
            return station;
        }

        private GameObject Sfx(string name)
        {
            var sfx = Under(name).AddComponent<ZSFX>();
            // These set the pitch range to 0.95–1.05 and the volume range to 0.8–1.
            sfx.m_minPitch = 0.95f;
            sfx.m_maxPitch = 1.05f;
            sfx.m_minVol = 0.8f;
            sfx.m_maxVol = 1f;
            return sfx.gameObject;
        }

        // A humanoid: a body with a skeleton (hips up to the head, the right arm), the eyes, and a
        // hand that holds what the player wields.
        private GameObject PlayerPrefab()
        {
            var root = Under("Player");
            root.layer = LayerMask.NameToLayer("character");
            // Character.Awake looks this ZNetView up on the same object.
            root.AddComponent<ZNetView>();
            var vis = root.AddComponent<VisEquipment>();
            root.AddComponent<Player>();

            // Character.GetVisual finds this child by the name "Visual".
            var visual = new GameObject("Visual");
            visual.transform.SetParent(root.transform, false);
            var animator = visual.AddComponent<Animator>();
            var body = new GameObject("body", typeof(SkinnedMeshRenderer));
            body.transform.SetParent(visual.transform, false);

            // Creates a bone named after the HumanBodyBones value, places it at the given local
            // offset under its parent, and records it on the animator as that bone.
            Transform Bone(HumanBodyBones bone, Transform parent, Vector3 at)
            {
                var t = new GameObject(bone.ToString()).transform;
                t.SetParent(parent, false);
                t.localPosition = at;
                animator.SetBoneTransform(bone, t);
                return t;
            }

            var hips = Bone(HumanBodyBones.Hips, visual.transform, new Vector3(0f, 1f, 0f));
            var spine = Bone(HumanBodyBones.Spine, hips, new Vector3(0f, 0.1f, 0f));
            var chest = Bone(HumanBodyBones.Chest, spine, new Vector3(0f, 0.15f, 0f));
            var upper = Bone(HumanBodyBones.UpperChest, chest, new Vector3(0f, 0.15f, 0f));
            var neck = Bone(HumanBodyBones.Neck, upper, new Vector3(0f, 0.15f, 0f));
            // With no rotation or scale anywhere, the offsets add up: hips 1.0, spine 1.1, chest
            // 1.25, upper chest 1.4, neck 1.55, head 1.65 above Visual.
            var head = Bone(HumanBodyBones.Head, neck, new Vector3(0f, 0.1f, 0f));
            var shoulder = Bone(HumanBodyBones.RightShoulder, upper, new Vector3(0.08f, 0.1f, 0f));
            var arm = Bone(HumanBodyBones.RightUpperArm, shoulder, new Vector3(0.1f, 0f, 0f));
            var forearm = Bone(HumanBodyBones.RightLowerArm, arm, new Vector3(0f, -0.28f, 0f));
            // The hand ends up at (0.18, 0.97, 0): shoulder (0.08, 1.5), upper arm (0.18, 1.5),
            // forearm (0.18, 1.22). SetRightItem places wielded items here.
            vis.m_rightHand = Bone(HumanBodyBones.RightHand, forearm, new Vector3(0f, -0.25f, 0f));
            // Added after the bones; on Awake it takes the Animator from Visual and the Character
            // and VisEquipment from the root.
            visual.AddComponent<CharacterAnimEvent>();

            var eye = new GameObject("EyePos").transform;
            eye.SetParent(head, false);
            // This puts the eye at 1.75 up and 0.1 forward of Visual. GameCamera uses it to place
            // itself, and Player.Update uses it to aim the look.
            eye.localPosition = new Vector3(0f, 0.1f, 0.1f);
            root.GetComponent<Player>().m_eye = eye;
            return root;
        }

        private GameObject Under(string name)
        {
            var go = new GameObject(name);
            // With worldPositionStays false, each template keeps its local position at the
            // holder's origin.
            go.transform.SetParent(Prefabs.transform, false);
            return go;
        }
    }
}
