namespace FenroMex.Views
{
    /// <summary>
    /// The Machines list opened from MowPage when no mower is under the user's control; its
    /// Connect toolbar item asks for a PIN. MowPage checks for this type name so it is not pushed
    /// twice.
    /// </summary>
    public class MowConnectPage : MowersPage
    {
    }
}
