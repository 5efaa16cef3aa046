// Stand-in for the welding system (the device): the update of a module over the network. An object that holds the
// update state attributes (0x7C00-0x7C03 on a presence manager: files come by FTP; 0x7780-0x7783 on a module: files
// come by HTTP) runs this state machine: ReceiveFiles, InstallUpdate (completion 0 to 100 while the state stays
// InstallingUpdate, each received file checked against its LE header and put into the module's next OTHER flash region,
// or an error text), SwitchToUpdate (the module restarts into what it installed, if anything; every connection drops
// meanwhile).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace WeldingSystem
{
    /// <summary>One object that takes updates over the network, and where its update stands.</summary>
    internal sealed class UpdateTarget
    {
        public DeviceObject Obj;
        public uint StateId;
        public bool Ftp;
        public byte State;
        public int Completion;
        public string Error = string.Empty;
        public List<(string Name, byte[] Data)> Batch = new List<(string, byte[])>();
        public int Checked;
        public DateTime InstallStart;
        public bool Installing;
        public int RegionsUsed;
        public List<Action> Installed = new List<Action>();
    }

    internal sealed partial class SystemModel
    {
        // State, command, completion and error attributes follow each other (FTPManager, HTTPManager).
        private const uint FtpStateAttribute = 0x7C00, HttpStateAttribute = 0x7780;

        // Commands and the states they lead to share their numbers, in the order of the updater's TCPUpdateCommand.
        private const byte Idle = 0, ReceiveFiles = 1, InstallUpdate = 2, SwitchToUpdate = 3;

        private readonly List<UpdateTarget> targets = new List<UpdateTarget>();
        private int installMs, switchMs;
        private uint otherType, ipAttribute;

        /// <summary>Folder the FTP server writes received files to.</summary>
        public string FtpFolder { get; set; }

        /// <summary>True when an object takes files over FTP.</summary>
        public bool TakesFtp => targets.Any(t => t.Ftp);

        /// <summary>True when an object takes files over HTTP.</summary>
        public bool TakesHttp => targets.Any(t => !t.Ftp);

        private void FindUpdateTargets(JsonElement root)
        {
            installMs = root.TryGetProperty("installMs", out var im) ? im.GetInt32() : 3000;
            switchMs = root.TryGetProperty("switchMs", out var sm) ? sm.GetInt32() : 4000;
            otherType = LealIds.Get("FirmwareFileType", "OTHER");
            ipAttribute = LealIds.Get("Attributes", "Ethernet.IPAddress");
            foreach (var o in objects)
            {
                foreach (uint id in new[] { FtpStateAttribute, HttpStateAttribute })
                {
                    if (Enumerable.Range(0, 4).All(i => o.Attributes.ContainsKey(id + (uint)i)))
                    {
                        targets.Add(new UpdateTarget { Obj = o, StateId = id, Ftp = id == FtpStateAttribute });
                    }
                }
            }
        }

        /// <summary>True while an object that takes files over FTP is receiving them.</summary>
        public bool FtpReceiving
        {
            get
            {
                lock (this)
                {
                    return targets.Any(t => t.Ftp && t.State == ReceiveFiles && Online(t.Obj.Module));
                }
            }
        }

        /// <summary>The HTTP update target receiving files: the one of the module whose address is given (a request
        /// through the proxy), else the first one receiving.</summary>
        public UpdateTarget HttpTarget(System.Net.IPAddress moduleAddress)
        {
            uint? ip = moduleAddress == null ? null : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(moduleAddress.GetAddressBytes());
            return targets.FirstOrDefault(t => !t.Ftp && t.State == ReceiveFiles && Online(t.Obj.Module)
                && (ip == null || (t.Obj.Module.Base.Attributes.TryGetValue(ipAttribute, out var a) && Convert.ToUInt32(a.Value) == ip)));
        }

        /// <summary>Checks and installs the files, completion rising over the install time.</summary>
        public void StartInstall(UpdateTarget t, List<(string, byte[])> files)
        {
            t.Batch = files;
            t.Checked = 0;
            t.Completion = 0;
            t.Error = files.Count == 0 ? "no files received" : string.Empty;
            t.Installing = files.Count > 0;
            t.InstallStart = DateTime.UtcNow;
            Show(t);
        }

        /// <summary>Moves every install on to where the time since its start has got it.</summary>
        public void AdvanceInstalls()
        {
            foreach (var t in targets.Where(x => x.Installing))
            {
                int n = t.Batch.Count;
                int percent = (int)Math.Min(100, (DateTime.UtcNow - t.InstallStart).TotalMilliseconds * 100 / Math.Max(1, installMs));
                while (t.Checked < n && percent >= t.Checked * 100 / n && t.Installing)
                {
                    var (name, data) = t.Batch[t.Checked];
                    var regions = t.Obj.Module.Regions.Where(r => r.Type == otherType).ToList();
                    var reg = t.RegionsUsed < regions.Count ? regions[t.RegionsUsed] : null;
                    bool le = data.Length >= 2 && data[0] == 'L' && data[1] == 'E';
                    if (!le || !FirmwareHeader.TryRead(data, out string version, out uint checksum))
                    {
                        t.Error = $"{name}: {(le ? "size or checksum differs from its LE header" : "no LE header")}";
                    }
                    else if (reg == null || data.Length > reg.Size)
                    {
                        t.Error = $"{name}: no flash region takes {data.Length} bytes";
                    }
                    else
                    {
                        t.Installed.Add(() => { reg.Content = data; Apply(reg, version, checksum); });
                        t.RegionsUsed++;
                        t.Checked++;
                        Console.WriteLine($"[device] {t.Obj.Module.Name}: installed {name} into {reg.Name} (version {version}, checksum 0x{checksum:X8})");
                        continue;
                    }
                    t.Installing = false;
                    t.Completion = t.Checked * 100 / n;
                    Console.WriteLine($"[device] {t.Obj.Module.Name}: install failed, {t.Error}");
                }
                if (t.Installing)
                {
                    t.Completion = percent;
                    t.Installing = percent < 100;
                }
                Show(t);
            }
        }

        // A written update command: the module's answer to it.
        private void UpdateCommand(DeviceObject o, uint id, ref Action after)
        {
            var t = targets.FirstOrDefault(x => x.Obj == o && x.StateId + 1 == id);
            if (t == null)
            {
                return;
            }
            byte command = Convert.ToByte(o.Attributes[id].Value);
            switch (command)
            {
                case Idle:
                case ReceiveFiles:
                    t.State = command;
                    t.Installing = false;
                    t.Completion = 0;
                    t.Error = string.Empty;
                    t.RegionsUsed = 0;
                    t.Installed.Clear();
                    if (t.Ftp)
                    {
                        Array.ForEach(Directory.GetFiles(FtpFolder), File.Delete);
                    }
                    break;
                case InstallUpdate:
                    if (t.State != ReceiveFiles)
                    {
                        throw new DeviceError(errBad, alidBad, "not receiving files");
                    }
                    t.State = InstallUpdate;
                    if (t.Ftp)
                    {
                        StartInstall(t, Directory.GetFiles(FtpFolder).OrderBy(File.GetLastWriteTimeUtc)
                            .Select(f => (Path.GetFileName(f), File.ReadAllBytes(f))).ToList());
                    }
                    break;
                case SwitchToUpdate:
                    var m = o.Module;
                    t.State = SwitchToUpdate;
                    m.OnRestart.AddRange(t.Installed);
                    m.OnRestart.Add(() => { t.State = Idle; t.Completion = 0; t.RegionsUsed = 0; t.Installed.Clear(); Show(t); });
                    after = () =>
                    {
                        lock (this)
                        {
                            Restart(m, false);
                            m.BackAt = DateTime.UtcNow.AddMilliseconds(switchMs);
                        }
                        HostRestarting?.Invoke(switchMs);
                    };
                    break;
                default:
                    throw new DeviceError(errBad, alidBad, $"update command {command} not known");
            }
            Show(t);
        }

        // The update attributes report the target's state.
        private static void Show(UpdateTarget t)
        {
            var a = t.Obj.Attributes;
            a[t.StateId].Value = a[t.StateId].Stored = t.State;
            a[t.StateId + 2].Value = a[t.StateId + 2].Stored = (byte)t.Completion;
            a[t.StateId + 3].Value = a[t.StateId + 3].Stored = t.Error;
        }
    }
}
