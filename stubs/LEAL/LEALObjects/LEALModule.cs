// Stand-in for the welder maker's LEAL device library: a module of the welding system and its objects.
using System.Collections.Generic;

namespace LEAL.LEALObjects
{
    /// <summary>
    /// A module: its base object id, silicon serial number and embedded objects.
    /// </summary>
    public class LEALModule
    {
        /// <summary>
        /// The module's objects.
        /// </summary>
        protected List<LEALObject> _embeddedObjects = new List<LEALObject>();

        /// <summary>
        /// Creates a module record.
        /// </summary>
        public LEALModule(int moduleId, int vendorId, int ssn, int dips)
        {
            ModuleId = moduleId;
            VendorId = vendorId;
            SiliconSerialNum = ssn;
            Dips = dips;
        }

        /// <summary>
        /// Object id of the module's base object.
        /// </summary>
        public int ModuleId { get; protected set; }

        /// <summary>
        /// Vendor id of the base object.
        /// </summary>
        internal int VendorId { get; }

        /// <summary>
        /// Silicon serial number.
        /// </summary>
        public int SiliconSerialNum { get; }

        /// <summary>
        /// DIP switch setting (-1 when unknown).
        /// </summary>
        public int Dips { get; }

        /// <summary>
        /// Model name.
        /// </summary>
        public string ModuleModelName { get; protected set; } = string.Empty;

        /// <summary>
        /// Model (assembly) number.
        /// </summary>
        public string ModuleModelNumber { get; protected set; } = string.Empty;

        /// <summary>
        /// The module's objects.
        /// </summary>
        public List<LEALObject> EmbeddedObjects => _embeddedObjects;

        /// <summary>
        /// Adds an object to the module.
        /// </summary>
        public void AddObject(LEALObject lealObject)
        {
            _embeddedObjects.Add(lealObject);
        }

        /// <summary>
        /// Reads the module's model name and number from its base object.
        /// </summary>
        public virtual void ReadModuleInfo(LEAL_Connection connection, bool reThrow = false)
        {
            try
            {
                ModuleModelNumber = connection.ReadStringAttribute(ModuleId, ArcLink.Attributes.General.GEN_CP_ASSY_ATTR);
                ModuleModelName = connection.ReadStringAttribute(ModuleId, ArcLink.Attributes.General.GEN_CP_PROD_MODEL_ATTR);
            }
            catch (System.Exception)
            {
                if (reThrow)
                {
                    throw;
                }
            }
        }
    }
}
