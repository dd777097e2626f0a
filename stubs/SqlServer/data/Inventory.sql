-- Example user database for the SQL Server stand-in, in the older design.
CREATE TABLE [Customers] ([Id] [int] IDENTITY(1,1) NOT NULL, [Name] [nvarchar] (50) NOT NULL, [Fax] [varchar] (20) NULL, [Phone] [varchar] (20) NULL)
GO
ALTER TABLE [Customers] ADD CONSTRAINT [PK_Customers] PRIMARY KEY CLUSTERED ([Id])
GO
CREATE TABLE [Orders] ([Id] [int] IDENTITY(1,1) NOT NULL, [CustomerId] [int] NOT NULL, [Total] [decimal] (10,2) NULL)
GO
CREATE VIEW [CustomerNames] AS SELECT [Name] FROM [Customers]
GO
