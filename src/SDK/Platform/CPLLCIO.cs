/*
 * The driver's information and its maker's contact, as the info step shows them. fillIn gives each
 * item of a form its default as its starting value, which fills in the info step.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCIO
    {
        public readonly string di;
        public readonly string co;

        public CPLLCIO(string di, string co)
        {
            this.di = di;
            this.co = co;
        }

        public static void fillIn(List<ConfigurationItem> items)
        {
            foreach (ConfigurationItem item in items)
            {
                if (item.Value == null) item.Value = item.Default;
            }
        }
    }
}
