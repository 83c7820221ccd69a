/*
 * Prints, for the print command, the state a player could observe, one console line per aspect.
 * Print shows the spyglass recipe, the item's icon and stats, and a line for each remote player.
 * It then hands the local player to Local, which covers the held item, camera, view, body,
 * controls, the lens overlay through Lens, the right-arm IK and the shared magnification. Print is
 * called from Host.Run, so a NullReferenceException from a missing component is reported there
 * instead of stopping the host.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    // What a player would see, one line a thing, for the print command.
    public static class Report
    {
        /// <summary>
        /// Hashed key of the float that each player's ZDO carries. Both the remote lines and the
        /// local line read it.
        /// </summary>
        private static readonly int UpKey = "melvorio_spyglass_up".GetStableHashCode();

        /// <summary>
        /// Two decimals in the invariant culture, so 1.5 prints "1.50".
        /// </summary>
        private static string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        public static void Print(Host host)
        {
            Recipe();
            // Null when there is no ObjectDB or the prefab is not registered. The icon and item
            // lines are then skipped.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("nick_spyglass") : null;
            if (prefab != null)
            {
                var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Uses only the first icon. A sprite whose texture is not a Texture2D prints
                // "icon: none".
                var icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0].texture as Texture2D : null;
                // A pixel counts as painted when its alpha is above zero.
                var painted = icon != null ? icon.GetPixels32().Where(p => p.a > 0).ToList() : null;
                Console.WriteLine(icon == null ? "icon: none" : "icon: " + icon.width + "x" + icon.height + ", " + painted.Count
                    + " pixels painted in " + string.Join(" ", painted.Select(p => "#" + p.r.ToString("x2") + p.g.ToString("x2") + p.b.ToString("x2")).Distinct()));
                Console.WriteLine("item: max durability " + F(shared.m_maxDurability) + ", blunt damage " + F(shared.m_damages.m_blunt));
            }

            var player = host.World.Player;
            // Every player except the local one. Each must have an Animator and a ZNetView, or the
            // line throws.
            foreach (var other in Player.GetAllPlayers().Where(p => p != player))
            {
                var animator = other.GetComponentInChildren<Animator>();
                var item = other.GetCurrentWeapon();
                Console.WriteLine("remote: " + other.m_playerName + " at " + other.transform.position + " holding "
                    + (item != null ? Localization.instance.Localize(item.m_shared.m_name) : "nothing")
                    + ", shared magnification " + F(other.GetComponent<ZNetView>().GetZDO().GetFloat(UpKey))
                    + ", arm IK weight " + F(animator.GetIKPositionWeight(AvatarIKGoal.RightHand))
                    + ", elbow " + F(animator.GetIKHintPositionWeight(AvatarIKHint.RightElbow)));
            }
            // The local section is printed only when the world has a player.
            if (player != null)
            {
                Local(player);
            }
        }

        private static void Recipe()
        {
            var recipe = ObjectDB.instance != null ? ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.name == "Recipe_nick_spyglass") : null;
            if (recipe == null)
            {
                Console.WriteLine("recipe: none");
                return;
            }
            // Each resource prints as "prefab amount", for example "Wood 4", followed by the
            // station, its minimum level, and whether the recipe is enabled.
            Console.WriteLine("recipe: " + recipe.name + " costs "
                + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount))
                + " at " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "no station")
                + " level " + recipe.m_minStationLevel + (recipe.m_enabled ? ", enabled" : ", turned off"));
        }

        private static void Local(Player player)
        {
            var item = player.GetCurrentWeapon();
            Console.WriteLine("held: " + (item == null ? "nothing" : Localization.instance.Localize(item.m_shared.m_name)
                + " (" + Utils.GetPrefabName(item.m_dropPrefab) + "), durability " + F(item.m_durability) + "/" + F(item.GetMaxDurability())));

            var camera = GameCamera.instance;
            var eyes = player.m_eye.position;
            var place = camera.transform.position;
            Console.WriteLine("camera: fov " + F(camera.GetComponent<Camera>().fieldOfView) + " (sky " + F(camera.m_skyCamera.fieldOfView)
                + ") at " + place + ", " + (Vector3.Distance(place, eyes) < 0.3f ? "at the eyes" : "behind the player")
                + ", looking " + camera.transform.forward);
            Console.WriteLine("view: fog " + RenderSettings.fogDensity.ToString("0.0000", CultureInfo.InvariantCulture)
                + ", LOD bias " + F(QualitySettings.lodBias));
            // The true argument includes renderers on inactive objects. The body counts as shown
            // if any one of them is enabled.
            var body = player.GetVisual().GetComponentsInChildren<Renderer>(true);
            Console.WriteLine("body: " + (body.Any(r => r.enabled) ? "shown" : "hidden"));
            Console.WriteLine("controls: attack " + player.m_attackInput + ", secondary " + player.m_secondaryAttackInput
                + ", block " + player.m_blockInput + ", run " + player.m_runInput);
            Lens();

            var animator = player.GetComponentInChildren<Animator>();
            // IK goal and hint positions are printed relative to the head bone, so they read the
            // same wherever the player stands.
            var head = animator.GetBoneTransform(HumanBodyBones.Head).position;
            Console.WriteLine("right hand: IK goal " + (animator.GetIKPosition(AvatarIKGoal.RightHand) - head) + " from the head, weight "
                + F(animator.GetIKPositionWeight(AvatarIKGoal.RightHand)) + "; elbow hint " + (animator.GetIKHintPosition(AvatarIKHint.RightElbow) - head)
                + ", weight " + F(animator.GetIKHintPositionWeight(AvatarIKHint.RightElbow)) + "; look-at " + F(animator.lookAtWeight));
            Console.WriteLine("shared magnification: " + F(player.GetComponent<ZNetView>().GetZDO().GetFloat(UpKey)));
        }

        private static void Lens()
        {
            // The search is unsorted, so if several canvases share the name, any one of them may
            // be the one reported.
            var canvas = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == "jdoe_spyglass_lens");
            if (canvas == null)
            {
                Console.WriteLine("lens: not shown");
                return;
            }
            // Only child RawImages are listed; any RawImage on the canvas object itself is left
            // out.
            var layers = canvas.GetComponentsInChildren<RawImage>().Where(i => i.gameObject != canvas.gameObject).ToList();
            Console.WriteLine("lens: shown, alpha " + F(canvas.GetComponent<CanvasGroup>().alpha) + ", layers "
                + string.Join(" ", layers.Select(i => i.name + (i.name == "haze" ? "(" + F(i.color.a) + ")"
                    : i.name == "dust" || i.name == "crack" ? "(" + ((Texture2D)i.texture).GetPixels32().Count(p => p.a > 0) + ")" : ""))));
        }
    }
}
