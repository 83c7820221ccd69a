/*
 * Drives an in-process game through text commands and checks what it prints: raising and lowering
 * the spyglass with Block, stepping the magnification, pinging where the view points, lens wear
 * and repair, the arm pose and the sounds. Each test makes its own Game and runs commands in
 * order, so later steps depend on the state the earlier ones left behind. The `print` command
 * dumps the camera, view, body, lens, controls and hand state, and the asserts match those lines.
 * The `Number` helper pulls single values out of that dump for numeric comparisons.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Jobs 4, 5, 6, 7, 9 and 12: looking through the spyglass.
    public class LookTests
    {
        /// <summary>
        /// Finds the printed line that begins with `start` and parses the first capture group of
        /// `pattern`, using the invariant culture so the '.' decimal point parses on any locale.
        /// </summary>
        private static float Number(string printed, string start, string pattern) =>
            float.Parse(Regex.Match(Game.Line(printed, start), pattern).Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void Block_raises_the_spyglass_to_the_eye_and_letting_go_lowers_it()
        {
            using var game = new Game();
            // Before equipping, a held Attack still reaches the game, which gives a baseline for
            // the suppressed controls checked below.
            Assert.Contains("controls: attack True", game.Run("hold Attack", "frames 1", "print"));
            var printed = game.Run("equip", "hold Block", "frames 50", "print", "let Attack");
            Assert.Contains("camera: fov 18.10 (sky 18.10)", printed);
            Assert.Contains("at the eyes", printed);
            Assert.Contains("view: fog 0.0020, LOD bias 4.50", printed);
            Assert.Contains("body: hidden", printed);
            Assert.Contains("lens: shown, alpha 1.00, layers", printed);
            // While the glass is raised, held inputs read as released, so the Attack still held
            // from the first run reports False.
            Assert.Contains("controls: attack False, secondary False, block False", printed);
            // Raising must play the reload sound exactly once, not once per frame held.
            Assert.Single(Regex.Matches(printed, @"\[sound\] sfx_grapplinghook_reload"));

            printed = game.Run("let Block", "frames 50", "print");
            Assert.Contains("camera: fov 65.00 (sky 65.00)", printed);
            Assert.Contains("behind the player", printed);
            Assert.Contains("view: fog 0.0100, LOD bias 1.50", printed);
            Assert.Contains("body: shown", printed);
            Assert.Contains("lens: not shown", printed);
            Assert.Contains("[sound] sfx_equip_start", printed);

            // Placing, cutscenes and lying in bed keep the glass from being raised, so the field
            // of view stays at 65.
            foreach (var (state, off) in new[] { ("place on", "place off"), ("cutscene on", "cutscene off"), ("seat bed", "seat off") })
            {
                Assert.Contains("fov 65.00", game.Run(state, "hold Block", "frames 20", "print", "let Block", off, "frames 20"));
            }
            // Sitting in a chair or on a ship does not block it, so the zoomed 18.10 field of view
            // is expected there.
            foreach (var seat in new[] { "seat chair", "seat ship" })
            {
                Assert.Contains("fov 18.10", game.Run(seat, "hold Block", "frames 20", "print", "let Block", "seat off", "frames 20"));
            }
        }

        [Fact]
        public void The_wheel_and_bumpers_step_the_magnification_within_its_bounds()
        {
            using var game = new Game();
            game.Run("equip", "hold Block", "frames 20", "wheel 1");
            // While scoped, the wheel is taken from the game's input (0) while the raw delta still
            // reads 1.
            Assert.Equal((0f, 1f), (ZInput.GetMouseScrollWheel(), Input.mouseScrollDelta.y));
            var printed = game.Run("frames 10", "print");
            // The pick sound comes within the first 10 frames, but the magnification message only
            // appears after another 15 frames.
            Assert.Matches(@"\[sound\] sfx_pickable_pick pitch 1.00..1.11", printed);
            Assert.DoesNotContain("[message", printed);
            printed = game.Run("frames 15", "print");
            Assert.Contains("[message TopLeft] Magnification 5x", printed);
            Assert.Contains("shared magnification: 5.00", printed);

            // Starting from 5, seven more steps would reach 12, so the value is held at the upper
            // bound of 10.
            for (var i = 0; i < 7; i++) game.Run("wheel 1", "frames 2");
            Assert.Contains("shared magnification: 10.00", game.Run("print"));
            // Ten steps down from 10 would reach 0, so the value is held at the lower bound of 2.
            for (var i = 0; i < 10; i++) game.Run("wheel -1", "frames 2");
            Assert.Contains("shared magnification: 2.00", game.Run("print"));
            // With a gamepad, the right bumper steps up by one (2 to 3) and the left bumper steps
            // back down.
            Assert.Contains("shared magnification: 3.00", game.Run("gamepad on", "hold JoyRBumper", "frames 1", "let JoyRBumper", "frames 1", "print"));
            Assert.Contains("shared magnification: 2.00", game.Run("hold JoyLBumper", "frames 1", "let JoyLBumper", "frames 1", "print"));
            // Lowering and raising again keeps the zoomed view.
            Assert.Contains("fov 18.10", game.Run("let Block", "frames 30", "hold Block", "frames 30", "print"));

            // Once the glass is lowered, the wheel reaches the game again.
            game.Run("let Block", "frames 30", "wheel 1");
            Assert.Equal(1f, ZInput.GetMouseScrollWheel());
        }

        [Fact]
        public void Bounds_snap_to_the_wheel_step()
        {
            using var game = new Game();
            // With a step of 0.75, values stay on multiples of it: 4 goes up to 4.50 (6 × 0.75)
            // rather than 4.75.
            game.Run("set 1 - Looking/Wheel step = 0.75", "equip", "hold Block", "frames 20");
            Assert.Contains("shared magnification: 4.50", game.Run("wheel 1", "frames 2", "print"));
            // The upper bound of 10 comes out as 9.75 (13 × 0.75).
            for (var i = 0; i < 12; i++) game.Run("wheel 1", "frames 2");
            Assert.Contains("shared magnification: 9.75", game.Run("print"));
            // The lower bound of 2 comes out as 1.50 (2 × 0.75).
            for (var i = 0; i < 14; i++) game.Run("wheel -1", "frames 2");
            Assert.Contains("shared magnification: 1.50", game.Run("print"));
        }

        [Fact]
        public void The_ping_key_pings_where_the_view_points()
        {
            using var game = new Game();
            // With a 15 delay, a second press one frame later must give no ping.
            game.Run("set 2 - Pinging/Ping delay = 15", "equip", "hold Block", "frames 20");
            Assert.Contains("[ping] 0.0 33.8 35.0", game.Run("press Mouse2", "frames 1"));
            Assert.DoesNotContain("[ping]", game.Run("press Mouse2", "frames 1"));

            // Looking slightly down and turned around hits water: y near 30 and z beyond -200.
            var water = game.Run("set 2 - Pinging/Ping delay = 2", "look -1 180", "frames 100", "press Mouse2", "frames 1");
            Assert.Matches(@"\[ping\] -?0.0 (30.0|29.9) -2\d\d\.\d", water);
            // Looking down at 90 degrees hits a hill: the ping must be above 30.5 in y and past 5
            // in x.
            var hill = Game.Line(game.Run("look -3 90", "frames 100", "press Mouse2", "frames 1"), "[ping]").Split(' ');
            Assert.True(float.Parse(hill[2], CultureInfo.InvariantCulture) > 30.5f && float.Parse(hill[1], CultureInfo.InvariantCulture) > 5f);
            // Looking 45 up finds nothing to hit, so a message appears instead of a ping.
            Assert.Contains("[message TopLeft] Nothing in range to ping", game.Run("look 45 0", "frames 100", "press Mouse2", "frames 1"));
            // Setting the key to None turns pinging off.
            Assert.DoesNotContain("[ping]", game.Run("set 2 - Pinging/Ping key = None", "look 0 0", "frames 100", "press Mouse2", "frames 1"));
        }

        [Fact]
        public void Looking_wears_the_lens_until_it_breaks_and_a_repair_clears_it()
        {
            using var game = new Game();
            // With 10 points and 0.1 seconds of looking per point, the lens breaks within the
            // frames run below.
            game.Run("set 5 - Wear/Durability = 10", "set 5 - Wear/Seconds of looking per point = 0.1", "equip", "hold Block", "frames 12");
            var worn = game.Run("frames 10", "print");
            Assert.True(Number(worn, "held:", @"durability ([\d.]+)/") < 10f);
            var little = Number(worn, "lens:", @"dust\((\d+)\)");
            worn = game.Run("frames 20", "print");
            // Once worn enough, the lens line lists haze, dust and crack, and the dust count must
            // have grown.
            Assert.Matches(@"haze\(0\.\d+\) dust\(\d+\) crack\(\d+\)", Game.Line(worn, "lens:"));
            Assert.True(Number(worn, "lens:", @"dust\((\d+)\)") > little);

            var broken = game.Run("frames 80", "print");
            Assert.Contains("durability 0.00/10.00", broken);
            Assert.Contains("[sound] sfx_equip ", broken);
            // Breaking gives exactly one message and drops the view back to 65.
            Assert.Single(Regex.Matches(broken, "The lens is broken"));
            Assert.Contains("fov 65.00", broken);
            // Each later try to raise a broken glass gives the message once.
            Assert.Single(Regex.Matches(game.Run("let Block", "frames 2", "hold Block", "frames 20"), "The lens is broken"));

            // The slower wear rate of 6 seconds keeps haze from reappearing right after the
            // repair.
            Assert.Contains("durability 10.00/10.00", game.Run("set 5 - Wear/Seconds of looking per point = 6", "repair", "print"));
            var mended = game.Run("let Block", "frames 2", "hold Block", "frames 20", "print");
            Assert.Contains("fov 18.10", mended);
            Assert.DoesNotContain("haze", Game.Line(mended, "lens:"));
            // With wear display off, no haze shows even after 30 frames of looking.
            Assert.DoesNotContain("haze", Game.Line(game.Run("set 1 - Looking/Show wear on the lens = false", "frames 30", "print"), "lens:"));
        }

        [Fact]
        public void The_arm_follows_the_pose_settings()
        {
            using var game = new Game();
            var raised = game.Run("equip", "hold Block", "frames 50", "print");
            Assert.Contains("weight 1.00; elbow hint", raised);
            var near = Number(raised, "right hand:", @"IK goal \([-\d.]+, [-\d.]+, ([-\d.]+)\)");
            var far = Number(game.Run("set 7 - Pose/Hand forward = 0.8", "frames 2", "print"), "right hand:", @"IK goal \([-\d.]+, [-\d.]+, ([-\d.]+)\)");
            // Moving the hand from its default to 0.8 forward shifts the IK goal's z by 0.4,
            // checked to one decimal.
            Assert.Equal(0.4f, far - near, 1);

            // Holding the pose keeps the zoom after Block is let go.
            Assert.Contains("fov 18.10", game.Run("set 7 - Pose/Hold the pose = true", "let Block", "frames 30", "print"));
            Assert.Contains("weight 0.00; elbow hint", game.Run("set 1 - Looking/Raise your arm = false", "frames 5", "print"));
            // With eye view off, the zoom stays but the camera stays behind a visible body.
            var behind = game.Run("set 7 - Pose/Hold the pose = false", "frames 30", "set 1 - Looking/Look from your eyes = false", "hold Block", "frames 30", "print");
            Assert.Contains("behind the player", behind);
            Assert.Contains("body: shown", behind);
            Assert.Contains("fov 18.10", behind);
            // Turning eye view off while scoped returns the camera behind the player.
            var turnedOff = game.Run("let Block", "frames 30", "set 1 - Looking/Look from your eyes = true", "hold Block", "frames 30",
                "set 1 - Looking/Look from your eyes = false", "frames 30", "print");
            Assert.Contains("behind the player", turnedOff);
            Assert.Contains("body: shown", turnedOff);
        }

        [Fact]
        public void Sounds_play_at_the_set_volume_and_an_unknown_one_warns_once()
        {
            using var game = new Game();
            var printed = game.Run("set 6 - Sounds/Volume = 0.5", "equip", "hold Block", "frames 5");
            // At a volume setting of 0.5, each sound's volume lands between 0.40 and 0.50 and its
            // pitch is varied slightly.
            Assert.Matches(@"\[sound\] sfx_grapplinghook_reload pitch 1.0\d..1.1\d volume 0.40..0.50 at", printed);
            printed = game.Run("set 6 - Sounds/Lower sound = sfx_nope", "let Block", "frames 5", "hold Block", "frames 5", "let Block", "frames 5");
            // An unknown sound name warns only once across repeated lowers.
            Assert.Single(Regex.Matches(printed, "No sound effect called \"sfx_nope\""));
            Assert.DoesNotContain("[sound]", game.Run("set 6 - Sounds/Sounds = false", "hold Block", "frames 5", "let Block", "frames 5"));
        }
    }
}
