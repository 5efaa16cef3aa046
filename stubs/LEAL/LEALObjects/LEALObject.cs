// Stand-in for the welder maker's LEAL device library: one object of the welding system as the module manager
// found it.
using LEAL.ArcLink;

namespace LEAL.LEALObjects
{
    /// <summary>
    /// An object of the welding system: a module's base object (EmbeddedObjectId 0) or one of its embedded objects.
    /// </summary>
    public class LEALObject
    {
        /// <summary>
        /// Vendor id of the welder maker's own objects.
        /// </summary>
        public const int ZALBERIX_VENDOR_ID = 1;

        /// <summary>
        /// Extended vendor id of the welder maker's objects.
        /// </summary>
        public const int ZALBERIX_EXTENDED_ID = 2;

        /// <summary>
        /// Creates the record of an object.
        /// </summary>
        public LEALObject(int objectId, ObjectClass classEnum, int vendorId, int embeddedObjectId, int siliconSerialNum)
        {
            ObjectId = objectId;
            ClassEnum = classEnum;
            VendorId = vendorId;
            EmbeddedObjectId = embeddedObjectId;
            SiliconSerialNum = siliconSerialNum;
        }

        /// <summary>
        /// Object id on the bus.
        /// </summary>
        public int ObjectId { get; }

        /// <summary>
        /// Vendor id.
        /// </summary>
        public int VendorId { get; }

        /// <summary>
        /// Position of the object within its module (0 for the module's base object).
        /// </summary>
        public int EmbeddedObjectId { get; }

        /// <summary>
        /// Class as the object reports it (with the BootStrap bit while in bootstrap).
        /// </summary>
        public ObjectClass ClassEnum { get; }

        /// <summary>
        /// Silicon serial number of the module that holds the object.
        /// </summary>
        internal int SiliconSerialNum { get; }

        /// <summary>
        /// Returns the class without the BootStrap bit.
        /// </summary>
        public static ObjectClass NormalizeClass(ObjectClass objectClass)
        {
            return objectClass & ~ObjectClass.BootStrap;
        }
    }
}
