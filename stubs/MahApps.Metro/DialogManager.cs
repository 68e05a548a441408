// Stand-in for the MahApps.Metro.Controls.Dialogs namespace of MahApps.Metro. Files of the programs
// import the namespace but call none of its members, so the class is empty.
namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
    }
}
