namespace LicenseModels
{
    /// <summary>
    /// Missing is the zero value, so a state that nobody evaluated never passes the licence check.
    /// </summary>
    internal enum LicenseStatusCode
    {
        Missing,
        Trial,
        Expired,
        Licensed
    }
}
