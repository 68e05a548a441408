/*
 * Declares an empty public class whose constructor does nothing.
 */
using System.Windows.Forms;

namespace RENRIVAN.ImageReconstruct
{
    public class Class1
    {
        public Class1()
        {
        }
    }
}
