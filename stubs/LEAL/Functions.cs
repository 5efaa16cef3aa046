// Stand-in for the welder maker's LEAL device library: helper functions and the id conversion of attribute/action
// arguments.
using System;

namespace LEAL
{
    /// <summary>
    /// Byte-order helpers.
    /// </summary>
    public static class Functions
    {
        /// <summary>
        /// Swaps the two bytes of a 16-bit value.
        /// </summary>
        public static ushort conv_endian(ushort value)
        {
            return (ushort)((value >> 8) | (value << 8));
        }

        /// <summary>
        /// Reverses the four bytes of a 32-bit value.
        /// </summary>
        public static uint conv_endian(uint value)
        {
            return (value >> 24) | ((value >> 8) & 0x0000FF00) | ((value << 8) & 0x00FF0000) | (value << 24);
        }
    }

    /// <summary>
    /// Turns the attribute and action arguments (Attributes.* or Actions.* enums, int, ushort or uint) into ids.
    /// </summary>
    internal static class ArcLinkId
    {
        /// <summary>
        /// Numeric id of an attribute or action argument.
        /// </summary>
        internal static int Of(object id)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }
            return Convert.ToInt32(id);
        }
    }
}
