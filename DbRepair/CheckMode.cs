namespace DbRepair
{
    /// <summary>
    /// How DbTools.IsCorrupted checks a database: None runs the full integrity_check, Quick runs
    /// quick_check, Header reads the file header and freelist trunk pages without SQL.
    /// </summary>
    public enum CheckMode
    {
        None,
        Quick,
        Header
    }
}
