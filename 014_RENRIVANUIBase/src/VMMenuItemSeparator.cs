/*
 * Marks a menu entry as a separator by its type alone; it adds no members.
 */
using System.Runtime.CompilerServices;

namespace RENRIVAN.UIBase
{
    public class VMMenuItemSeparator : VMMenuItem
    {
    }
}
