// Stand-in for the welder maker's LEAL device library: the module manager, which builds the lists of objects and
// modules from what the device answers. Requests that need the device are not implemented yet and throw
// NotSupportedException.
using System;
using System.Collections.Generic;
using LEAL.LEALObjects;

namespace LEAL
{
    /// <summary>
    /// Keeps the objects and modules found on a connection.
    /// </summary>
    public class ModuleManager
    {
        private const string NotYet = "The LEAL stand-in does not implement this request yet.";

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
        /// Whether the connection is up and the system answers.
        /// </summary>
        public bool CheckSystemConnected() => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Returns the modules, each with its objects.
        /// </summary>
        public List<LEALModule> GetLEALModuleList() => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Returns the ids of all objects.
        /// </summary>
        public int[] GetLEALObjectIds() => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Returns all objects.
        /// </summary>
        public List<LEALObject> GetLEALObjectList() => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Returns the objects of the module with the given silicon serial number.
        /// </summary>
        public List<LEALObject> GetLEALSSNObjects(ushort ssn) => throw new NotSupportedException(NotYet);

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
