/*
 * Runs the client engine end to end inside a throwaway work folder. Each test writes the files the
 * engine reads: the config, profiles, profile list and file list. It then starts the engine
 * through Parts on a free port and drives its profile manager, file list, update process or
 * process killer. The checks cover the files, pipe messages and socket messages that result.
 * RawClient, ShellPipeListener and a local pipe thread play the server, the shell and the process
 * killer. Every engine a test starts is stopped before the test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ModuleClient.FileList;
using ModuleClient.Profile;
using ModuleClient.ProcessKiller;
using Xunit;
using ClientPeriod = ModuleClient.Period.Period;

namespace Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Profile block used by ClientProfile: files from the source folder src go to out under
        /// the client's main folder, with the mask *.*. The out\... clientPath values in the
        /// scenarios rely on this folder.
        /// </summary>
        private const string Block = "<Block directory=\"src\" outDirectory=\"out\"><Mask text=\"*.*\"/></Block>";

        /// <summary>
        /// Writes a client profile file and the list that names it.
        /// </summary>
        private static void ClientProfile(string name)
        {
            // Only the profile file is written, with auto update on, a last update time of
            // Parts.Past and period 0. Callers list it themselves, through cprofiles.xml or
            // AddProfile.
            File.WriteAllText(@"cprofiles\" + name, "<Profile><ProfileInfo autoUpdate=\"True\" lastUpdateTime=\"" + Parts.Past +
                                              "\" name=\"" + name + "\" description=\"\" period=\"0\"/>" + Block + "</Profile>");
        }

        /// <summary>
        /// Starts the client engine with nothing listening on its port; its loop logs the failed
        /// session and waits.
        /// </summary>
        private static ModuleClient.Core.System StartAlone()
        {
            Directory.CreateDirectory("cprofiles");
            // FreePort stops its listener before returning the port, so the engine finds no server
            // there.
            var client = Parts.StartClient(Files.FreePort());
            Thread.Sleep(500);
            return client;
        }

        [Fact]
        public void Stop_saves_the_config_profiles_and_client_and_a_new_start_reads_them_back()
        {
            using (new WorkFolder())
            {
                ClientProfile("main.xml");
                // The collection list names main.xml, so the engine loads that profile on start.
                File.WriteAllText("cprofiles.xml", "<ProfileCollection><Profile filename=\"main.xml\"/></ProfileCollection>");
                // One saved folder entry, marked inactive, which the engine must read back as
                // directory 0.
                File.WriteAllText("files.flist", "<FileList><LFile path=\"c:\\client\\out\\sub\" active=\"False\" profile=\"main.xml\"/></FileList>");
                var client = StartAlone();
                var profile = client.GetManagerProfile().GetProfile("main.xml");
                Assert.True(profile.AutoUpdate);
                Assert.False(client.GetManagerProfile().GetFileList().GetDir(0).Active);
                var config = client.GetConfig();
                config.MainDir = @"C:\other";
                config.Address = "127.0.0.2";
                // ProfilesPath keeps its old value so that the second start still finds main.xml.
                config.ProfilesPath = "cprofiles";
                config.TimeoutFiles = 7;
                config.TempDir = "temp";
                config.FoneStart = true;
                profile.SetAutoUpdate(false);
                client.GetClient().Id = 9;
                // Stop is the only step that persists these changes before the restart.
                client.Stop();

                // Port is never changed; it is taken from the old config object after Stop and
                // compared as text.
                var port = config.Port;
                client = new ModuleClient.Core.System();
                // The second engine reads client.xml, so the assertions below hold only if Stop
                // overwrote the file that StartClient wrote.
                client.Start("client.xml");
                client.Stop();
                config = client.GetConfig();
                // TimeoutFiles and FoneStart are compared through ToString, as "7" and "True".
                Assert.Equal(new[] { @"C:\other", "127.0.0.2", port, "cprofiles", "7", "temp", "True" },
                             new[] { config.MainDir, config.Address, config.Port, config.ProfilesPath, config.TimeoutFiles.ToString(), config.TempDir, config.FoneStart.ToString() });
                Assert.False(client.GetManagerProfile().GetProfile("main.xml").AutoUpdate);
                Assert.Equal(9u, client.GetClient().Id);
            }
        }

        [Fact]
        public void Profiles_follow_the_server_list_by_name_and_hash()
        {
            using (new WorkFolder())
            {
                var client = StartAlone();
                var manager = client.GetManagerProfile();
                foreach (var name in new[] { "keep.xml", "changed.xml", "gone.xml" })
                {
                    ClientProfile(name);
                    manager.AddProfile(name);
                }
                // keep.xml carries the real md5 of its local file and changed.xml a hash that
                // cannot match. new.xml has no local profile, and gone.xml is not in the list at
                // all.
                File.WriteAllText("list.xml", "<Profiles><Profile filename=\"keep.xml\" hash=\"" + Files.Md5(@"cprofiles\keep.xml") + "\"/>" +
                                        "<Profile filename=\"changed.xml\" hash=\"other\"/><Profile filename=\"new.xml\" hash=\"h\"/></Profiles>");

                // The hash is taken while another reader has the profile file open.
                using (new FileStream(@"cprofiles\keep.xml", FileMode.Open, FileAccess.Read, FileShare.Read))
                    Assert.Equal(new[] { "changed.xml", "new.xml" }, manager.GetNewProfiles("list.xml"));
                // GetNewProfiles returns the names whose hash differs or that have no local
                // profile. Matching and changed profiles stay in the collection, while gone.xml
                // leaves both the collection and the disk.
                Assert.Equal(new[] { "keep.xml", "changed.xml" }, manager.GetProfileCollection().Select(p => p.GetFilename()));
                Assert.False(File.Exists(@"cprofiles\gone.xml"));
                client.Stop();

                // A listed name that leads out of the profiles folder is not asked for.
                int port = Files.FreePort();
                // A real listener this time, so the engine's session can be played by hand through
                // RawClient.
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                client = Parts.StartClient(port);
                using (var server = new RawClient(listener.AcceptTcpClient()))
                {
                    // The engine speaks first. Each Read waits for data and acknowledges it with
                    // one byte, and each Send waits for the engine's byte.
                    Assert.Equal("LanraZo", server.Read());
                    Assert.Equal("0", server.Read());
                    server.Send("1");
                    Assert.Equal("GiveMeUpdatePlease", server.Read());
                    // The profile list arrives as a file named tmp\1ClientTemp.xml, holding one
                    // entry whose name climbs two folders up.
                    server.SendFile(@"tmp\1ClientTemp.xml", Encoding.Default.GetBytes("<Profiles><Profile filename=\"../../up.xml\" hash=\"h\"/></Profiles>"));
                    Assert.Equal("Profiles list received.", server.Read());
                    // Enough. comes straight after the acknowledgement, with no request for up.xml
                    // in between.
                    Assert.Equal("Enough.", server.Read());
                }
                listener.Stop();
                client.Stop();
            }
        }

        /// <summary>
        /// A scenario of three files: right.txt is already in MainDir, ready.txt is already in
        /// the temp folder, sub\new.txt is still to come.
        /// </summary>
        private static UpdateProcess LoadScenario(ModuleClient.Core.System client)
        {
            // MainDir is C:\client from StartClient, so out\right.txt already holds the expected
            // content.
            File.WriteAllText(@"C:\client\out\right.txt", "right");
            // Fixed later moves this content to out\ready.txt, so the engine takes entry 1 of the
            // temp folder main.xml.scn_data as ready.txt's downloaded copy.
            File.WriteAllText(@"ctmp\main.xml.scn_data\1", "ready");
            // Each hash is the md5 of the text's UTF-8 bytes, which is what File.WriteAllText
            // writes, so a file with that text matches. The size is always 1.
            Func<string, string, string> file = (name, text) =>
                "<SFile filename=\"C:\\data\\src\\" + name + "\" hash=\"" + Files.TextMd5(text) + "\" size=\"1\" clientPath=\"out\\" + name + "\"/>";
            File.WriteAllText(@"ctmp\main.xml.scn", "<Scenario><Profile filename=\"main.xml\"/>" + file("right.txt", "right") +
                                              file("ready.txt", "ready") + file(@"sub\new.txt", "new") + "</Scenario>");
            var process = client.GetUpdateProcess();
            process.Load("main.xml.scn");
            // ReGenerate must return true before the caller pops the files still to fetch.
            Assert.True(process.ReGenerate());
            return process;
        }

        [Fact]
        public void The_install_step_asks_only_for_missing_files_and_moves_them_into_the_main_folder()
        {
            using (new WorkFolder())
            using (var shell = new ShellPipeListener())
            {
                var client = StartAlone();
                var process = LoadScenario(client);
                // Only sub\new.txt is left to fetch: right.txt is in place and ready.txt has its
                // temp copy.
                var asked = process.PopFile();
                Assert.Null(process.PopFile());
                // On the client side, ClientPath holds the scenario's filename attribute, the
                // server path.
                Assert.Equal(@"C:\data\src\sub\new.txt", asked.ClientPath);
                // Writing the expected text to the temp name plays the download.
                File.WriteAllText(asked.GetNameTemp(), "new");

                // Fixed returns 0 here and 1 in the second run, which has one failed entry. In
                // these two runs that matches the number of failed files.
                Assert.Equal(0, process.Fixed());
                Assert.Equal("ready", File.ReadAllText(@"C:\client\out\ready.txt"));
                Assert.Equal("new", File.ReadAllText(@"C:\client\out\sub\new.txt"));
                // The temp folder is removed once all three files are installed.
                Assert.False(Directory.Exists(@"ctmp\main.xml.scn_data"));
                Files.Wait(() => shell.Signals.Count == 2);
                // The shell pipe receives exactly these two 4-byte values, in this order, during
                // the install.
                Assert.Equal(new uint[] { 1149763586, 1149763587 }, shell.Signals);

                // Deleting new.txt makes it the one file to fetch again in a second run.
                File.Delete(@"C:\client\out\sub\new.txt");
                process = LoadScenario(client);
                asked = process.PopFile();
                // This text does not hash to the scenario's md5 of "new".
                File.WriteAllText(asked.GetNameTemp(), "broken");
                Assert.Equal(1, process.Fixed());
                // GetResult gives the path of an XML document that lists the failed SFile entries,
                // here only new.txt by its clientPath.
                var failed = XDocument.Load(process.GetResult()).Root.Elements("SFile").Single();
                Assert.Equal(@"out\sub\new.txt", (string)failed.Attribute("clientPath"));
                client.Stop();
            }
        }

        [Fact]
        public void Inactive_folders_are_saved_in_the_file_list_and_left_out_of_a_scenario()
        {
            using (new WorkFolder())
            {
                ClientProfile("main.xml");
                // Two folders under out, the profile's output folder, are what RefreshFiles turns
                // into list entries.
                Directory.CreateDirectory(@"C:\client\out\sub1");
                Directory.CreateDirectory(@"C:\client\out\sub2");
                var client = StartAlone();
                var manager = client.GetManagerProfile();
                manager.AddProfile("main.xml");
                manager.RefreshFiles();
                var list = manager.GetFileList();
                // Norm evens out the slash direction before the last path part is taken. The names
                // are sorted because the list's order is not checked.
                Assert.Equal(new[] { "sub1", "sub2" }, list.GetAllDirs().Select(d => Files.Norm(d.Path).Split('\\').Last()).OrderBy(n => n));
                Assert.All(list.GetAllDirs(), d => Assert.True(d.Active && d.CurrentProfile.GetFilename() == "main.xml"));

                // Entry 1 is deactivated, then saved, cleared and reloaded. Its inactive flag and
                // its place in the deactive list must survive the round trip.
                list.AddDeActiveDir(list.GetDir(1));
                manager.SaveFileList();
                list.Clear();
                manager.LoadFileList();
                Assert.Equal(new[] { true, false }, list.GetAllDirs().Select(d => d.Active));
                Assert.Equal(list.GetDir(1), list.GetDeActiveDir().Single());

                var profile = manager.GetProfile("main.xml");
                // Setting the collection directly fixes which folder is active for the scenario
                // check: sub1 on, sub2 off.
                list.SetFileCollection(new List<LDir>
                {
                    new LDir { Path = @"c:\client\out\sub1", Active = true, CurrentProfile = profile },
                    new LDir { Path = @"c:\client\out\sub2", Active = false, CurrentProfile = profile }
                });
                File.WriteAllText("main.scn", "<Scenario><Profile filename=\"main.xml\"/>" +
                                        "<SFile filename=\"a\" hash=\"h\" size=\"1\" clientPath=\"out\\sub1\\a.txt\"/>" +
                                        "<SFile filename=\"b\" hash=\"h\" size=\"1\" clientPath=\"out\\sub2\\b.txt\"/>" +
                                        "<SFile filename=\"c\" hash=\"h\" size=\"1\" clientPath=\"out\\sub20\\c.txt\"/></Scenario>");
                // Built on the update process, the script filters the scenario's files through the
                // file list.
                var script = new FileScript(client.GetUpdateProcess());
                script.Load("main.scn");
                // sub20 is no folder of the list, though its name begins as sub2's does.
                Assert.Equal(new[] { @"out\sub1\a.txt", @"out\sub20\c.txt" }, script.GetFileCollection().Select(f => f.Filename));
                client.Stop();
            }
        }

        [Fact]
        public void The_process_killer_is_asked_once_to_unlock_files_until_the_update_ends()
        {
            using (new WorkFolder())
            {
                // The pipe thread adds to heard while the test reads it, so both sides take its
                // lock.
                var heard = new List<string>();
                var listener = new Thread(() =>
                {
                    while (true)
                    {
                        using (var pipe = new NamedPipeServerStream("processkiller", PipeDirection.InOut))
                        {
                            pipe.WaitForConnection();
                            var stream = new StreamString(pipe);
                            // The first string names the sender and the second the request. Only
                            // an unlock request carries a third string, and only it is answered
                            // with Done.
                            var said = new List<string> { stream.ReadString(), stream.ReadString() };
                            if (said[1] == "Please unlock files for update.")
                            {
                                said.Add(stream.ReadString());
                                stream.WriteString("Done.");
                            }
                            lock (heard) heard.Add(string.Join("|", said));
                        }
                    }
                }) { IsBackground = true };
                listener.Start();

                // The file is held with FileShare.None during both unlock calls, so the killer
                // reports it as locked.
                File.WriteAllText(@"C:\client\a.txt", "locked");
                var files = new[] { new SFile(@"C:\client\a.txt", null) };
                var killer = new Killer(null);
                using (File.Open(@"C:\client\a.txt", FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    killer.UnlockFiles(files);
                    // The second call sends nothing: the expected log holds one unlock request
                    // before Update done.
                    killer.UnlockFiles(files);
                }
                // The listener opens its pipe anew after each talk.
                Thread.Sleep(300);
                // After SendEndUpdate the next UnlockFiles, with the file now closed, is sent
                // again and reports not locked.
                killer.SendEndUpdate();
                Thread.Sleep(300);
                killer.UnlockFiles(files);
                Files.Wait(() => { lock (heard) return heard.Count == 3; }, 5);
                Assert.Equal(new[]
                {
                    "Updater|Please unlock files for update.|I think they are locked.",
                    "Updater|Update done.",
                    "Updater|Please unlock files for update.|I think they are not locked."
                }, heard);
            }

            // A reply that comes through the pipe in pieces is read whole.
            using (var writer = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var reader = new AnonymousPipeClientStream(PipeDirection.In, writer.ClientSafePipeHandle))
            {
                // "Done." in UTF-16 is 10 bytes, carried by the two-byte prefix 0,10 with the high
                // byte first.
                var text = new UnicodeEncoding().GetBytes("Done.");
                writer.Write(new byte[] { 0, (byte)text.Length }, 0, 2);
                // Only 4 of the 10 bytes go now and the rest arrive 200 ms later, so ReadString
                // must keep reading until it has all 10.
                writer.Write(text, 0, 4);
                new Thread(() => { Thread.Sleep(200); writer.Write(text, 4, text.Length - 4); }).Start();
                Assert.Equal("Done.", new StreamString(reader).ReadString());
            }
        }

        [Fact]
        public void Schedule_texts_and_next_dates_for_the_window()
        {
            // Wednesday, 11:05: the last update time that every case starts from.
            var last = new DateTime(2025, 1, 15, 11, 5, 0);
            // Each case gives the period text, the expected GetText result and the expected next
            // date as text. Interval 1.02:30:00 adds 26.5 hours. In 3001000010:30 the seven flags
            // start at Monday; only Wednesday is set, and 10:30 on the 15th has passed, so the
            // next slot is the 22nd. Adding Monday gives the 20th. Every third day at 18:45 gives
            // the 18th.
            var cases = new[]
            {
                new[] { "0", "Период не задан.", DateTime.MaxValue.ToString() },
                new[] { "1" + new DateTime(2025, 2, 3, 9, 7, 0), @"3\2\2025 в 09:07", new DateTime(2025, 2, 3, 9, 7, 0).ToString() },
                new[] { "21.02:30:00", "Через каждые 1дн. 2ч. 30м.", last.AddHours(26.5).ToString() },
                new[] { "3001000010:30", "Ср в 10:30", new DateTime(2025, 1, 22, 10, 30, 0).ToString() },
                new[] { "3101000010:30", "Пн,Ср в 10:30", new DateTime(2025, 1, 20, 10, 30, 0).ToString() },
                new[] { "41.08:05:00", "Каждый день в 08:05", new DateTime(2025, 1, 16, 8, 5, 0).ToString() },
                new[] { "43.18:45:00", "Каждые 3 дней в 18:45", new DateTime(2025, 1, 18, 18, 45, 0).ToString() }
            };
            foreach (var c in cases)
            {
                var period = new ClientPeriod();
                period.Parse(c[0]);
                // No owner is needed: only the period and the last update time feed GetNextDate.
                var profile = new Profile(null);
                profile.SetPeriod(period);
                profile.SetDateTime(last);
                Assert.Equal(c[1], period.GetText());
                Assert.Equal(c[2], profile.GetNextDate().ToString());
            }
        }
    }
}
