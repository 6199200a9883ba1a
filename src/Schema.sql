-- The tables that PlantUpdate reads and writes. Run this same script once on the plant database
-- and once on each machine's database: the copies match columns by position (SqlBulkCopy with no
-- mappings, INSERT ... SELECT t.* with no column list), so both sides need one column order.
-- The copied tables have no identity column, since INSERT ... SELECT t.* can't fill one, and no
-- key, since the copy itself skips the rows that the plant already has.

CREATE TABLE [dbo].[MachineLookup] (
    [ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ID_S] varchar(20) NOT NULL,
    [Module] tinyint NOT NULL,
    [MachineType] tinyint NOT NULL,
    [MachineDesc] varchar(30) NULL,
    [Capacity] smallint NULL,
    [MachineHours] int NULL,
    [Sequence] tinyint NULL,
    [LastUpdate] datetime NOT NULL
);

CREATE TABLE [dbo].[AlarmSeverityDesc] (
    [MachineType] tinyint NOT NULL,
    [Severity] tinyint NOT NULL,
    [Description] varchar(50) NULL
);

CREATE TABLE [dbo].[alarm_lookup] (
    [MachineType] tinyint NOT NULL,
    [number] int NOT NULL,
    [AlarmText] varchar(100) NULL
);

CREATE TABLE [dbo].[alarm_history] (
    [MachineID] int NOT NULL,
    [date_time] datetime NOT NULL,
    [number] int NOT NULL,
    [module] tinyint NOT NULL
);

CREATE TABLE [dbo].[SM_Param] (
    [MachineID] int NOT NULL,
    [Item] varchar(30) NOT NULL,
    [Value] int NULL
);

CREATE TABLE [dbo].[SM_History] (
    [MachineID] int NOT NULL,
    [Item] varchar(30) NOT NULL,
    [CompleteDT] datetime NOT NULL,
    [TransType] tinyint NOT NULL,
    [Value] int NULL
);

-- Copied by UpdateTbl_ID_DT for each module; the window names it.
CREATE TABLE [dbo].[MachineLog] (
    [MachineID] int NOT NULL,
    [date_time] datetime NOT NULL,
    [Value] int NULL
);

-- Copied by UpdatePlantProd; the window names it.
CREATE TABLE [dbo].[Production] (
    [MachineID] int NOT NULL,
    [LoadID] int NOT NULL,
    [EndDT] datetime NOT NULL,
    [Quantity] int NULL
);
