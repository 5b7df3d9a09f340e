/*
 * Event data carrying one page name, fixed at construction.
 */
namespace BeldaLin.App.Views;

public sealed class RoomPageEventArgs : EventArgs
{
    public string PageName { get; }

    public RoomPageEventArgs(string pageName)
    {
        PageName = pageName;
    }
}
