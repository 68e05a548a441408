// Stand-in for the MahApps.Metro namespace of MahApps.Metro. A file of 002 imports the namespace but
// calls none of its members, so the class is empty.
namespace MahApps.Metro
{
    public static class ThemeManager
    {
    }
}
