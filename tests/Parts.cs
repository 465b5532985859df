using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Starts the server and the client engine in the current folder, each with its own config
    /// file, folders and port.
    /// </summary>
    internal static class Parts
    {
        public static readonly string Past = new DateTime(2000, 1, 1).ToString();

        public static ModuleUpdate.Core.System StartServer(int port)
        {
            File.WriteAllText("server.xml", "<SysConfig><SourceDir dir=\"C:\\data\"/><Address arg=\"127.0.0.1\"/>" +
                                      "<Port arg=\"" + port + "\"/><Profiles path=\"sprofiles\"/>" +
                                      "<FileProfile filename=\"sprofiles.xml\"/><FileClients filename=\"clients.xml\"/></SysConfig>");
            var system = new ModuleUpdate.Core.System();
            system.Start("server.xml");
            return system;
        }

        /// <summary>
        /// Writes a server profile file with a block "src" -> "out" under the mask *.*, and lists
        /// every profile file in sprofiles.xml.
        /// </summary>
        public static void ServerProfile(string name, string info)
        {
            Directory.CreateDirectory("sprofiles");
            File.WriteAllText(@"sprofiles\" + name + ".xml",
                        "<Profile><ProfileInfo name=\"" + name + "\" description=\"\" " + info + "/>" +
                        "<Block directory=\"src\" outDirectory=\"out\"><Mask text=\"*.*\"/></Block></Profile>");
            File.WriteAllText("sprofiles.xml", "<ProfileCollection>" +
                        string.Concat(Directory.GetFiles("sprofiles", "*.xml").Select(f => "<Profile filename=\"" + Path.GetFileName(f) + "\"/>")) +
                        "</ProfileCollection>");
        }

        public static ModuleClient.Core.System StartClient(int port)
        {
            File.WriteAllText("client.xml", "<SysConfig><TargetDir dir=\"C:\\client\"/><FileProfile filename=\"cprofiles.xml\"/>" +
                                      "<Address arg=\"127.0.0.1\"/><Port arg=\"" + port + "\"/><ProfilesPath arg=\"cprofiles\"/>" +
                                      "<TimeoutFiles arg=\"1\"/><Tmp arg=\"ctmp\"/></SysConfig>");
            var system = new ModuleClient.Core.System();
            system.Start("client.xml");
            return system;
        }

        /// <summary>
        /// Waits until the server has finished a session with the client of that id.
        /// </summary>
        public static void WaitSession(ModuleUpdate.Core.System server, uint id)
        {
            Files.Wait(() => server.GetClient(id) != null && !server.GetClient(id).Connection);
            Thread.Sleep(300);
        }
    }
}
