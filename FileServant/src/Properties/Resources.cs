using System;
using System.Drawing;

namespace FileServant.Properties
{
    /*****************************************************************************************************************/
    // Resources embedded in the program. The icon is a blank placeholder until the program's art is added.
    internal class Resources
    {
        public static Icon icon
        {
            get
            {
                // Builds a new Icon on every get. The resource name must match the embedded name
                // exactly, or no stream is found and the Icon cannot be built.
                return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("FileServant.Properties.icon.ico"));
            }
        }
    }
}
