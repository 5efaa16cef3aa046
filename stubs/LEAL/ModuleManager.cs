// Stand-in for the welder maker's LEAL device library: the module manager, which builds the lists of objects and
// modules from what the device answers (object search, then class, vendor, embedded number and SSN of each object).
using System;
using System.Collections.Generic;
using System.Linq;
using LEAL.ArcLink;
using LEAL.LEALObjects;

namespace LEAL
{
    /// <summary>
    /// Keeps the objects and modules found on a connection.
    /// </summary>
    public class ModuleManager
    {
        /// <summary>
        /// Creates the manager of a connection.
        /// </summary>
        internal ModuleManager(LEAL_Connection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// The connection the manager asks.
        /// </summary>
        internal LEAL_Connection Connection { get; }

        /// <summary>
        /// Type the manager creates for each module (a LEALModule with a (moduleId, vendorId, ssn, dips) constructor).
        /// </summary>
        internal Type ModuleType { get; private set; } = typeof(LEALModule);

        /// <summary>
        /// Whether the connection is up and the system answers an object search.
        /// </summary>
        public bool CheckSystemConnected()
        {
            if (!Connection.Connected)
            {
                return false;
            }
            try
            {
                Connection.SearchObjects();
                return true;
            }
            catch (ServerException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the modules, each with its objects: a base object (embedded number 0) starts a module, the objects
        /// with its silicon serial number belong to it.
        /// </summary>
        public List<LEALModule> GetLEALModuleList()
        {
            var objects = GetLEALObjectList();
            var modules = new List<LEALModule>();
            foreach (var b in objects.Where(o => o.EmbeddedObjectId == 0))
            {
                var m = (LEALModule)Activator.CreateInstance(ModuleType, b.ObjectId, b.VendorId, b.SiliconSerialNum, -1);
                objects.Where(o => o.SiliconSerialNum == b.SiliconSerialNum).ToList().ForEach(m.AddObject);
                modules.Add(m);
            }
            return modules;
        }

        /// <summary>
        /// Returns the ids of all objects.
        /// </summary>
        public int[] GetLEALObjectIds() => Connection.SearchObjects();

        /// <summary>
        /// Returns all objects that answer; one that drops off while it is read is left out.
        /// </summary>
        public List<LEALObject> GetLEALObjectList()
        {
            var list = new List<LEALObject>();
            foreach (int id in Connection.SearchObjects())
            {
                try
                {
                    list.Add(new LEALObject(id,
                        (ObjectClass)Connection.ReadShortAttribute(id, Attributes.General.Class),
                        Connection.ReadShortAttribute(id, Attributes.General.VendorID),
                        Connection.ReadByteAttribute(id, Attributes.General.EmbeddedObjectNumber),
                        Connection.ReadShortAttribute(id, Attributes.General.SSN)));
                }
                catch (ArcLinkError)
                {
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the objects of the module with the given silicon serial number.
        /// </summary>
        public List<LEALObject> GetLEALSSNObjects(ushort ssn) => GetLEALObjectList().Where(o => o.SiliconSerialNum == ssn).ToList();

        /// <summary>
        /// Sets the type created for each module; it must derive from LEALModule.
        /// </summary>
        public void SetConnectionModuleType(Type moduleType)
        {
            if (moduleType == null || !typeof(LEALModule).IsAssignableFrom(moduleType))
            {
                throw new ArgumentException("The module type must derive from LEALModule.", nameof(moduleType));
            }
            ModuleType = moduleType;
        }
    }
}
