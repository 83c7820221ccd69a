/*
 * Starts a dedicated server and player clients as separate processes and checks what each one
 * prints: remote players' spyglass state and sounds, crafting settings pushed by the server,
 * admin-only edits, a server without the mod, and how incoming server values are taken. Port picks
 * a free loopback port. Server starts with a crafting cost and an admin id, then waits until it is
 * listening so that clients connect after it is ready.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    // Jobs 8 and 10: a dedicated server and its players, each a process of the start.
    public class ServerTests
    {
        /// <summary>
        /// Config text given to the server, so clients can tell a server-sent cost from their own.
        /// </summary>
        private const string ServerCost = "[4 - Crafting]\nCost = FineWood:7\n";
        /// <summary>
        /// The client's own cost, expected to stay in its file while the server's cost applies.
        /// </summary>
        private const string OwnCost = "Cost = FineWood:2, Bronze:2, Resin:4";

        private static string Port()
        {
            // Binding to port 0 lets the system pick a free port; the listener stops so the server
            // process can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        private static Machine Server(string port, params string[] more)
        {
            var server = new Machine(ServerCost, new[] { "--server", port, "--admins", "admin" }.Concat(more).ToArray());
            server.WaitFor("[net] listening");
            return server;
        }

        [Fact]
        public void Other_players_see_and_hear_a_raised_spyglass()
        {
            var port = Port();
            using var server = Server(port);
            using var a = new Machine(null, "--connect", port, "--id", "a");
            using var b = new Machine(null, "--connect", port, "--id", "b");
            a.Send("frames 20");
            b.Send("frames 20");
            a.Send("equip", "hold Block", "frames 40");
            a.WaitFor("[sound] sfx_grapplinghook_reload");
            var seen = b.Print("frames 40");
            // Player b sees a's position, item, magnification and arm weight, and hears the raise
            // sound from about head height.
            Assert.Contains("remote: a at (0.00, 32.00, 0.00) holding Spyglass, shared magnification 4.00, arm IK weight 1.00", seen);
            Assert.Contains("[sound] sfx_grapplinghook_reload pitch 1.0", seen);
            Assert.Contains("at (0.00, 33.40, 0.00)", seen);

            a.Send("wheel 1", "frames 20");
            a.WaitFor("sfx_pickable_pick");
            Assert.Contains("[sound] sfx_pickable_pick", b.Print("frames 40"));

            // Seating a in a chair moves it to x 20, beyond the 10 hearing distance that b sets
            // next, so the lowering sound must not reach b.
            a.Send("seat chair", "frames 20");
            var far = b.Print("set 3 - Other players/Hearing distance = 10", "frames 40");
            a.Send("let Block", "frames 20");
            a.WaitFor("[sound] sfx_equip_start");
            var quiet = b.Print("frames 40");
            Assert.Contains("remote: a at (20.00", far);
            Assert.DoesNotContain("[sound]", quiet);
            Assert.Contains("arm IK weight 0.00", quiet);

            // Disposing a ends its process; once the server logs the leave, b must stop showing
            // it.
            a.Dispose();
            server.WaitFor("[net] a left");
            Assert.DoesNotContain("remote: a", b.Print("frames 20"));
        }

        [Fact]
        public void A_server_s_crafting_settings_apply_on_its_players_and_an_admin_can_change_them()
        {
            var port = Port();
            // No `using` here, because the server is disposed partway through the test.
            var server = Server(port);
            using var admin = new Machine(null, "--connect", port, "--id", "admin");
            using var guest = new Machine(null, "--connect", port, "--id", "guest");
            admin.Send("frames 30");
            guest.Send("frames 30");
            admin.WaitFor("Settings from the server apply");
            Assert.Contains("costs FineWood 7 at forge", admin.Print());
            // The admin's own file keeps its cost while the server's value applies.
            Assert.Contains(OwnCost, File.ReadAllText(admin.ConfigFile));

            // An admin edit is logged by the server, saved to its file and pushed to the other
            // players.
            admin.Send("set 4 - Crafting/Cost = Resin:3", "frames 30");
            server.WaitFor("Admin admin set 4 - Crafting/Cost = Resin:3");
            Assert.Contains("Cost = Resin:3", File.ReadAllText(server.ConfigFile));
            Assert.Contains("costs Resin 3 at forge", guest.Print("frames 50"));

            // A guest edit is written to the guest's own file but does not replace the server's
            // value.
            var refused = guest.Print("set 4 - Crafting/Cost = Wood:1", "frames 20");
            Assert.Contains("costs Resin 3 at forge", refused);
            Assert.Contains("Cost = Wood:1", File.ReadAllText(guest.ConfigFile));

            // Once the server is gone, the guest's own saved cost applies again.
            server.Dispose();
            guest.Send("frames 50");
            guest.WaitFor("Your own settings apply again");
            Assert.Contains("costs Wood 1 at forge", guest.Print());
        }

        [Fact]
        public void A_server_without_the_mod_turns_the_recipe_off()
        {
            var port = Port();
            using var server = Server(port, "--vanilla");
            using var player = new Machine(null, "--connect", port, "--id", "guest");
            // The player runs many frames to wait out a server that never answers the settings
            // request.
            var printed = player.Print("frames 1050");
            Assert.Contains("The server didn't answer: Spyglass isn't installed there", printed);
            Assert.Contains("turned off", printed);
        }

        [Fact]
        public void The_server_refuses_an_edit_from_anyone_not_on_the_admin_list()
        {
            var port = Port();
            using var server = Server(port);
            using var game = new Game(null, "--connect", port, "--id", "guest");
            game.Run("frames 30");
            // The package carries section, key and value in that order, and is sent straight to
            // the server, bypassing the client.
            var edit = new ZPackage();
            edit.Write("4 - Crafting");
            edit.Write("Cost");
            edit.Write("Wood:9");
            ZNet.instance.GetServerPeer().m_rpc.Invoke("nick.valheim.spyglass.settings.d.edit", edit);
            server.WaitFor("guest tried to change 4 - Crafting/Cost but isn't on the admin list");
            Assert.Contains("costs FineWood 7", game.Run("frames 30", "print"));
            // The refused value must not reach the server file.
            Assert.DoesNotContain("Wood:9", File.ReadAllText(server.ConfigFile));
        }

        [Fact]
        public void Server_values_skip_unknown_and_mistyped_settings_and_leave_the_file_alone()
        {
            using var game = new Game();
            game.Run("frames 2");
            var values = new ZPackage();
            // A count of 3 comes first, followed by three (section, key, value) triples.
            values.Write(3);
            // The first entry names an unknown key and the second is not a number, so only the
            // third should be applied.
            foreach (var (section, key, text) in new[] { ("4 - Crafting", "Nothing", "1"), ("5 - Wear", "Durability", "lots"), ("5 - Wear", "Durability", "300") })
            {
                values.Write(section);
                values.Write(key);
                values.Write(text);
            }
            // Calls the private TakeValues through reflection, as if the values came from a
            // server.
            HarmonyLib.AccessTools.Method(typeof(LandeNo.Shared.ServerSettings), "TakeValues").Invoke(Spyglass.Plugin.Synced, new object[] { new ZPackage(values.GetArray()) });
            var printed = game.Run("set 5 - Wear/Seconds of looking per point = 9", "print");
            // The notice counts one applied setting.
            Assert.Contains("Settings from the server apply while you play here (1): 5 - Wear/Durability = 300", game.All);
            Assert.Contains("item: max durability 300.00", printed);
            // The server value applies in play, but the file keeps the local 100, while a local
            // edit to another setting is still saved.
            Assert.Contains("Durability = 100", File.ReadAllText(game.ConfigFile));
            Assert.Contains("Seconds of looking per point = 9", File.ReadAllText(game.ConfigFile));
        }
    }
}
