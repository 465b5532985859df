/*
 * Talks to other local processes over named pipes around a file update. UnlockUTS and DeUnlockUTS
 * each write one fixed four-byte code to the ShellPipe pipe, and UpdateProcess.Fixed calls them
 * just before and just after copying files from the temp folder. UnlockFiles checks whether the
 * files of an update can be opened exclusively and then sends an unlock request to the
 * processkiller pipe. SendEndUpdate tells that same pipe the update is done. A private flag, set
 * when locked files are reported, makes later UnlockFiles calls return at once until SendEndUpdate
 * clears it. Pipe failures are logged or ignored rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Pipes;
using ModuleClient.Core;
using ModuleClient.Profile;

namespace ModuleClient.ProcessKiller
{
    public class Killer
    {
        /// <summary>
        /// Used only to read the main directory when UnlockFiles builds paths for relative file
        /// names.
        /// </summary>
        private readonly ModuleClient.Core.System _system;
        /// <summary>
        /// Set when UnlockFiles reports locked files; while it is set, UnlockFiles returns at once.
        /// Only SendEndUpdate clears it.
        /// </summary>
        private bool _sendSignal;

        public Killer(ModuleClient.Core.System system)
        {
            _system = system;
        }

        public void UnlockUTS()
        {
            NamedPipeClientStream pipeClient = null;
            try
            {
                // Write-only client on the local machine; if no server answers within ten seconds,
                // Connect throws and the catch logs the message.
                pipeClient = new NamedPipeClientStream(".", "ShellPipe", PipeDirection.Out, PipeOptions.Asynchronous);
                pipeClient.Connect(10000);
                const uint sendSignal = 1149763586;
                // BitConverter lays out the four bytes in the machine's own byte order.
                var buffer = BitConverter.GetBytes(sendSignal);
                pipeClient.Write(buffer, 0, 4);
                pipeClient.Close();
                pipeClient.Dispose();
            }
            catch (Exception e)
            {
                Trace.TraceError("[UpdateProcess]: Unable to connect to named pipe. {0}", e.Message);
                if (pipeClient != null) pipeClient.Dispose();
            }
        }

        public void DeUnlockUTS()
        {
            NamedPipeClientStream pipeClient = null;
            try
            {
                pipeClient = new NamedPipeClientStream(".", "ShellPipe", PipeDirection.Out, PipeOptions.Asynchronous);
                pipeClient.Connect(10000);
                // Same message shape as UnlockUTS with the next value up.
                const uint sendSignal = 1149763587;
                var buffer = BitConverter.GetBytes(sendSignal);
                pipeClient.Write(buffer, 0, 4);
                pipeClient.Close();
                pipeClient.Dispose();
            }
            catch (Exception e)
            {
                Trace.TraceError("[UpdateProcess]: Unable to connect to named pipe. {0}", e.Message);
                if (pipeClient != null) pipeClient.Dispose();
            }
        }

        public void SendEndUpdate()
        {
            NamedPipeClientStream pipeClient = null;
            try
            {
                // Cleared before connecting, so UnlockFiles works again even when this message
                // cannot be delivered.
                _sendSignal = false;
                pipeClient = new NamedPipeClientStream(".", "processkiller", PipeDirection.InOut, PipeOptions.None);
                pipeClient.Connect(1000);
                // The sender name goes first and the message text second, the same framing
                // UnlockFiles uses on this pipe.
                StreamString ss = new StreamString(pipeClient);
                ss.WriteString("Updater");
                ss.WriteString("Update done.");
                pipeClient.Close();
            }
            catch (Exception e)
            {
                Log.WriteLog("Ошибка завершения разблокировки файлов: " + e.Message, Log.LogType.Error);
                if (pipeClient != null) pipeClient.Dispose();
            }
        }

        /// <summary>
        /// Просим разблокировать файлы для обновления.
        /// </summary>
        public void UnlockFiles(IEnumerable<SFile> files)
        {
            // After one report of locked files, further requests are skipped until SendEndUpdate.
            if (_sendSignal) return;
            NamedPipeClientStream pipeClient = null;
            StreamString ss = null;
            try
            {
                pipeClient = new NamedPipeClientStream(".", "processkiller", PipeDirection.InOut, PipeOptions.None);
                // A failed connect is ignored: the lock check below still runs, but with ss null
                // nothing is sent.
                pipeClient.Connect(1000);
                ss = new StreamString(pipeClient);
            }
            catch (Exception)
            {
                // ignored
            }
            bool locked = false;
            var filename = "";
            // если все файлы не заблокированы не будем никого убивать
            try
            {
                // The first file that cannot be opened ends the loop, so only that one name is
                // logged.
                foreach (SFile sFile in files)
                {
                    // A file with a null name keeps the previous value of filename, so the
                    // previous path is checked again.
                    if (sFile.Filename != null)
                    {
                        // A colon marks an absolute path such as C:\x; any other name is joined to
                        // the configured main directory with a backslash.
                        if (sFile.Filename.IndexOf(":") != -1)
                            filename = sFile.Filename;
                        else
                            filename = _system.GetConfig().MainDir + "\\" + sFile.Filename;
                    }
                    if (File.Exists(filename))
                    {
                        // Read-write access with FileShare.None fails with IOException while
                        // another handle is open, and with UnauthorizedAccessException for
                        // read-only or denied files; on success the file is closed at once.
                        FileStream fileStream = File.Open(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                        fileStream.Close();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.WriteLog("Файл заблокирован: " + filename, Log.LogType.Error);
                locked = true;
            }
          
            try
            {
                if (pipeClient != null)
                {
                    if (ss != null)
                    {
                        ss.WriteString("Updater");
                        ss.WriteString("Please unlock files for update.");
                        if (locked == true)
                        {
                            _sendSignal = true;
                            ss.WriteString("I think they are locked.");
                        }
                        else
                            ss.WriteString("I think they are not locked.");
                        // Waits for one reply line from the server before closing; the reply text
                        // is not used.
                        ss.ReadString();
                    }
                    pipeClient.Close();
                }
            }
            catch (Exception)
            {
                pipeClient.Close();
            }
        }
    }
}
