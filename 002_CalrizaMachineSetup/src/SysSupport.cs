/*
 * Copies the support starter program with CalrizaDeployer, runs it, and reads a machine GUID from
 * a server on the local named pipe "calriza". Install runs Start only after the deploy succeeded;
 * Start runs the starter from the deploy directory and waits for it. ReadMachineGuidId keeps a
 * background thread connecting to the pipe until a long enough reply arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using MachineSetup.Utils;

namespace Calriza.MachineSetup
{
    public class SysSupport
    {
        /// <summary>
        /// Files handed to CalrizaDeployer.DeployFiles; Start runs the one listed here from the
        /// deploy target directory.
        /// </summary>
        private readonly List<string> _files;

        public SysSupport()
        {
            _files = new List<string>();
            _files.Add("Calriza.Sys.SupportStarter.exe");
        }

        public bool Install()
        {
            // Start is skipped when deploying fails, and both failure cases end in the same error
            // log and false.
            if (CalrizaDeployer.DeployFiles(_files))
            {
                if (Start())
                {
                    Globals.Log.Info("Instalacija Calriza support servisa uspješna.");
                    return true;
                }
            }
            Globals.Log.Error("Instalacija Calriza support servisa nije uspjela.");
            return false;
        }

        public string ReadMachineGuidId(int timeoutSeconds = 0)
        {
            try
            {
                string machineGuidId = null;
                // The thread writes machineGuidId and ends only through the break, so after a
                // successful Join the variable holds a reply of 30 or more characters.
                var thread = new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            Globals.Log.Debug("Pokušavam se spojiti na NamedPipe server");
                            using var pipeClient = new NamedPipeClientStream(".", "calriza", PipeDirection.InOut,
                                PipeOptions.None,
                                TokenImpersonationLevel.None);
                            // Waits at most one second for the server; a timeout throws, is logged
                            // below, and the loop tries again.
                            pipeClient.Connect(1000);
                            if (pipeClient.IsConnected)
                            {
                                var ss = new StreamString(pipeClient);
                                var serverName = ss.ReadString();
                                // The server sends its name first; only when it is exactly
                                // "Calriza Support" is the request written, otherwise the pipe is
                                // closed and the loop retries.
                                if (serverName == "Calriza Support")
                                {
                                    ss.WriteString("machineguidid");
                                    machineGuidId = ss.ReadString();
                                    if (!string.IsNullOrEmpty(machineGuidId) && machineGuidId.Length > 29)
                                        break;
                                }
                                pipeClient.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            Globals.Log.DebugFormat("Čitanje MachineGuidId-a neuspješno. {0}", e.Message);
                        }
                    }
                });
                thread.IsBackground = true;
                thread.Start();
                // With a positive timeout, e.g. 5, the caller waits 5000 ms and gets null if no
                // valid reply came; with zero or a negative value it waits without limit.
                if (timeoutSeconds > 0)
                {
                    var isSuccesfull = thread.Join(timeoutSeconds * 1000);
                    if (isSuccesfull)
                    {
                        Globals.Log.DebugFormat("Čitanje MachineGuidId-a uspješno.");
                        return machineGuidId;
                    }
                    thread.Abort();
                }
                else
                {
                    thread.Join();
                    Globals.Log.DebugFormat("Čitanje MachineGuidId-a uspješno.");
                    return machineGuidId;
                }
            }
            catch (Exception e)
            {
                Globals.Log.DebugFormat("Čitanje MachineGuidId-a neuspješno. {0}", e.Message);
            }
            return null;
        }

        public bool Start()
        {
            Globals.Log.Info("Pokrećem servis za podršku");
            var process = OsUtils.StartProcess(Path.Combine(FileLocations.DeployTargetDirectory(), "Calriza.Sys.SupportStarter.exe"),
                null, FileLocations.DeployTargetDirectory());
            if (process != null)
            {
                // Returns true only after the starter exits and a further three seconds pass.
                process.WaitForExit();
                Thread.Sleep(3000);
                return true;
            }
            Globals.Log.Error("Calriza support servis nije uspješno pokrenut!");
            return false;
        }


    }
}
