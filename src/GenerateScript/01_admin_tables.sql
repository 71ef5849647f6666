-- Creates, when missing, the schema admin and the two tables that the patch program reads and
-- writes: the versions applied and the log of each script run.
IF NOT EXISTS (SELECT * FROM sys.schemas WHERE name = 'admin')
    EXEC ('CREATE SCHEMA admin AUTHORIZATION dbo');
GO
IF OBJECT_ID('admin.DBVersionUpdate') IS NULL
    CREATE TABLE admin.DBVersionUpdate
    (
        VersionNo int NOT NULL,
        UpdateDate nvarchar(50) NULL,
        SystemVersion nvarchar(50) NULL,
        Mode nvarchar(50) NULL
    );
GO
IF OBJECT_ID('admin.DBPatchLog') IS NULL
    CREATE TABLE admin.DBPatchLog
    (
        DBPatchId int NOT NULL,
        TypeCode nvarchar(100) NULL,
        ScriptName nvarchar(max) NULL,
        Status nvarchar(max) NULL,
        DateRun datetime NULL,
        DBVersionNo nvarchar(50) NULL,
        Duration decimal(18, 6) NULL
    );
GO
