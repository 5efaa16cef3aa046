/*
 * Abstract model base that only inherits property-change notification from CommonBase.
 */
using System.Runtime.CompilerServices;

namespace DraveTec.BaseClasses
{
    public abstract class ModelBase : CommonBase
    {
        protected ModelBase()
        {

        }
    }
}
