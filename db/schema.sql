-- Central database of the station: tables and stored procedures the program calls.
-- Create it with:  sqlcmd -S <server> -d <database> -i db/schema.sql
-- The station sends text as varchar (non-Unicode) and names columns in mixed case (id, ID), so
-- give the database a case-insensitive collation whose code page holds the library's language
-- (e.g. Cyrillic_General_CI_AS for Russian).
-- Text parameters that the code may fill with null have a NULL default: SqlClient does not send
-- a parameter whose value is null, and a parameter without a default would then be missing.

-- Devices: the station (ModuleID 2) and its smart shelf (ModuleID 3), registered by ConfigWorker.
CREATE TABLE lib_Serials (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Serial varchar(50) NOT NULL UNIQUE,
    Caption nvarchar(100) NULL,
    ModuleID int NOT NULL,
    -- Last pulse of the device (lib_SerialOnlineUpdateBySerial).
    LastOnline datetime NULL
)
GO

-- Per-device settings (ConfigWorker: read by SerialID, written through lib_ConfigUpdate).
CREATE TABLE lib_ModulesConfigs (
    SerialID int NOT NULL,
    Section nvarchar(50) NOT NULL,
    KeyName nvarchar(50) NOT NULL,
    KeyValue varchar(max) NULL,
    PRIMARY KEY (SerialID, Section, KeyName)
)
GO

-- Settings shared by all stations (DbWork.LoadGlobalConfig, CacheWorker): column 0 is the key
-- (a GlobalConfig member name), column 1 the value. Filled by the administrator.
CREATE TABLE lib_GlobalConfig (
    [Key] nvarchar(100) NOT NULL PRIMARY KEY,
    [Value] nvarchar(max) NOT NULL
)
GO

-- Readers' language and font (DbWork.GetUsers reads Id, ReaderID, LanguageID, FontID, VkToken,
-- FbToken by ordinal; TS is the time of the last change).
CREATE TABLE lib_Users (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ReaderID varchar(50) NOT NULL UNIQUE,
    LanguageID int NOT NULL,
    FontID int NOT NULL,
    VkToken varchar(max) NULL,
    FbToken varchar(max) NULL,
    Category varchar(50) NULL,
    TS datetime NOT NULL DEFAULT GETDATE()
)
GO

-- Book ratings (DbWork.Rating inserts, lib_GetBookRate averages).
CREATE TABLE lib_BooksRate (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BookId varchar(50) NOT NULL,
    UserId varchar(50) NULL,
    Rate int NOT NULL,
    ReadedVolume int NOT NULL
)
GO

-- Banners (BannersWorker reads Id, Image, StartShowDate, EndShowDate in this order). Filled by
-- the administrator.
CREATE TABLE lib_Banners (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Image varbinary(max) NOT NULL,
    StartShowDate datetime NOT NULL,
    EndShowDate datetime NULL
)
GO

-- Books of a smart shelf (DataToDbSender).
CREATE TABLE lib_SmartShelfBooks (
    SerialID int NOT NULL,
    BookCode varchar(100) NOT NULL,
    BookName varchar(max) NULL,
    IsOnShelf int NOT NULL,
    TakesCount int NOT NULL,
    PRIMARY KEY (SerialID, BookCode)
)
GO

-- The error events of stations (ErrorEvents) and shelves (Events), written by lib_EventAdd.
CREATE TABLE lib_Events (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Serial varchar(50) NOT NULL,
    Version varchar(10) NULL,
    EventType int NOT NULL,
    DateCreated datetime NOT NULL,
    Comment varchar(max) NULL
)
GO

-- The statistics of stations (StatEvents) and shelves (Events), written by lib_StatAdd.
CREATE TABLE lib_Stats (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Serial varchar(50) NOT NULL,
    Version varchar(10) NULL,
    StatID int NOT NULL,
    DateCreated datetime NOT NULL,
    Comment varchar(max) NULL,
    Value int NOT NULL
)
GO

-- The take (OperationId 0) and return (1) operations, written by lib_SelfStation_Log.
CREATE TABLE lib_SelfStationLog (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Serial varchar(30) NOT NULL,
    ReaderCode varchar(30) NULL,
    OperationId int NOT NULL,
    BookCodeList varchar(max) NULL,
    DateCreated datetime NOT NULL
)
GO

CREATE PROCEDURE lib_AddUpdateUser
    @userCode varchar(50),
    @langId int,
    @fontId int,
    @VkToken varchar(max) = NULL,
    @FbToken varchar(max) = NULL,
    @Category varchar(50) = NULL
AS
    UPDATE lib_Users
    SET LanguageID = @langId, FontID = @fontId, VkToken = @VkToken, FbToken = @FbToken,
        Category = @Category, TS = GETDATE()
    WHERE ReaderID = @userCode
    IF @@ROWCOUNT = 0
        INSERT INTO lib_Users (ReaderID, LanguageID, FontID, VkToken, FbToken, Category, TS)
        VALUES (@userCode, @langId, @fontId, @VkToken, @FbToken, @Category, GETDATE())
GO

CREATE PROCEDURE lib_SerialOnlineUpdateBySerial
    @Serial varchar(50)
AS
    UPDATE lib_Serials SET LastOnline = GETDATE() WHERE Serial = @Serial
GO

CREATE PROCEDURE lib_EventAdd
    @Version varchar(10),
    @EventType int,
    @DateCreated datetime,
    @Comment varchar(max) = NULL,
    @Serial varchar(50)
AS
    INSERT INTO lib_Events (Serial, Version, EventType, DateCreated, Comment)
    VALUES (@Serial, @Version, @EventType, @DateCreated, @Comment)
GO

CREATE PROCEDURE lib_StatAdd
    @Version varchar(10),
    @StatID int,
    @DateCreated datetime,
    @Comment varchar(max) = NULL,
    @Value int,
    @Serial varchar(50)
AS
    INSERT INTO lib_Stats (Serial, Version, StatID, DateCreated, Comment, Value)
    VALUES (@Serial, @Version, @StatID, @DateCreated, @Comment, @Value)
GO

CREATE PROCEDURE lib_SelfStation_Log
    @Serial varchar(30),
    @ReaderCode varchar(30) = NULL,
    @OperationId int,
    @BookCodeList varchar(max) = NULL
AS
    INSERT INTO lib_SelfStationLog (Serial, ReaderCode, OperationId, BookCodeList, DateCreated)
    VALUES (@Serial, @ReaderCode, @OperationId, @BookCodeList, GETDATE())
GO

-- NULL in @avgRate when the book has no rating.
CREATE PROCEDURE lib_GetBookRate
    @bookLabel varchar(50),
    @avgRate float OUTPUT
AS
    SELECT @avgRate = AVG(CAST(Rate AS float)) FROM lib_BooksRate WHERE BookId = @bookLabel
GO

-- Returns the new ID as the first column of the only row.
CREATE PROCEDURE lib_SerialAdd
    @Serial varchar(50),
    @ModuleID int
AS
    INSERT INTO lib_Serials (Serial, ModuleID) VALUES (@Serial, @ModuleID)
    SELECT CAST(SCOPE_IDENTITY() AS int) AS ID
GO

CREATE PROCEDURE lib_ConfigUpdate
    @SerialID int,
    @Section nvarchar(50),
    @KeyName nvarchar(50),
    @KeyValue varchar(max) = NULL
AS
    UPDATE lib_ModulesConfigs SET KeyValue = @KeyValue
    WHERE SerialID = @SerialID AND Section = @Section AND KeyName = @KeyName
    IF @@ROWCOUNT = 0
        INSERT INTO lib_ModulesConfigs (SerialID, Section, KeyName, KeyValue)
        VALUES (@SerialID, @Section, @KeyName, @KeyValue)
GO

CREATE PROCEDURE lib_SmartShelfBookEvent
    @bookCode varchar(100),
    @bookName varchar(max) = NULL,
    @isOnShelf int,
    @serialID int,
    @takesCount int
AS
    UPDATE lib_SmartShelfBooks
    SET BookName = @bookName, IsOnShelf = @isOnShelf, TakesCount = @takesCount
    WHERE SerialID = @serialID AND BookCode = @bookCode
    IF @@ROWCOUNT = 0
        INSERT INTO lib_SmartShelfBooks (SerialID, BookCode, BookName, IsOnShelf, TakesCount)
        VALUES (@serialID, @bookCode, @bookName, @isOnShelf, @takesCount)
GO
