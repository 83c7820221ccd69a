/*
 * Builds a spyglass item by cloning the game's Club prefab, zeroing its weapon stats, replacing
 * its mesh with cylinder primitives and giving it a forge recipe. Harmony postfixes on
 * ZNetScene.Awake, ObjectDB.Awake and ObjectDB.CopyOtherDB each call Register through Guarded. The
 * first call that has a scene builds Prefab, and later calls reuse it. Static fields hold the
 * built prefab, its recipe and its item-stand entries so that setting changes can be applied
 * afterwards. Forget clears the prefab, recipe and stand entries, so the next Register builds
 * again.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Spyglass
{
    internal static class SpyglassItem
    {
        public const string PrefabName = "nick_spyglass";
        public const string ItemName = "$nick_spyglass";

        /// <summary>
        /// These are model-space lengths; ApplyStandSettings multiplies them by ModelScale to get
        /// stand positions, and ModelLength is also where the lip segment ends.
        /// </summary>
        private const float ModelScale = 1.25f;
        private const float ModelLength = 0.52f;
        private const float GripAt = 0.2f;
        private const float TableCentre = 0.28f;
        private const float WallRaise = 0.2f;
        private const float TableRaise = 0.03f;
        private const float ClubCentre = 0.16f;
        private const float SheathCentre = 0.16f;

        internal static GameObject Prefab;

        private static Recipe _recipe;
        /// <summary>
        /// Both entries are objects inside the prefab's m_itemStandOffsets list, so
        /// ApplyStandSettings changes the stand placement in place through them.
        /// </summary>
        private static ItemStand.OrientationSettings _tableEntry;
        private static ItemStand.OrientationSettings _wallEntry;
        /// <summary>
        /// The club's original table position, kept so that each ApplyStandSettings call starts
        /// from the same base instead of adding to its last result.
        /// </summary>
        private static Vector3 _tableBase;
        private static float _attachZ;

        public static void Register(ZNetScene scene, ObjectDB db)
        {
            // Either argument may be null; the scene falls back to ZNetScene.instance, and the
            // recipe part below needs both a scene and a database.
            if (scene == null && db == null) return;
            scene = scene != null ? scene : ZNetScene.instance;
            if (Prefab == null && scene != null) Prefab = Build(scene);
            if (Prefab == null) return;

            ItemReload.Replace(scene, db, Prefab);
            Content.ItemExtras(new GameObject[] { Prefab }, db);
            if (db == null || scene == null) return;

            GameObject forgePrefab = scene.GetPrefab("forge");
            CraftingStation forge = forgePrefab != null ? forgePrefab.GetComponent<CraftingStation>() : null;
            // The parsed default cost text of Plugin.Cost is passed together with the configured
            // value, and the crafting station is null when no forge prefab is found.
            _recipe = Content.Recipe(Prefab, forge, 1, 1, Costs.Parse((string)Plugin.Cost.DefaultValue, null, true), Plugin.Cost.Value, Plugin.Log, null, false, null, db);
            ApplyRecipeSettings();
            Plugin.Synced.NeedsServer(_recipe);
        }

        public static void ApplyRecipeSettings()
        {
            // Returns until Register has made a recipe, so settings changed earlier take effect
            // only when Register calls this.
            if (_recipe == null) return;
            Costs.Apply(_recipe, Plugin.Cost.Value, Plugin.Log);
            Costs.ApplyStation(_recipe, Plugin.Station.Value, Plugin.Log);
        }

        public static void ApplyDurability()
        {
            // Only the shared maximum is changed; no item's current m_durability is touched here.
            ItemDrop drop = Prefab != null ? Prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            drop.m_itemData.m_shared.m_maxDurability = Plugin.MaxDurability.Value;
        }

        /// <summary>
        /// _tableBase and _attachZ are left as they are, because CentreOnStand writes them again
        /// when Build next runs.
        /// </summary>
        public static void Forget()
        {
            Prefab = null;
            _recipe = null;
            _wallEntry = null;
            _tableEntry = null;
        }

        /// <summary>
        /// Logs the whole exception instead of throwing it into the game's Awake or CopyOtherDB
        /// that called the postfix.
        /// </summary>
        private static void Guarded(System.Action register)
        {
            try { register(); }
            catch (System.Exception error) { Plugin.Log.LogError("Registering the spyglass failed: " + error); }
        }

        private static GameObject Build(ZNetScene scene)
        {
            GameObject club = scene.GetPrefab("Club");
            if (club == null)
            {
                Plugin.Log.LogWarning("No Club prefab to copy: the spyglass can't be made");
                return null;
            }

            // The clone is made under an inactive holder, so it stays inactive in the scene while
            // keeping its own active flag, and DontDestroyOnLoad keeps it across scene loads.
            GameObject holder = new GameObject("nick_spyglass_holder");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            GameObject go = Object.Instantiate(club, holder.transform);
            go.name = PrefabName;

            ItemDrop drop = go.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = ItemName;
            shared.m_description = "$nick_spyglass_desc";
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 1f;
            shared.m_value = 0;
            // Every drain rate is zero and durability does not grow with quality, and current
            // durability starts at the configured maximum.
            shared.m_useDurability = true;
            shared.m_canBeReparied = true;
            shared.m_maxDurability = Plugin.MaxDurability.Value;
            shared.m_durabilityPerLevel = 0f;
            shared.m_durabilityDrain = 0f;
            shared.m_useDurabilityDrain = 0f;
            drop.m_itemData.m_durability = shared.m_maxDurability;
            // All damage, block and force values inherited from the club are cleared.
            shared.m_damages = default(HitData.DamageTypes);
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_blockPower = 0f;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_deflectionForce = 0f;
            shared.m_attackForce = 0f;
            shared.m_backstabBonus = 1f;
            shared.m_movementModifier = 0f;
            shared.m_equipStatusEffect = null;
            shared.m_variants = 0;
            // Points drops at the clone instead of the club, so a dropped item spawns as a
            // spyglass.
            drop.m_itemData.m_dropPrefab = go;

            // A failure in the model or the icon is logged, but the item is still returned and
            // registered; the icon is made after the model is rebuilt.
            try { DressModel(go, scene); }
            catch (System.Exception error) { Plugin.Log.LogWarning("Could not build the spyglass model: " + error); }
            try { Icon.MakeItem(go); }
            catch (System.Exception error) { Plugin.Log.LogWarning("Could not draw the spyglass icon: " + error.Message); }

            CentreOnStand(go);
            return go;
        }

        private static void CentreOnStand(GameObject go)
        {
            // The attach rotation is reset, and its z offset is kept so that the table position
            // can subtract it.
            Transform attachT = go.transform.Find("attach");
            if (attachT != null) attachT.localRotation = Quaternion.identity;
            _attachZ = attachT != null ? attachT.localPosition.z : 0f;

            ItemDrop drop = go.GetComponent<ItemDrop>();
            List<ItemStand.OrientationSettings> standOffsets = drop != null ? drop.m_itemData.m_shared.m_itemStandOffsets : null;
            if (standOffsets == null) return;

            _tableEntry = null;
            foreach (ItemStand.OrientationSettings o in standOffsets)
            {
                Plugin.Log.LogInfo(string.Format(
                    "Item stand offset (from the club): orientations {0}, position {1}, rotation {2}, scale {3}",
                    o.m_orientations, o.m_position, o.m_rotation, o.m_scale));
                // The wall flag is removed from every entry copied from the club. Entries left
                // with no orientation are dropped below, and one new wall-only entry replaces
                // them. If several entries still have orientations, the last one becomes
                // _tableEntry, with its x rotation zeroed.
                o.m_orientations &= ~ItemStand.Orientation.Wall;
                if (o.m_orientations != 0)
                {
                    o.m_rotation = new Vector3(0f, o.m_rotation.y, o.m_rotation.z);
                    _tableEntry = o;
                    _tableBase = o.m_position;
                }
            }
            standOffsets.RemoveAll((ItemStand.OrientationSettings o) => o.m_orientations == 0);
            _wallEntry = new ItemStand.OrientationSettings { m_orientations = ItemStand.Orientation.Wall };
            standOffsets.Add(_wallEntry);
            ApplyStandSettings();
        }

        private static void ApplyStandSettings()
        {
            // Worked example: grip = (0.2 - 0.26) * 1.25 = -0.075. The table z is 0.28 - 0.075 -
            // _attachZ, with y raised by 0.03, and the wall z is 0.16 + 0.075 + 0.2 = 0.435.
            float grip = (GripAt - ModelLength * 0.5f) * ModelScale;
            if (_tableEntry != null)
                _tableEntry.m_position = new Vector3(_tableBase.x, _tableBase.y + TableRaise, TableCentre + grip - _attachZ);
            if (_wallEntry != null)
                _wallEntry.m_position = new Vector3(0f, 0f, ClubCentre - grip + WallRaise);
        }

        private static void DressModel(GameObject go, ZNetScene scene)
        {
            // The club's visuals are removed at once instead of at the end of the frame, so the
            // new model and the icon drawn from it don't include them.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(r);
            foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(f);
            foreach (LODGroup lod in go.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lod);

            Transform attach = go.transform.Find("attach");
            if (attach == null)
            {
                attach = new GameObject("attach").transform;
                attach.SetParent(go.transform, false);
            }
            // Only the child named "collider" is kept, because FitCollider resizes it afterwards.
            for (int i = attach.childCount - 1; i >= 0; i--)
                if (attach.GetChild(i).name != "collider") Object.DestroyImmediate(attach.GetChild(i).gameObject);

            Material brass = MaterialOf(scene, "Bronze");
            Material wood = MaterialOf(scene, "FineWood") ?? MaterialOf(scene, "Wood");
            // Glass and leather are tinted copies of the brass and wood materials; the segments
            // below fall back to the untinted material when a tint is missing.
            Material glass = brass != null ? Tinted(brass, new Color(0.08f, 0.10f, 0.14f)) : null;
            Material leather = wood != null ? Tinted(wood, new Color(0.28f, 0.17f, 0.10f)) : null;

            FitCollider(attach);

            Transform model = new GameObject("model").transform;
            model.SetParent(attach, false);
            model.localScale = Vector3.one * ModelScale;
            // The -90 degree X turn maps the cylinders' +Y axis to -Z. The eyepiece end sits at z
            // 0.25, and the lens end at 0.25 - 0.52 * 1.25 = -0.4, which matches the bounds in
            // FitCollider.
            model.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            model.localPosition = new Vector3(0f, 0f, 0.25f);

            // The rings overlap the tubes next to them by 0.005 so that no gaps show. The lens
            // sticks 0.002 past the lip and is narrower than it.
            Segment(model, "eyepiece", 0.00f, 0.07f, 0.013f, leather ?? wood);
            Segment(model, "tube_small", 0.07f, 0.21f, 0.017f, brass);
            Segment(model, "ring_a", 0.205f, 0.225f, 0.0235f, leather ?? wood);
            Segment(model, "tube_mid", 0.22f, 0.36f, 0.022f, brass);
            Segment(model, "ring_b", 0.355f, 0.375f, 0.0285f, leather ?? wood);
            Segment(model, "tube_large", 0.37f, 0.5f, 0.027f, brass);
            Segment(model, "lip", 0.49f, ModelLength, 0.033f, brass);
            Segment(model, "lens", 0.519f, 0.522f, 0.028f, glass ?? brass);

            AddSheathed(attach, model);
        }

        private static void AddSheathed(Transform attach, Transform model)
        {
            // The copy takes the model as it is now, then loses its collider, turns 180 degrees
            // about Y, moves to z -0.165, and is left inactive as the first child.
            Transform back = Object.Instantiate(attach.gameObject, attach.parent).transform;
            back.name = "attach_back";
            back.SetSiblingIndex(0);
            for (int i = back.childCount - 1; i >= 0; i--)
                if (back.GetChild(i).name == "collider") Object.DestroyImmediate(back.GetChild(i).gameObject);

            Transform backModel = back.Find("model");
            if (backModel != null)
            {
                backModel.localRotation = Quaternion.Euler(0f, 180f, 0f) * model.localRotation;
                backModel.localPosition = new Vector3(0f, 0f, -0.165f);
            }

            back.gameObject.SetActive(false);
        }

        private static void FitCollider(Transform attach)
        {
            Transform collider = attach.Find("collider");
            BoxCollider box = collider != null ? collider.GetComponent<BoxCollider>() : null;
            if (box == null)
            {
                Plugin.Log.LogWarning("The club has no collision box to fit: the spyglass would fall through the ground");
                return;
            }
            collider.localPosition = Vector3.zero;
            collider.localRotation = Quaternion.identity;

            // The box runs from z -0.4 to 0.25: its length is 0.65 + 0.02 = 0.67 and its centre is
            // at z -0.075.
            float shaftBack = 0.25f;
            float lensFront = -0.4f;
            box.size = new Vector3(0.1f, 0.1f, shaftBack - lensFront + 0.02f);
            box.center = new Vector3(0f, 0f, (shaftBack + lensFront) * 0.5f);
        }

        private static void Segment(Transform parent, string name, float from, float to, float radius, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = name;
            // The primitive's own collider is removed so that only the fitted box collides.
            Collider old = go.GetComponent<Collider>();
            if (old != null) Object.DestroyImmediate(old);
            go.transform.SetParent(parent, false);
            // Unity's cylinder primitive is 2 units tall and 1 unit wide, so y scale is half the
            // length and x/z scale is twice the radius. For example, tube_small, from 0.07 to
            // 0.21, gets centre 0.14 and y scale 0.07.
            go.transform.localPosition = new Vector3(0f, (from + to) * 0.5f, 0f);
            go.transform.localScale = new Vector3(radius * 2f, (to - from) * 0.5f, radius * 2f);
            if (material != null) go.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        private static Material MaterialOf(ZNetScene scene, string itemPrefab)
        {
            GameObject item = scene.GetPrefab(itemPrefab);
            if (item == null) return null;
            // Takes the shared material of the first MeshRenderer under the item prefab, including
            // inactive ones, or null when the prefab or renderer is missing.
            MeshRenderer renderer = item.GetComponentInChildren<MeshRenderer>(true);
            return renderer != null ? renderer.sharedMaterial : null;
        }

        private static Material Tinted(Material source, Color color)
        {
            // Works on a copy so the source item's shared material is not changed; clearing the
            // texture lets the flat colour show.
            Material material = new Material(source);
            material.name = "nick_spyglass_" + color.GetHashCode();
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", null);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            return material;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            /// <summary>
            /// ObjectDB.instance may still be null here, in which case Register builds the prefab
            /// but makes no recipe yet.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                Guarded(() => Register(__instance, ObjectDB.instance));
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake
        {
            private static void Postfix(ObjectDB __instance)
            {
                // Runs both when the database wakes and after CopyOtherDB, so each database gets
                // the item and recipe added.
                Guarded(() => Register(ZNetScene.instance, __instance));
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDB_CopyOtherDB
        {
            private static void Postfix(ObjectDB __instance)
            {
                Guarded(() => Register(ZNetScene.instance, __instance));
            }
        }
    }
}
