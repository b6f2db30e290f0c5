namespace CSharpUtils.RegUtils
{
    /// <summary>
    /// The registry hive a CRegUtils call works in.
    /// </summary>
    public enum HKMODE
    {
        HKCR,
        HKCU,
        HKLM,
        HKU
    }
}
