/*
 * Gives seven column type names their syscolumns.xtype codes, e.g. DATETIME is 61.
 */
namespace RalviRel.Platform.Server.Common
{
    /// <summary>
    /// SQL Server 字段类型编号(syscolumns.xtype)
    /// </summary>
    public enum SqlxType
    {
        date = 40,
        datetime2 = 42,
        INTn = 56,
        DATETIME = 61,
        floatn = 62,
        BIT = 104,
        decimalintn = 106
    }
}
