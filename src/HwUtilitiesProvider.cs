using System;

namespace Tia.Core
{
    public static partial class HwUtilities
    {
        /// <summary>
        /// The portal's hardware utility of type T (module information, card reader, OPC UA export). It is a
        /// service of the portal, not of the project, so these verbs read no project object.
        /// </summary>
        internal static T Provider<T>(TiaSession session) where T : class
        {
            T provider = session.Portal.GetService<T>();
            if (provider == null)
                throw new InvalidOperationException("This TIA Portal does not expose the hardware utility " + typeof(T).Name + ": the hardware verbs on it need the Openness utilities of V21.");
            return provider;
        }
    }
}
