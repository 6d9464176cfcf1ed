-- P0TableInfoGet: column info of @TableName (optionally schema-qualified, "dbo.T") for DBHelper.SaveData.
-- One row per column: ColName, IsPK (1 for primary-key columns), Colstat (1 for identity columns), xType (syscolumns.xtype).
CREATE PROCEDURE P0TableInfoGet
    @TableName NVARCHAR(256)
AS
SELECT c.name AS ColName,
       CASE WHEN EXISTS (SELECT 1 FROM sys.index_columns ic
                         JOIN sys.indexes i ON i.object_id = ic.object_id AND i.index_id = ic.index_id
                         WHERE i.is_primary_key = 1 AND ic.object_id = c.object_id AND ic.column_id = c.column_id)
            THEN 1 ELSE 0 END AS IsPK,
       CASE WHEN c.is_identity = 1 THEN 1 ELSE 0 END AS Colstat,
       CAST(c.system_type_id AS INT) AS xType
FROM sys.columns c
WHERE c.object_id = OBJECT_ID(@TableName)
ORDER BY c.column_id
