/*
 * Tests the update server's profiles, client list, masks and periods. Two tests start the full
 * server from Parts in a fresh work folder and stop it in finally, which releases the port even
 * when an assertion fails. The other three build Profile, Period, Mask or ClientList objects
 * directly with a null owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ModuleUpdate.Client;
using ModuleUpdate.Period;
using ModuleUpdate.Profile;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        [Fact]
        public void Update_writes_the_scenario_of_the_masked_files_and_the_profile_hash()
        {
            using (new WorkFolder())
            {
                // Source files go under C:\data, the server's SourceDir, plus the block's src. One
                // sits in a subfolder so that the scan must go down into it.
                File.WriteAllText(@"C:\data\src\a.txt", "first");
                Directory.CreateDirectory(@"C:\data\src\sub");
                File.WriteAllText(@"C:\data\src\sub\b.txt", "second");
                var system = Parts.StartServer(Files.FreePort());
                try
                {
                    var profile = system.GetManagerProfile().AddProfile("main", true, "основной");
                    profile.CreateMask("src", new List<string> { "*.*" }, "out");
                    // Update writes the scenario next to the profile file, as
                    // sprofiles\main.xml.scn.
                    profile.Update();

                    var scenario = new FileScript();
                    scenario.Load(@"sprofiles\main.xml.scn");
                    Assert.Equal("main.xml", scenario.ProFilename);
                    // Keys are normalized client paths, because the separator can differ by
                    // platform.
                    var files = scenario.GetFileCollection().ToDictionary(f => Files.Norm(f.ClientPath));
                    Assert.Equal(2, files.Count);
                    Assert.Equal(Files.Md5(@"C:\data\src\a.txt"), files[@"out\a.txt"].GetHash());
                    Assert.Equal(Files.Md5(@"C:\data\src\sub\b.txt"), files[@"out\sub\b.txt"].GetHash());
                    // The profile's Hash is the md5 of its own XML file, and after Update its
                    // status is Sync.
                    Assert.Equal(Files.Md5(@"sprofiles\main.xml"), profile.Hash);
                    Assert.Equal(Status_.Sync, profile.Status);
                }
                finally
                {
                    system.Stop();
                }
            }
        }

        [Fact]
        public void A_client_is_offered_base_profiles_and_its_own_and_listed_only_those_auto_updated_and_hashed()
        {
            using (new WorkFolder())
            {
                var system = Parts.StartServer(Files.FreePort());
                try
                {
                    var manager = system.GetManagerProfile();
                    var client = system.GetClientCollection().CreateClient("127.0.0.1");
                    var other = system.GetClientCollection().CreateClient("127.0.0.2");
                    // Adds a profile with the given base flag, auto update flag and hash.
                    Func<string, bool, bool, string, Profile> add = (name, isBase, auto, hash) =>
                    {
                        var profile = manager.AddProfile(name, auto, "", null, false);
                        profile.BaseProfile = isBase;
                        profile.Hash = hash;
                        return profile;
                    };
                    add("base", true, true, "h1");
                    add("mine", false, true, "h2").AddClient(client);
                    add("theirs", false, true, "h3").AddClient(other);
                    var nobody = add("nobody", false, true, "h4");
                    nobody.AddClient(client);
                    // nobody is attached to the client and then detached, so it must not count as
                    // the client's own.
                    nobody.ClearClient();
                    add("manual", true, false, "h5");
                    add("unhashed", true, true, null);

                    // Offered: base profiles and the client's own, in the order added. theirs
                    // belongs to the other client.
                    Assert.Equal(new[] { "base", "mine", "manual", "unhashed" }, client.GetProfiles().Select(p => p.GetName()));
                    var listed = XDocument.Load(client.GetFileProfiles()).Root.Elements("Profile")
                                          .Select(p => (string)p.Attribute("filename") + ":" + (string)p.Attribute("hash"));
                    // The list file keeps only profiles with auto update on and a hash, so manual
                    // and unhashed drop out.
                    Assert.Equal(new[] { "base.xml:h1", "mine.xml:h2" }, listed);

                    client.Status = Status_.Unstable;
                    // An unstable client gets an empty list.
                    Assert.Empty(XDocument.Load(client.GetFileProfiles()).Root.Elements());
                }
                finally
                {
                    system.Stop();
                }
            }
        }

        [Fact]
        public void A_profile_is_ready_when_auto_updated_and_its_period_is_due()
        {
            var profile = new Profile(null);
            var period = new Period();
            period.Parse("21.00:00:00");
            profile.SetPeriod(period);
            // Last update two days ago with a one-day interval: due, but not ready while auto
            // update is off.
            profile.SetDateTime(DateTime.Now.AddDays(-2));
            Assert.False(profile.IsReady(DateTime.Now));
            profile.SetAutoUpdate(true);
            Assert.True(profile.IsReady(DateTime.Now));
            profile.SetDateTime(DateTime.Now);
            Assert.False(profile.IsReady(DateTime.Now));
            // A type 0 period has no next date, so the profile is never ready, even a century
            // later.
            profile.SetPeriod(new Period());
            Assert.False(profile.IsReady(DateTime.Now.AddYears(100)));
        }

        [Fact]
        public void Checked_masks_merge_repeated_blocks()
        {
            Func<string, string, Mask> mask = (outDirectory, text) =>
                new Mask { Directory = "src", OutDirectory = outDirectory, MaskCollection = { text } };
            var masks = new List<Mask> { mask("out", "*.txt"), mask("other", "*.*"), mask("out", "*.dll") };
            var profile = new Profile(null);
            // Without the flag, the three masks are kept as given.
            profile.SetMaskCollection(masks);
            Assert.Equal(3, profile.GetMaskCollection().Count);
            profile.SetMaskCollection(masks, true);
            // With the flag, masks sharing a source and output folder merge into the first one in
            // order: out, then other. out keeps the mask texts *.txt and *.dll.
            Assert.Equal(new[] { "out", "other" }, profile.GetMaskCollection().Select(m => m.OutDirectory));
            Assert.Equal(new[] { "*.txt", "*.dll" }, profile.GetMaskCollection()[0].MaskCollection);
        }

        [Fact]
        public void New_client_ids_continue_from_the_loaded_counter()
        {
            using (new WorkFolder())
            {
                File.WriteAllText("clients.xml", "<ClientCollection><Config counter=\"5\"/>" +
                                           "<Client id=\"4\" name=\"a\" description=\"\" ip=\"\" status=\"1\"/></ClientCollection>");
                var clients = new ClientList(null);
                clients.Load("clients.xml");
                Assert.Equal(4u, clients.At(0).Id);
                // New ids continue from the loaded counter 5, not from the highest existing id 4,
                // and rise by one.
                Assert.Equal(5u, clients.CreateClient("ip").Id);
                Assert.Equal(6u, clients.CreateClient("ip").Id);

                File.WriteAllText("clients.xml", "<ClientCollection><Config counter=\"0\"/></ClientCollection>");
                clients = new ClientList(null);
                clients.Load("clients.xml");
                // With a counter of 0, the first new id is 1.
                Assert.Equal(1u, clients.CreateClient("ip").Id);
            }
        }
    }
}
