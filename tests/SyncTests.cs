/*
 * Integration tests that run the update server and the client engine in one process over loopback
 * TCP, each inside a WorkFolder scope. StartPublished and StartAndUpdateNow chain together: the
 * server's loop first publishes a profile, then a client fetches the profile file and is told to
 * update now. RawClient and Push speak the wire protocol by hand. They send "LanraZo", then "0" as
 * the client id, and then read the id the server answers with. The last test drives the NetCore
 * read and wait primitives of both ends directly on a socket pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ModuleUpdate.Profile;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The server and the client engine in one process, talking on loopback.
    /// </summary>
    public class SyncTests
    {
        /// <summary>
        /// Reads the id attribute of each Client element in the server's clients.xml, in document
        /// order, so tests can check which ids the server has saved.
        /// </summary>
        private static string[] ServerClientIds()
        {
            return XDocument.Load("clients.xml").Root.Elements("Client").Select(c => (string)c.Attribute("id")).ToArray();
        }

        [Fact]
        public void A_new_client_gets_an_id_and_a_client_the_server_does_not_know_gets_a_new_one()
        {
            // Disposing the WorkFolder at the end of the block ends the test's working-folder
            // scope.
            using (new WorkFolder())
            {
                // The port comes from Files.FreePort, so server and client meet on a port no other
                // test holds.
                int port = Files.FreePort();
                var server = Parts.StartServer(port);
                try
                {
                    var client = Parts.StartClient(port);
                    Parts.WaitSession(server, 1);
                    client.Stop();
                    // The first client starts with no id, so it is given 1. That id is written to
                    // its MyClient.xml and is the only id in the server's list.
                    Assert.Equal(1u, client.GetClient().Id);
                    Assert.Equal("1", (string)XDocument.Load("MyClient.xml").Root.Element("Client").Attribute("id"));
                    Assert.Equal(new[] { "1" }, ServerClientIds());

                    // Overwrites the client's config with id 7, which the server never issued. The
                    // server answers with its next id, 2, not with 7.
                    File.WriteAllText("MyClient.xml", "<SysConfig><Client id=\"7\" name=\"pc\"/></SysConfig>");
                    client = Parts.StartClient(port);
                    Parts.WaitSession(server, 2);
                    client.Stop();
                    Assert.Equal(2u, client.GetClient().Id);
                    Assert.Equal(new[] { "1", "2" }, ServerClientIds());

                    // The network part takes clients again when started after a stop.
                    server.Stop();
                    // A NetServer built over the already stopped server is started, stopped and
                    // started again. The pause lets the first listener close, so the check covers
                    // a restart and not the first start.
                    var net = new ModuleUpdate.Net.NetServer(server);
                    net.Start();
                    net.Stop();
                    Thread.Sleep(300);
                    net.Start();
                    try
                    {
                        using (var raw = new RawClient(port))
                        {
                            raw.Send("LanraZo");
                            raw.Send("0");
                            // Ids 1 and 2 are taken, so the raw handshake with id "0" is answered
                            // with the next free id, "3".
                            Assert.Equal("3", raw.Read());
                        }
                    }
                    finally
                    {
                        net.Stop();
                    }
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        /// <summary>
        /// Starts the server with a base profile over src (a.txt and sub\b.txt) that is due, and
        /// waits until its loop has published it.
        /// </summary>
        private static ModuleUpdate.Core.System StartPublished(int port, out Profile profile)
        {
            File.WriteAllText(@"C:\data\src\a.txt", "first");
            Directory.CreateDirectory(@"C:\data\src\sub");
            File.WriteAllText(@"C:\data\src\sub\b.txt", "second");
            Parts.ServerProfile("main", "autoUpdate=\"True\" lastUpdateTime=\"" + Parts.Past + "\" period=\"21.00:00:00\" baseProfile=\"True\"");
            var server = Parts.StartServer(port);
            // The profile object is taken before the wait and handed back through out. Tests can
            // then compare results to it by reference, as Assert.Same does later.
            var published = server.GetManagerProfile().GetProfile("main.xml");
            // Sync status together with exactly one history entry shows that one pass of the
            // server loop has finished publishing.
            Files.Wait(() => published.Status == Status_.Sync && published.Stats.History.Count == 1);
            profile = published;
            return server;
        }

        /// <summary>
        /// Starts a client, lets its first session fetch the profile file, then asks for the
        /// profile's update now, through the profile or through the manager. The client's loop
        /// would wait a minute otherwise.
        /// </summary>
        private static ModuleClient.Core.System StartAndUpdateNow(ModuleUpdate.Core.System server, int port, bool byProfile)
        {
            var client = Parts.StartClient(port);
            Parts.WaitSession(server, 1);
            // After the first session the client's copy of the profile file must match the
            // server's byte for byte before the update is requested.
            Assert.Equal(File.ReadAllBytes(@"sprofiles\main.xml"), File.ReadAllBytes(@"cprofiles\main.xml"));
            var manager = client.GetManagerProfile();
            // byProfile chooses which of the two UpdateNow paths is exercised: the profile's own,
            // or the manager's with a one-item list.
            if (byProfile)
                manager.GetProfile("main.xml").UpdateNow();
            else
                manager.UpdateNow(new List<ModuleClient.Profile.Profile> { manager.GetProfile("main.xml") });
            return client;
        }

        [Fact]
        public void The_server_publishes_a_due_profile_and_a_client_installs_its_files()
        {
            using (new WorkFolder())
            using (var shell = new ShellPipeListener())
            {
                int port = Files.FreePort();
                Profile profile;
                var server = StartPublished(port, out profile);
                try
                {
                    // Publishing leaves a scenario (.scn) and a log beside the profile file. The
                    // profile's Hash is the MD5 of the profile file itself, and LastUpdateTime was
                    // just set.
                    Assert.True(File.Exists(@"sprofiles\main.xml.scn"));
                    Assert.True(File.Exists(@"sprofiles\main.xml.log"));
                    Assert.Equal(Files.Md5(@"sprofiles\main.xml"), profile.Hash);
                    Assert.True(profile.LastUpdateTime > DateTime.Now.AddMinutes(-1));

                    var client = StartAndUpdateNow(server, port, false);
                    // Waits for the deepest file and for two shell signals. Both values must
                    // arrive in this order.
                    Files.Wait(() => File.Exists(@"C:\client\out\sub\b.txt") && shell.Signals.Count == 2);
                    client.Stop();
                    Assert.Equal("first", File.ReadAllText(@"C:\client\out\a.txt"));
                    Assert.Equal("second", File.ReadAllText(@"C:\client\out\sub\b.txt"));
                    Assert.Equal(new uint[] { 1149763586, 1149763587 }, shell.Signals);
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        [Fact]
        public void A_file_that_arrives_with_a_wrong_hash_is_reported_to_the_server_and_not_installed()
        {
            using (new WorkFolder())
            {
                int port = Files.FreePort();
                Profile profile;
                var server = StartPublished(port, out profile);
                try
                {
                    // Changing a.txt after the scenario was written means the bytes sent no longer
                    // match the hash the scenario recorded for it.
                    File.WriteAllText(@"C:\data\src\a.txt", "changed after the scenario");
                    var client = StartAndUpdateNow(server, port, true);
                    // Waits until the server has one result for client 1, then for the session,
                    // before stopping the client.
                    Files.Wait(() => server.GetClient(1).ResultCollection.Count == 1);
                    Parts.WaitSession(server, 1);
                    client.Stop();

                    var result = server.GetClient(1).ResultCollection[0];
                    Assert.Same(profile, result.Profile);
                    // Single also asserts that exactly one file failed, the one whose source
                    // changed.
                    var failed = result.GetFileCollection().Single();
                    Assert.Equal(@"out\a.txt", failed.ClientPath);
                    Assert.True(Directory.Exists(@"sprofiles\Errors"));
                    // The server keeps an Errors folder, and the client never writes the file that
                    // failed its hash check.
                    Assert.False(File.Exists(@"C:\client\out\a.txt"));
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        /// <summary>
        /// Pushes a client scenario of out\a.txt (new bytes) and out\c.txt (as on the server) to
        /// the profile; returns what the server asked for.
        /// </summary>
        private static List<string> Push(int port, string profileFile)
        {
            var asked = new List<string>();
            // The scenario lists out\a.txt with the hash of the new bytes "pushed" and out\c.txt
            // with the hash of "same", which is what the server already has in c.txt.
            var scenario = "<Scenario><Profile filename=\"" + profileFile + "\"/>" +
                           "<SFile filename=\"out\\a.txt\" hash=\"" + Files.TextMd5("pushed") + "\" size=\"6\" clientPath=\"x\"/>" +
                           "<SFile filename=\"out\\c.txt\" hash=\"" + Files.TextMd5("same") + "\" size=\"4\" clientPath=\"x\"/></Scenario>";
            using (var raw = new RawClient(port))
            {
                raw.Send("LanraZo");
                raw.Send("0");
                // The id the server assigns is read and discarded, because the push does not
                // depend on it.
                raw.Read();
                raw.Send("PushNewFiles");
                // The server must answer "givemescript" before it accepts the client's scenario.
                Assert.Equal("givemescript", raw.Read());
                raw.SendFile("main.xml.scn", Encoding.Default.GetBytes(scenario));
                // The server names each file it wants until it sends "ThankYouToo!". Every request
                // is answered with the "pushed" bytes, so this loop assumes only a.txt is ever
                // asked for.
                for (var name = raw.Read(); name != "ThankYouToo!"; name = raw.Read())
                {
                    asked.Add(name);
                    raw.SendFile(@"src\a.txt", Encoding.Default.GetBytes("pushed"));
                }
            }
            return asked;
        }

        [Fact]
        public void Files_pushed_by_a_client_land_in_a_writable_profile_only()
        {
            using (new WorkFolder())
            {
                File.WriteAllText(@"C:\data\src\a.txt", "first");
                File.WriteAllText(@"C:\data\src\c.txt", "same");
                Parts.ServerProfile("main", "autoUpdate=\"False\" lastUpdateTime=\"" + Parts.Past + "\" period=\"0\"");
                Parts.ServerProfile("locked", "autoUpdate=\"False\" lastUpdateTime=\"" + Parts.Past + "\" period=\"0\" readOnly=\"True\"");
                int port = Files.FreePort();
                var server = Parts.StartServer(port);
                try
                {
                    // A readOnly profile asks for no files and leaves the source unchanged.
                    Assert.Empty(Push(port, "locked.xml"));
                    Assert.Equal("first", File.ReadAllText(@"C:\data\src\a.txt"));
                    // The client's script, named as main's scenario, does not land among the profiles.
                    Assert.False(File.Exists(@"sprofiles\main.xml.scn"));

                    // For the writable profile only out\a.txt is requested. c.txt is skipped
                    // because its hash already matches the server's file.
                    Assert.Equal(new[] { @"out\a.txt" }, Push(port, "main.xml"));
                    // The scenario is saved by the server after the exchange, so the test waits
                    // for it before checking.
                    Files.Wait(() => File.Exists(@"sprofiles\main.xml.scn"));
                    Assert.Equal("pushed", File.ReadAllText(@"C:\data\src\a.txt"));
                    var saved = new FileScript();
                    saved.Load(@"sprofiles\main.xml.scn");
                    // The saved scenario now carries the hash of the pushed bytes for out\a.txt.
                    Assert.Equal(Files.TextMd5("pushed"), saved.GetFileCollection().Single(f => f.ClientPath == @"out\a.txt").GetHash());
                    Assert.True(File.Exists(@"C:\data\src\c.txt"));
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        [Fact]
        public void Update_now_from_the_server_side_updates_the_profiles_and_queues_them_for_sync_clients()
        {
            using (new WorkFolder())
            {
                File.WriteAllText(@"C:\data\src\a.txt", "first");
                // Two clients are seeded with counter 3. Client 1 has status 1 and client 2 has
                // status 0, and the asserts below expect the profile to be queued for client 1
                // only.
                File.WriteAllText("clients.xml", "<ClientCollection><Config counter=\"3\"/>" +
                                           "<Client id=\"1\" name=\"a\" description=\"\" ip=\"\" status=\"1\"/>" +
                                           "<Client id=\"2\" name=\"b\" description=\"\" ip=\"\" status=\"0\"/></ClientCollection>");
                Parts.ServerProfile("main", "autoUpdate=\"False\" lastUpdateTime=\"" + Parts.Past + "\" period=\"0\" baseProfile=\"True\"");
                var server = Parts.StartServer(Files.FreePort());
                try
                {
                    var manager = server.GetManagerProfile();
                    var profile = manager.GetProfile("main.xml");
                    // The Begin/End pair runs the update. EndUpdateNow returns true, and after it
                    // the scenario file already exists.
                    var asyncResult = manager.BeginUpdateNow(null, null, new List<Profile> { profile });
                    Assert.True(manager.EndUpdateNow(asyncResult));
                    Assert.True(File.Exists(@"sprofiles\main.xml.scn"));
                    // PopProfile hands back the queued profile object itself for client 1, and
                    // null for client 2, which got nothing.
                    Assert.Same(profile, server.GetClient(1).PopProfile());
                    Assert.Null(server.GetClient(2).PopProfile());
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        [Fact]
        public void Profiles_masks_and_clients_administered_through_the_library_are_saved_and_deleted()
        {
            using (new WorkFolder())
            {
                File.WriteAllText(@"C:\data\src\a.txt", "first");
                var server = Parts.StartServer(Files.FreePort());
                var client = server.GetClientCollection().CreateClient("pc", "описание", false, "127.0.0.1", 1);
                var profile = server.GetManagerProfile().AddProfile("main", true, "основной");
                profile.CreateMask("src", new List<string> { "*.*" }, "out");
                profile.AddClient(client);
                server.GetManagerProfile().AddProfile("other", false, "второй").AddClient(client);
                // Save writes profiles, masks and clients to disk. The second server, on a new
                // port, must rebuild them from those files alone.
                server.Save();
                server.Stop();

                server = Parts.StartServer(Files.FreePort());
                try
                {
                    var manager = server.GetManagerProfile();
                    // Both profiles come back in this order, named by their file names.
                    Assert.Equal(new[] { "main.xml", "other.xml" }, manager.GetProfileCollection().Select(p => p.GetFilename()));
                    var loaded = manager.GetProfile("main.xml");
                    var mask = loaded.GetMaskCollection().Single();
                    // The mask's source directory, output directory and single pattern survive the
                    // reload unchanged.
                    Assert.Equal(new[] { "src", "out", "*.*" }, new[] { mask.Directory, mask.OutDirectory, mask.MaskCollection.Single() });
                    Assert.Equal("pc", server.GetClient(client.Id).Name);
                    Assert.NotNull(loaded.GetClientCollection().GetClient(client.Id));

                    // Deleting the client removes it from every profile. Each profile is left with
                    // an empty client collection and NullClients set.
                    server.DelClient(server.GetClient(client.Id));
                    Assert.All(manager.GetProfileCollection(), p => Assert.True(p.NullClients && p.GetClientCollection().Size() == 0));

                    // Update runs before the delete, so the check below covers the profile file
                    // together with the scenario and log files.
                    loaded.Update();
                    manager.DelProfile(loaded);
                    Assert.False(File.Exists(@"sprofiles\main.xml") || File.Exists(@"sprofiles\main.xml.scn") || File.Exists(@"sprofiles\main.xml.log"));
                    // Deleting the profile also drops its name from the sprofiles.xml list.
                    Assert.DoesNotContain("main.xml", File.ReadAllText("sprofiles.xml"));
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        /// <summary>
        /// Wraps the server NetCore's NetRead and NetWaitData so the test can call them on a bare
        /// TcpClient.
        /// </summary>
        private sealed class ServerWire : ModuleUpdate.Net.NetCore
        {
            public string Read(TcpClient tcp) { return NetRead(tcp); }
            public void Wait(TcpClient tcp, int seconds) { NetWaitData(tcp, seconds); }
        }

        /// <summary>
        /// Wraps the client-side NetCore's NetRead the same way, so both ends get the same checks.
        /// </summary>
        private sealed class ClientWire : ModuleClient.Net.NetCore
        {
            public string Read(TcpClient tcp) { return NetRead(tcp); }
        }

        [Fact]
        public void Both_ends_read_a_message_that_comes_in_pieces_and_the_server_waits_the_given_seconds()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var near = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (var far = listener.AcceptTcpClient())
            {
                // Both readers face the same case: a message split across two sends.
                foreach (var read in new Func<TcpClient, string>[] { new ServerWire().Read, new ClientWire().Read })
                {
                    far.Client.Send(Encoding.Default.GetBytes("Lanra"));
                    // The second half arrives about 20 ms later, so a reader that returns after
                    // the first chunk would yield only "Lanra".
                    new Thread(() => { Thread.Sleep(20); far.Client.Send(Encoding.Default.GetBytes("Zo")); }).Start();
                    Assert.Equal("LanraZo", read(near));
                    // Each read sends something back to the far end. One byte of it is taken here
                    // before the next round; this call blocks if nothing is sent.
                    far.Client.Receive(new byte[1]);
                }
                var started = DateTime.Now;
                // No data is ever sent, so the wait must throw. The range accepts anything from
                // just under the 1 second asked for up to 5 seconds.
                Assert.ThrowsAny<Exception>(() => new ServerWire().Wait(near, 1));
                Assert.InRange((DateTime.Now - started).TotalSeconds, 0.9, 5);
            }
            listener.Stop();
        }
    }
}
