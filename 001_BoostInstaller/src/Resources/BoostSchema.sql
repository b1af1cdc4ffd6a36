-- The Boost database's own tables, as the application's EF model maps them (002 Core/Data and
-- Stocktake/StocktakeMasterLocationsConfiguration). Run by the installer in the new Boost database;
-- each table is created only when it is absent, so a reinstall keeps existing data.

IF OBJECT_ID(N'dbo.BoostOptions', N'U') IS NULL
CREATE TABLE [dbo].[BoostOptions] (
    [SeqNum]    INT IDENTITY(1,1) NOT NULL,
    [Parameter] VARCHAR(50) NOT NULL,
    [Value]     VARCHAR(MAX) NOT NULL,
    CONSTRAINT [PK_BoostOptions] PRIMARY KEY CLUSTERED ([SeqNum])
);
GO

IF OBJECT_ID(N'dbo.StocktakeMasterLocations', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[StocktakeMasterLocations] (
        [Id]                  INT IDENTITY(1,1) NOT NULL,
        [ZenlavoLocationName] NVARCHAR(50) NOT NULL,
        [Level1]              NVARCHAR(50) NULL,
        [Level2]              NVARCHAR(50) NULL,
        [Description]         NVARCHAR(255) NOT NULL,
        [CreatedAt]           DATETIME2 NOT NULL CONSTRAINT [DF_StocktakeMasterLocations_CreatedAt] DEFAULT (GETUTCDATE()),
        [IsActive]            BIT NOT NULL CONSTRAINT [DF_StocktakeMasterLocations_IsActive] DEFAULT (1),
        CONSTRAINT [PK_StocktakeMasterLocations] PRIMARY KEY CLUSTERED ([Id])
    );
    CREATE UNIQUE INDEX [IX_StocktakeMasterLocations_ZenlavoLocation]
        ON [dbo].[StocktakeMasterLocations] ([ZenlavoLocationName]);
    CREATE UNIQUE INDEX [IX_StocktakeMasterLocations_Hierarchy]
        ON [dbo].[StocktakeMasterLocations] ([Level1], [Level2])
        WHERE [Level1] IS NOT NULL AND [Level2] IS NOT NULL;
END
GO

IF OBJECT_ID(N'dbo.EM_UserDirectory', N'U') IS NULL
CREATE TABLE [dbo].[EM_UserDirectory] (
    [User]             VARCHAR(200) NOT NULL,
    [Name]             VARCHAR(200) NULL,
    [BRARELIOJobTitle] VARCHAR(100) NULL,
    [ZENLAVOTitle]     VARCHAR(100) NULL,
    [CostCentre]       VARCHAR(100) NULL,
    [Notes]            VARCHAR(500) NULL,
    CONSTRAINT [PK_EM_UserDirectory] PRIMARY KEY CLUSTERED ([User])
);
GO

IF OBJECT_ID(N'dbo.MR_ClassificationRule', N'U') IS NULL
CREATE TABLE [dbo].[MR_ClassificationRule] (
    [RuleOrder]             INT NOT NULL,
    [Classification]        VARCHAR(40) NOT NULL,
    [ReviewPriority]        VARCHAR(10) NOT NULL,
    [SalesMin]              DECIMAL(19,4) NULL,
    [SalesMinInclusive]     BIT NOT NULL,
    [SalesMax]              DECIMAL(19,4) NULL,
    [SalesMaxInclusive]     BIT NOT NULL,
    [CostMin]               DECIMAL(19,4) NULL,
    [CostMinInclusive]      BIT NOT NULL,
    [CostMax]               DECIMAL(19,4) NULL,
    [CostMaxInclusive]      BIT NOT NULL,
    [GPPercentMin]          DECIMAL(19,4) NULL,
    [GPPercentMinInclusive] BIT NOT NULL,
    [GPPercentMax]          DECIMAL(19,4) NULL,
    [GPPercentMaxInclusive] BIT NOT NULL,
    [LineStyleItem]         VARCHAR(100) NULL,
    [Active]                BIT NOT NULL,
    [Notes]                 VARCHAR(200) NULL,
    CONSTRAINT [PK_MR_ClassificationRule] PRIMARY KEY CLUSTERED ([RuleOrder])
);
GO

IF OBJECT_ID(N'dbo.MR_StoreName', N'U') IS NULL
CREATE TABLE [dbo].[MR_StoreName] (
    [Store] INT NOT NULL,
    [Name]  VARCHAR(100) NOT NULL,
    CONSTRAINT [PK_MR_StoreName] PRIMARY KEY CLUSTERED ([Store])
);
GO

IF OBJECT_ID(N'dbo.MR_ExcludedFeeItem', N'U') IS NULL
CREATE TABLE [dbo].[MR_ExcludedFeeItem] (
    [StyleItem] VARCHAR(100) NOT NULL,
    CONSTRAINT [PK_MR_ExcludedFeeItem] PRIMARY KEY CLUSTERED ([StyleItem])
);
GO

IF OBJECT_ID(N'dbo.MR_ExcludedCustomer', N'U') IS NULL
CREATE TABLE [dbo].[MR_ExcludedCustomer] (
    [NameContains] VARCHAR(100) NOT NULL,
    CONSTRAINT [PK_MR_ExcludedCustomer] PRIMARY KEY CLUSTERED ([NameContains])
);
GO
