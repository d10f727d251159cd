using System;
using System.Windows.Forms;


namespace FileServant
{
    /**
     * Useful functions used by many classes.
     */
    public class Util
    {
        public static String toolPipeName = ".fileservanttool";
    }

}
