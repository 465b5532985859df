using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModuleUpdate.Profile;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        internal static ModuleUpdate.Core.System StartServer(int port)
        {
            Files.Write("server.xml", "<SysConfig><SourceDir dir=\"C:\\data\"/><Address arg=\"127.0.0.1\"/>" +
                                      "<Port arg=\"" + port + "\"/><Profiles path=\"sprofiles\"/>" +
                                      "<FileProfile filename=\"sprofiles.xml\"/><FileClients filename=\"clients.xml\"/></SysConfig>");
            var system = new ModuleUpdate.Core.System();
            system.Start("server.xml");
            return system;
        }

        [Fact]
        public void Update_writes_the_scenario_of_the_masked_files_and_the_profile_hash()
        {
            using (new WorkFolder())
            {
                Files.Write(@"C:\data\src\a.txt", "first");
                Directory.CreateDirectory(@"C:\data\src\sub");
                Files.Write(@"C:\data\src\sub\b.txt", "second");
                var system = StartServer(Files.FreePort());
                try
                {
                    var profile = system.GetManagerProfile().AddProfile("main", true, "основной");
                    profile.CreateMask("src", new List<string> { "*.*" }, "out");
                    profile.Update();

                    var scenario = new FileScript();
                    scenario.Load(@"sprofiles\main.xml.scn");
                    Assert.Equal("main.xml", scenario.ProFilename);
                    var files = scenario.GetFileCollection().ToDictionary(f => Files.Norm(f.ClientPath));
                    Assert.Equal(2, files.Count);
                    Assert.Equal(Files.Md5(@"C:\data\src\a.txt"), files[@"out\a.txt"].GetHash());
                    Assert.Equal(Files.Md5(@"C:\data\src\sub\b.txt"), files[@"out\sub\b.txt"].GetHash());
                    Assert.Equal(Files.Md5(@"sprofiles\main.xml"), profile.Hash);
                    Assert.Equal(Status_.Sync, profile.Status);
                }
                finally
                {
                    system.Stop();
                }
            }
        }
    }
}
