// Stand-in for the welding system (the device): the system loaded from a JSON system description (modules, their objects
// and typed attributes, flash regions and contents) and every answer it gives, computed from the description and from
// what it received. Ids come from the LEAL replacement's enums (names in the description) or plain numbers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using LEAL.Support;

namespace WeldingSystem
{
    /// <summary>An error the device answers with: ArcLink error code and alert id (ALID).</summary>
    internal sealed class DeviceError : Exception
    {
        public int Error { get; }
        public int Alid { get; }

        public DeviceError(int error, int alid, string text) : base(text)
        {
            Error = error;
            Alid = alid;
        }
    }

    /// <summary>Resolves the names a description uses (members of the LEAL replacement's enums and constants) or numbers.</summary>
    internal static class LealIds
    {
        private static readonly Type[] Types = typeof(ArcLinkWire).Assembly.GetTypes();

        /// <summary>Value of <paramref name="member"/> in the enum (or class constant) named <paramref name="typeName"/>;
        /// "Attributes.General.SSN" style names look in nested enums; numbers ("520", "0x7C00") pass through.</summary>
        public static uint? Find(string typeName, string member)
        {
            if (TryNumber(member, out uint n))
            {
                return n;
            }
            var parts = (typeName + "." + member).Split('.');
            Type t = Types.FirstOrDefault(x => !x.IsNested && x.Name == parts[0]);
            int i = 1;
            for (; t != null && i < parts.Length - 1; i++)
            {
                t = t.GetNestedType(parts[i]);
            }
            if (t == null)
            {
                return null;
            }
            if (t.IsEnum)
            {
                return Enum.TryParse(t, parts[i], false, out object v) ? (uint)Convert.ToInt64(v) : null;
            }
            var f = t.GetField(parts[i], BindingFlags.Public | BindingFlags.Static);
            return f == null ? null : (uint)Convert.ToInt64(f.GetValue(null));
        }

        /// <summary>Like <see cref="Find"/> but fails loudly.</summary>
        public static uint Get(string typeName, string member)
        {
            return Find(typeName, member) ?? throw new InvalidDataException($"{typeName}.{member} is not known to the LEAL replacement");
        }

        /// <summary>Value of the member, or the fallback when the LEAL replacement does not name it.</summary>
        public static int Or(string typeName, string member, int fallback) => Find(typeName, member) is uint v ? (int)v : fallback;

        public static bool TryNumber(string s, out uint n)
        {
            s = s.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return uint.TryParse(s.AsSpan(2), System.Globalization.NumberStyles.HexNumber, null, out n);
            }
            return uint.TryParse(s, out n);
        }
    }

    internal sealed class DeviceAttribute
    {
        public WireType Type;
        public object Value;
        public object Stored;
        public bool Volatile;
    }

    internal sealed class DeviceObject
    {
        public int Id;
        public int Embedded;
        public uint Class;
        public Module Module;
        public Dictionary<uint, DeviceAttribute> Attributes = new Dictionary<uint, DeviceAttribute>();
    }

    internal sealed class FlashRegion
    {
        public uint Type, Address, Size;
        public string Name;
        public byte[] Content;
        public List<(DeviceObject Obj, uint Id)> VersionAttributes = new List<(DeviceObject, uint)>();
        public List<(DeviceObject Obj, uint Id)> ChecksumAttributes = new List<(DeviceObject, uint)>();
    }

    internal sealed class Module
    {
        public string Name;
        public ushort Ssn, Vendor;
        public List<DeviceObject> Objects = new List<DeviceObject>();
        public List<FlashRegion> Regions = new List<FlashRegion>();
        public bool InBoot, HostsConnection, Restarting;
        public DateTime BackAt;
        public bool HeartbeatDisabled;
        public FlashRegion FileRegion;
        public MemoryStream FileData;
        public uint FileSize;
        public List<Action> OnRestart = new List<Action>();
        public DeviceObject Base => Objects[0];
    }

    /// <summary>The device: its modules and objects and the answers to each request.</summary>
    internal sealed partial class SystemModel
    {
        private readonly List<Module> modules = new List<Module>();
        private readonly List<DeviceObject> objects = new List<DeviceObject>();
        private readonly int restartMs;

        // General attributes the device computes from its state rather than from the description.
        private readonly uint? aClass, aSsn, aVendor, aEmbedded, aObjNum, aNumObjs, aInBoot, aBus, aRemap, aReset, aHeartbeat;
        private readonly uint bootBit;
        private readonly int errNotFound, alidAttr, alidObj, alidBusy, alidNotRunning, errBad, alidBad;
        private readonly uint actReadFlashRecords, actCloseFile;

        /// <summary>Raised when a module that carries the host connection restarts: the server drops its
        /// connections and refuses new ones for the given milliseconds.</summary>
        public event Action<int> HostRestarting;

        public int ModuleCount => modules.Count;

        /// <summary>Time the device takes to write one page of a file transfer ("pageMs", default 0).</summary>
        public int PageMs { get; }

        public SystemModel(string descriptionPath)
        {
            uint? G(string n) => LealIds.Find("Attributes", "General." + n);
            aClass = G("Class"); aSsn = G("SSN"); aVendor = G("VendorID"); aEmbedded = G("EmbeddedObjectNumber");
            aObjNum = G("Object_number"); aNumObjs = G("Number_of_objects"); aInBoot = G("In_bootstrap");
            aBus = G("Bus_available"); aRemap = G("RemapBus"); aReset = G("Reset"); aHeartbeat = G("Heartbeat_Disable");
            bootBit = LealIds.Find("ObjectClass", "BootStrap") ?? 0;
            errNotFound = LealIds.Or("ErrorCode", "NotFound", 1);
            alidAttr = ArcLinkWire.AlidAttributeNotFound;
            alidObj = ArcLinkWire.AlidObjectNotFound;
            alidBusy = LealIds.Or("AlertCode", "Busy", 3);
            alidNotRunning = LealIds.Or("AlertCode", "ObjNotRunning", 2);
            errBad = LealIds.Or("ErrorCode", "InvalidRequest", 5);   // a request the device cannot carry out
            alidBad = LealIds.Or("AlertCode", "None", 0);
            actReadFlashRecords = LealIds.Find("Actions", "General.READ_FL_REC_ACT") ?? uint.MaxValue;
            actCloseFile = LealIds.Find("Actions", "General.CloseFile") ?? uint.MaxValue;

            string folder = Path.GetDirectoryName(Path.GetFullPath(descriptionPath));
            using var doc = JsonDocument.Parse(File.ReadAllText(descriptionPath),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var root = doc.RootElement;
            restartMs = root.TryGetProperty("restartMs", out var rm) ? rm.GetInt32() : 1500;
            PageMs = root.TryGetProperty("pageMs", out var pm) ? pm.GetInt32() : 0;
            uint ethernet = LealIds.Find("ObjectClass", "Ethernet") ?? uint.MaxValue;
            foreach (var jm in root.GetProperty("modules").EnumerateArray())
            {
                var m = new Module
                {
                    Name = jm.TryGetProperty("name", out var nm) ? nm.GetString() : "module" + modules.Count,
                    Ssn = (ushort)Number(jm.GetProperty("ssn")),
                    Vendor = (ushort)LealIds.Get("LEALObject", Text(jm.GetProperty("vendor"))),
                };
                foreach (var jo in jm.GetProperty("objects").EnumerateArray())
                {
                    var o = new DeviceObject { Id = objects.Count, Embedded = m.Objects.Count, Module = m, Class = LealIds.Get("ObjectClass", Text(jo.GetProperty("class"))) };
                    if (jo.TryGetProperty("attributes", out var ja))
                    {
                        foreach (var p in ja.EnumerateObject())
                        {
                            o.Attributes[LealIds.Get("Attributes", p.Name)] = ParseAttribute(p.Value, p.Name);
                        }
                    }
                    m.HostsConnection |= o.Class == ethernet;
                    m.Objects.Add(o);
                    objects.Add(o);
                }
                if (jm.TryGetProperty("flash", out var jf))
                {
                    foreach (var jr in jf.EnumerateArray())
                    {
                        var r = new FlashRegion
                        {
                            Type = LealIds.Get("FirmwareFileType", Text(jr.GetProperty("type"))),
                            Name = jr.TryGetProperty("name", out var rn) ? rn.GetString() : Text(jr.GetProperty("type")),
                            Address = Number(jr.GetProperty("address")),
                            Size = Number(jr.GetProperty("size")),
                        };
                        r.Content = jr.TryGetProperty("content", out var rc) ? File.ReadAllBytes(Path.Combine(folder, rc.GetString())) : Array.Empty<byte>();
                        if (r.Content.Length > r.Size)
                        {
                            throw new InvalidDataException($"{m.Name}: content of flash region {r.Name} is larger than the region");
                        }
                        AddTargets(m, jr, "version", r.VersionAttributes, WireType.String);
                        AddTargets(m, jr, "checksum", r.ChecksumAttributes, WireType.UInt);
                        if (r.Content.Length > 0)
                        {
                            // what the flash holds decides what the module reports
                            if (!FirmwareHeader.TryRead(r.Content, out string version, out uint checksum))
                            {
                                throw new InvalidDataException($"{m.Name}: content of flash region {r.Name} does not match its header");
                            }
                            Apply(r, version, checksum);
                        }
                        m.Regions.Add(r);
                    }
                }
                modules.Add(m);
            }
            FindUpdateTargets(root);
        }

        // "General.SW_VERS_ATTR" names an attribute of the module's base object, "1:WeldController.X" one of its embedded object 1.
        private static void AddTargets(Module m, JsonElement jr, string key, List<(DeviceObject, uint)> list, WireType type)
        {
            if (!jr.TryGetProperty(key, out var ja))
            {
                return;
            }
            foreach (var e in ja.EnumerateArray())
            {
                var s = e.GetString();
                int colon = s.IndexOf(':');
                var o = m.Objects[colon < 0 ? 0 : int.Parse(s[..colon])];
                uint id = LealIds.Get("Attributes", s[(colon + 1)..]);
                if (!o.Attributes.TryGetValue(id, out var a) || a.Type != type)
                {
                    throw new InvalidDataException($"{m.Name}: flash target {s} is not a {type} attribute of the object");
                }
                list.Add((o, id));
            }
        }

        private static DeviceAttribute ParseAttribute(JsonElement e, string name)
        {
            var a = new DeviceAttribute { Volatile = e.TryGetProperty("volatile", out var v) && v.GetBoolean() };
            var p = e.EnumerateObject().FirstOrDefault(x => x.Name != "volatile");
            if (!Enum.TryParse(p.Name, true, out a.Type) || p.Value.ValueKind == JsonValueKind.Undefined)
            {
                throw new InvalidDataException($"Attribute {name}: expected one of byte, bool, ushort, uint, string, bytes");
            }
            a.Value = a.Stored = a.Type switch
            {
                WireType.Bool => p.Value.GetBoolean(),
                WireType.String => p.Value.GetString(),
                WireType.Bytes => Convert.FromHexString(p.Value.GetString()),
                WireType.Byte => (byte)Number(p.Value),
                WireType.UShort => (ushort)Number(p.Value),
                _ => (object)Number(p.Value),
            };
            return a;
        }

        private static string Text(JsonElement e) => e.ValueKind == JsonValueKind.Number ? e.GetRawText() : e.GetString();

        private static uint Number(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.Number)
            {
                return e.GetUInt32();
            }
            return LealIds.TryNumber(e.GetString(), out uint n) ? n : throw new InvalidDataException("Not a number: " + e.GetString());
        }

        // ---- state ----

        private bool Online(Module m)
        {
            if (m.Restarting && DateTime.UtcNow >= m.BackAt)
            {
                m.Restarting = false;
                foreach (var o in m.Objects)
                {
                    foreach (var a in o.Attributes.Values)
                    {
                        a.Value = a.Stored;   // unsaved volatile values are lost on restart
                    }
                }
                m.OnRestart.ForEach(a => a());
                m.OnRestart.Clear();
            }
            return !m.Restarting;
        }

        /// <summary>The module drops off the bus and comes back after the restart time, in or out of bootstrap.</summary>
        private void Restart(Module m, bool toBoot)
        {
            m.InBoot = toBoot;
            m.Restarting = true;
            m.BackAt = DateTime.UtcNow.AddMilliseconds(restartMs);
            m.FileRegion = null;
            m.FileData = null;
            Console.WriteLine($"[device] {m.Name} (SSN {m.Ssn}) restarts{(toBoot ? " into bootstrap" : string.Empty)}");
        }

        private Action RestartAll(IEnumerable<Module> which, Func<Module, bool> toBoot)
        {
            var list = which.ToList();
            foreach (var m in list)
            {
                Restart(m, toBoot(m));
            }
            return list.Any(m => m.HostsConnection) ? () => HostRestarting?.Invoke(restartMs) : null;
        }

        private bool AllOnline => modules.All(Online);

        private DeviceObject Obj(int id, string service)
        {
            if (id < 0 || id >= objects.Count || !Online(objects[id].Module))
            {
                throw new DeviceError(errNotFound, alidObj, $"object {id} not found ({service})");
            }
            return objects[id];
        }

        private Module ModuleOf(int id, string service) => Obj(id, service).Module;

        // Value and type of an attribute, computed ones first.
        private bool TryGet(DeviceObject o, uint id, out WireType type, out object value, out DeviceAttribute stored)
        {
            stored = null;
            var m = o.Module;
            bool isBase = o.Embedded == 0;
            (type, value) = id switch
            {
                _ when id == aClass => (WireType.UShort, (object)(ushort)(o.Class | (isBase && m.InBoot ? bootBit : 0))),
                _ when id == aSsn => (WireType.UShort, m.Ssn),
                _ when id == aVendor => (WireType.UShort, m.Vendor),
                _ when id == aEmbedded => (WireType.Byte, (byte)o.Embedded),
                _ when id == aObjNum => (WireType.Byte, (byte)o.Id),
                _ when id == aNumObjs => (WireType.Byte, (byte)objects.Count),
                _ when id == aBus || id == aRemap => (WireType.Bool, AllOnline),
                _ when isBase && id == aInBoot => (WireType.Bool, m.InBoot),
                _ when isBase && id == aReset => (WireType.Bool, false),
                _ when isBase && id == aHeartbeat => (WireType.Bool, m.HeartbeatDisabled),
                _ => (default(WireType), null),
            };
            if (value != null)
            {
                return true;
            }
            if (o.Attributes.TryGetValue(id, out stored))
            {
                type = stored.Type;
                value = stored.Value;
                return true;
            }
            return false;
        }

        private DeviceError AttributeNotFound(int obj, uint id) => new DeviceError(errNotFound, alidAttr, $"attribute {id} of object {obj} not found");

        // ---- requests ----

        /// <summary>Answers one request; <paramref name="after"/> runs once the reply is sent.</summary>
        public byte[] Handle(byte[] body, out Action after)
        {
            after = null;
            var r = new BinaryReader(new MemoryStream(body));
            var op = (WireOp)r.ReadByte();
            int obj = r.ReadInt32();
            uint id = r.ReadUInt32();
            try
            {
                lock (this)
                {
                    AdvanceInstalls();
                    return Answer(op, obj, id, r, ref after);
                }
            }
            catch (DeviceError e)
            {
                return ArcLinkWire.Error(e.Error, e.Alid);
            }
            catch (Exception e) when (e is EndOfStreamException || e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                return ArcLinkWire.Error(errBad, alidBad);
            }
        }

        private byte[] Answer(WireOp op, int obj, uint id, BinaryReader r, ref Action after)
        {
            switch (op)
            {
                case WireOp.SearchObjects:
                {
                    var ids = objects.Where(o => Online(o.Module)).Select(o => o.Id).ToArray();
                    return ArcLinkWire.Ok(w => { w.Write(ids.Length); Array.ForEach(ids, w.Write); });
                }
                case WireOp.SearchForObject:
                {
                    var found = objects.FirstOrDefault(o => o.Id >= obj && Online(o.Module) && o.Class == id);
                    return ArcLinkWire.Ok(w => w.Write(found?.Id ?? -1));
                }
                case WireOp.Read:
                case WireOp.ReadType:
                case WireOp.ReadEE:
                case WireOp.Exists:
                {
                    var o = Obj(obj, op.ToString());
                    bool exists = TryGet(o, id, out var type, out var value, out var stored);
                    if (op == WireOp.Exists)
                    {
                        return ArcLinkWire.Ok(w => w.Write(exists));
                    }
                    if (!exists)
                    {
                        throw AttributeNotFound(obj, id);
                    }
                    return op switch
                    {
                        WireOp.Read => ArcLinkWire.Ok(w => ArcLinkWire.WriteValue(w, type, value)),
                        WireOp.ReadType => ArcLinkWire.Ok(w => w.Write((byte)type)),
                        _ => ArcLinkWire.Ok(w => w.Write(stored?.Volatile ?? true)),
                    };
                }
                case WireOp.Write:
                    return Write(Obj(obj, "Write"), id, ArcLinkWire.ReadValue(r, out _), ref after);
                case WireOp.Action:
                    return DoAction(ModuleOf(obj, "Action"), id, ArcLinkWire.ReadBytes(r));
                case WireOp.ReadMemory:
                {
                    var m = ModuleOf(obj, "ReadMemory");
                    uint address = r.ReadUInt32(), size = r.ReadUInt32();
                    var reg = m.Regions.FirstOrDefault(x => address >= x.Address && (ulong)address + size <= (ulong)x.Address + x.Size)
                        ?? throw new DeviceError(errBad, alidBad, $"no flash region holds 0x{address:X8}+{size}");
                    var bytes = new byte[size];
                    Array.Fill(bytes, (byte)0xFF);   // erased flash beyond the content
                    long from = address - reg.Address;
                    if (from < reg.Content.Length)
                    {
                        Array.Copy(reg.Content, from, bytes, 0, Math.Min(size, reg.Content.Length - from));
                    }
                    return ArcLinkWire.Ok(w => ArcLinkWire.WriteBytes(w, bytes));
                }
                case WireOp.GetRegion:
                {
                    var reg = ModuleOf(obj, "GetRegion").Regions.FirstOrDefault(x => x.Type == id)
                        ?? throw new DeviceError(errNotFound, alidAttr, $"no flash region of type {id}");
                    return ArcLinkWire.Ok(w => { w.Write(reg.Address); w.Write(reg.Size); });
                }
                case WireOp.FileOpen:
                {
                    var m = ModuleOf(obj, "FileOpen");
                    uint address = r.ReadUInt32(), size = r.ReadUInt32();
                    if (m.FileData != null)
                    {
                        throw new DeviceError(alidBusy, alidBusy, "a file is already open");
                    }
                    m.FileRegion = m.Regions.FirstOrDefault(x => x.Address == address && size <= x.Size)
                        ?? throw new DeviceError(errBad, alidBad, $"no flash region at 0x{address:X8} takes {size} bytes");
                    m.FileSize = size;
                    m.FileData = new MemoryStream();
                    return ArcLinkWire.Ok();
                }
                case WireOp.FileData:
                {
                    var m = ModuleOf(obj, "FileData");
                    uint offset = r.ReadUInt32();
                    var data = ArcLinkWire.ReadBytes(r);
                    if (m.FileData == null || offset != m.FileData.Length || offset + data.Length > m.FileSize)
                    {
                        throw new DeviceError(alidNotRunning, alidNotRunning, "no open file at this offset");
                    }
                    m.FileData.Write(data);
                    return ArcLinkWire.Ok();
                }
                case WireOp.FileClose:
                    return CloseFile(ModuleOf(obj, "FileClose"));
                case WireOp.SaveFlash:
                    foreach (var a in ModuleOf(obj, "SaveFlash").Objects.SelectMany(o => o.Attributes.Values))
                    {
                        a.Stored = a.Value;
                    }
                    return ArcLinkWire.Ok();
                case WireOp.Reset:
                {
                    var m = ModuleOf(obj, "Reset");
                    after = RestartAll(new[] { m }, x => false);
                    return ArcLinkWire.Ok();
                }
                case WireOp.ResetSystem:
                    after = RestartAll(modules.Where(Online), x => false);
                    return ArcLinkWire.Ok();
                case WireOp.BootstrapBurst:
                {
                    bool enter = r.ReadBoolean();
                    var excluded = new HashSet<int>(Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()));
                    after = RestartAll(modules.Where(m => Online(m) && m.InBoot != enter && !excluded.Contains(m.Base.Id)), x => enter);
                    return ArcLinkWire.Ok();
                }
                default:
                    throw new DeviceError(errNotFound, alidAttr, "unknown request " + op);
            }
        }

        private byte[] Write(DeviceObject o, uint id, object value, ref Action after)
        {
            var m = o.Module;
            if (!TryGet(o, id, out var type, out _, out var stored))
            {
                throw AttributeNotFound(o.Id, id);
            }
            if (stored == null)
            {
                // Computed attributes: only the module controls can be written.
                if (id == aInBoot && type == WireType.Bool)
                {
                    if (Convert.ToBoolean(value) != m.InBoot)
                    {
                        after = RestartAll(new[] { m }, x => !x.InBoot);
                    }
                }
                else if (id == aReset)
                {
                    if (Convert.ToBoolean(value))
                    {
                        after = RestartAll(new[] { m }, x => false);
                    }
                }
                else if (id == aHeartbeat)
                {
                    m.HeartbeatDisabled = Convert.ToBoolean(value);
                }
                else
                {
                    throw new DeviceError(errBad, alidBad, $"attribute {id} is read-only");
                }
                return ArcLinkWire.Ok();
            }
            // Text is taken in the attribute's type: decimal or 0x hex numbers, true/false or 1/0.
            if (value is string text && type != WireType.String)
            {
                value = type == WireType.Bytes ? Convert.FromHexString(text)
                    : type == WireType.Bool && bool.TryParse(text, out bool b) ? b
                    : LealIds.TryNumber(text, out uint n) ? n : throw new FormatException(text);
            }
            stored.Value = type switch
            {
                WireType.String => Convert.ToString(value),
                WireType.Bytes => (byte[])value,
                WireType.Bool => Convert.ToBoolean(value),
                WireType.Byte => Convert.ToByte(value),
                WireType.UShort => Convert.ToUInt16(value),
                _ => Convert.ToUInt32(value),
            };
            if (!stored.Volatile)
            {
                stored.Stored = stored.Value;
            }
            UpdateCommand(o, id, ref after);
            return ArcLinkWire.Ok();
        }

        private byte[] DoAction(Module m, uint action, byte[] data)
        {
            if (action == actReadFlashRecords && data.Length >= 1)
            {
                // One page: record count, then 25-byte records (type, address, size big-endian; 15-byte name), 10 to a page.
                var page = m.Regions.Skip(data[0] * 10).Take(10).ToList();
                var ms = new MemoryStream();
                ms.Write(BigEndian((ushort)page.Count));
                foreach (var reg in page)
                {
                    ms.Write(BigEndian((ushort)reg.Type));
                    ms.Write(BigEndian(reg.Address));
                    ms.Write(BigEndian(reg.Size));
                    var name = new byte[15];
                    Encoding.ASCII.GetBytes(reg.Name, 0, Math.Min(15, reg.Name.Length), name, 0);
                    ms.Write(name);
                }
                return ArcLinkWire.Ok(w => ArcLinkWire.WriteBytes(w, ms.ToArray()));
            }
            if (action == actCloseFile)
            {
                if (m.FileData == null)
                {
                    throw new DeviceError(alidNotRunning, alidNotRunning, "no file open");
                }
                Console.WriteLine($"[device] {m.Name}: file transfer into {m.FileRegion.Name} closed after {m.FileData.Length} of {m.FileSize} bytes, flash unchanged");
                m.FileData = null;
                m.FileRegion = null;
                return ArcLinkWire.Ok(w => ArcLinkWire.WriteBytes(w, Array.Empty<byte>()));
            }
            throw new DeviceError(errNotFound, alidAttr, $"action {action} not found");
        }

        // The attributes that report a region's version and checksum take those of its content.
        private static void Apply(FlashRegion reg, string version, uint checksum)
        {
            foreach (var (o, a) in version == null ? new List<(DeviceObject, uint)>() : reg.VersionAttributes)
            {
                o.Attributes[a].Value = o.Attributes[a].Stored = version;
            }
            foreach (var (o, a) in reg.ChecksumAttributes)
            {
                o.Attributes[a].Value = o.Attributes[a].Stored = checksum;
            }
        }

        private static byte[] BigEndian(ushort v) => new[] { (byte)(v >> 8), (byte)v };

        private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        // The file goes into its flash region; the version and checksum of its header show once the module restarts.
        private byte[] CloseFile(Module m)
        {
            if (m.FileData == null)
            {
                throw new DeviceError(alidNotRunning, alidNotRunning, "no file open");
            }
            var data = m.FileData.ToArray();
            var reg = m.FileRegion;
            m.FileData = null;
            m.FileRegion = null;
            if (data.Length != m.FileSize || !FirmwareHeader.TryRead(data, out string version, out uint checksum))
            {
                throw new DeviceError(errBad, alidBad, "incomplete or damaged file");
            }
            reg.Content = data;
            m.OnRestart.Add(() => Apply(reg, version, checksum));
            Console.WriteLine($"[device] {m.Name}: received {data.Length} bytes into {reg.Name} (version {version}, checksum 0x{checksum:X8})");
            return ArcLinkWire.Ok();
        }
    }
}
