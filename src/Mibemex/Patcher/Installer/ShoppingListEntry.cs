namespace Mibemex.Patcher.Installer
{
    /// <summary>
    /// A file that the server reported as missing or different during a repair.
    /// </summary>
    public class ShoppingListEntry
    {
        public string MD5;
        public string File;
    }
}
