-- The older of two designs that differ in every kind of object the design engine reads.
EXEC sp_addtype N'Code', N'varchar (10)', N'NULL'
GO
EXEC sp_addtype N'OldCode', N'char (4)', N'NOT NULL'
GO
EXEC sp_addrole 'Readers'
GO
EXEC sp_addapprole 'Reporting', ''
GO
CREATE TABLE [Customers] ([Id] [int] IDENTITY(1,1) NOT NULL, [Name] [nvarchar] (50) NOT NULL, [Fax] [varchar] (20) NULL, [Region] [Code] NULL, [Score] [int] NULL)
GO
ALTER TABLE [Customers] ADD CONSTRAINT [PK_Customers] PRIMARY KEY CLUSTERED ([Id])
GO
ALTER TABLE [Customers] ADD CONSTRAINT [UQ_Customers_Name] UNIQUE NONCLUSTERED ([Name])
GO
ALTER TABLE [Customers] ADD CONSTRAINT [CK_Customers_Score] CHECK ([Score] >= 0)
GO
CREATE UNIQUE INDEX [IX_Customers_Fax] ON [Customers] ([Fax])
GO
CREATE TABLE [Orders] ([Id] [int] NOT NULL, [CustomerId] [int] NOT NULL, [Placed] [datetime] NOT NULL CONSTRAINT [DF_Orders_Placed] DEFAULT (getdate()), [Note] [varchar] (100) NULL)
GO
ALTER TABLE [Orders] ADD CONSTRAINT [PK_Orders] PRIMARY KEY NONCLUSTERED ([Id])
GO
ALTER TABLE [Orders] ADD CONSTRAINT [FK_Orders_Customers] FOREIGN KEY ([CustomerId]) REFERENCES [Customers] ([Id])
GO
CREATE CLUSTERED INDEX [IX_Orders_Placed] ON [Orders] ([Placed] DESC)
GO
CREATE TABLE [Archive] ([Id] [int] NOT NULL, [Code] [OldCode] NOT NULL)
GO
CREATE RULE [PositiveRule] AS @value >= 0
GO
EXEC sp_bindrule 'PositiveRule', 'Customers.Score'
GO
CREATE RULE [CodeRule] AS @value LIKE '[A-Z]%'
GO
EXEC sp_bindrule 'CodeRule', 'Code'
GO
SET QUOTED_IDENTIFIER ON
GO
SET ANSI_NULLS ON
GO
CREATE VIEW [CustomerNames] AS SELECT [Name] FROM [Customers]
GO
CREATE PROCEDURE [GetCustomers] AS SELECT [Id], [Name] FROM [Customers]
GO
CREATE PROCEDURE [PurgeArchive] AS DELETE FROM [Archive]
GO
CREATE FUNCTION [Twice] (@x int) RETURNS int AS BEGIN RETURN @x * 2 END
GO
CREATE FUNCTION [OrdersOf] (@id int) RETURNS TABLE AS RETURN (SELECT [Id] FROM [Orders] WHERE [CustomerId] = @id)
GO
CREATE FUNCTION [Totals] () RETURNS @t TABLE ([Id] int) AS BEGIN INSERT @t SELECT [Id] FROM [Orders] RETURN END
GO
CREATE TRIGGER [Orders_Insert] ON [Orders] FOR INSERT AS SELECT 1
GO
CREATE TRIGGER [Customers_Update] ON [Customers] FOR UPDATE AS SELECT 2
GO
GRANT SELECT ON [Customers] TO [Readers]
GO
GRANT EXECUTE ON [GetCustomers] TO [Readers]
GO
DENY DELETE ON [Orders] TO [Readers]
GO
GRANT UPDATE ON [Orders] TO [Readers]
GO
GRANT SELECT ON [Archive] TO [Reporting]
GO
