using System;
using System.Windows.Forms;


namespace FileServant
{
    /**
     * Useful functions used by many classes.
     */
    public partial class Util
    {
    }

}
