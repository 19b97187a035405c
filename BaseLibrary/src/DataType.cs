namespace BaseLibrary
{
    /// <summary>
    /// Type tags that are stored by value. Members must not be reordered or inserted, or existing
    /// data will decode as the wrong types. ERROR is 0, so a zeroed tag reads as ERROR.
    /// </summary>
    public enum DataType
    {
        ERROR,

        BOOL,
        BLOB,
        DATE,
        DATETIME,
        DOUBLE,
        DYNAMIC,
        GUID,
        HASH,
        INT,
        LONG,
        SYNCVERSION,
        MEMO,
        RAW,            //used by FormatWriter for exporting/importing
        STRING,
        KEY,
        UINT,           //used by PackFile
        ULONG,          //PackFile offset      
        NULLVALUE,      //used by FormatWriter for exporting/importing of null value
    };
}
