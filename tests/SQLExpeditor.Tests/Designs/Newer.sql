-- The newer of two designs that differ in every kind of object the design engine reads.
EXEC sp_addtype N'Code', N'varchar (10)', N'NULL'
GO
EXEC sp_addtype N'NewCode', N'char (6)', N'NULL'
GO
EXEC sp_addrole 'Readers'
GO
EXEC sp_addrole 'Writers'
GO
EXEC sp_addapprole 'Auditors', ''
GO
CREATE TABLE [Customers] ([Id] [int] IDENTITY(1,1) NOT NULL, [Name] [nvarchar] (100) NOT NULL, [Region] [Code] NULL, [Score] [int] NOT NULL, [Email] [varchar] (100) NULL, [Created] [datetime] NOT NULL CONSTRAINT [DF_Customers_Created] DEFAULT (getdate()))
GO
ALTER TABLE [Customers] ADD CONSTRAINT [PK_Customers] PRIMARY KEY CLUSTERED ([Id])
GO
ALTER TABLE [Customers] ADD CONSTRAINT [UQ_Customers_Email] UNIQUE NONCLUSTERED ([Email])
GO
ALTER TABLE [Customers] ADD CONSTRAINT [CK_Customers_Score] CHECK ([Score] > 0)
GO
CREATE TABLE [Orders] ([Id] [int] NOT NULL, [CustomerId] [int] NOT NULL, [Placed] [datetime] NOT NULL CONSTRAINT [DF_Orders_Placed] DEFAULT (getutcdate()), [Note] [varchar] (200) NULL, [Seq] [int] IDENTITY(1,1) NOT NULL)
GO
ALTER TABLE [Orders] ADD CONSTRAINT [PK_Orders] PRIMARY KEY CLUSTERED ([Id])
GO
ALTER TABLE [Orders] ADD CONSTRAINT [FK_Orders_Customers] FOREIGN KEY ([CustomerId]) REFERENCES [Customers] ([Id]) ON DELETE CASCADE
GO
ALTER TABLE [Orders] ADD CONSTRAINT [CK_Orders_Id] CHECK ([Id] > 0)
GO
CREATE INDEX [IX_Orders_Placed] ON [Orders] ([Placed] DESC) WITH FILLFACTOR = 80
GO
CREATE UNIQUE INDEX [IX_Orders_Note] ON [Orders] ([Note])
GO
CREATE TABLE [Lines] ([Id] [int] IDENTITY(1,1) NOT NULL, [OrderId] [int] NOT NULL, [Qty] [int] NOT NULL CONSTRAINT [DF_Lines_Qty] DEFAULT (1), [Sku] [NewCode] NULL)
GO
ALTER TABLE [Lines] ADD CONSTRAINT [PK_Lines] PRIMARY KEY CLUSTERED ([Id])
GO
ALTER TABLE [Lines] ADD CONSTRAINT [FK_Lines_Orders] FOREIGN KEY ([OrderId]) REFERENCES [Orders] ([Id])
GO
CREATE RULE [PositiveRule] AS @value >= 0
GO
EXEC sp_bindrule 'PositiveRule', 'Lines.Qty'
GO
CREATE RULE [CodeRule] AS @value LIKE '[A-Z]%'
GO
EXEC sp_bindrule 'CodeRule', 'Code'
GO
CREATE RULE [NoteRule] AS LEN(@value) > 2
GO
EXEC sp_bindrule 'NoteRule', 'Orders.Note'
GO
SET QUOTED_IDENTIFIER ON
GO
SET ANSI_NULLS ON
GO
CREATE VIEW [CustomerNames] AS SELECT [Name], [Email] FROM [Customers]
GO
CREATE VIEW [BigOrders] AS SELECT [Id] FROM [Orders] WHERE [Id] > 1000
GO
CREATE PROCEDURE [GetCustomers] AS SELECT [Id], [Name], [Email] FROM [Customers]
GO
CREATE PROCEDURE [AddLine] @order int AS INSERT INTO [Lines] ([OrderId]) VALUES (@order)
GO
CREATE FUNCTION [Twice] (@x int) RETURNS int AS BEGIN RETURN @x + @x END
GO
CREATE FUNCTION [Thrice] (@x int) RETURNS int AS BEGIN RETURN @x * 3 END
GO
CREATE FUNCTION [LinesOf] (@id int) RETURNS TABLE AS RETURN (SELECT [Id] FROM [Lines] WHERE [OrderId] = @id)
GO
CREATE FUNCTION [LineTotals] () RETURNS @t TABLE ([Id] int) AS BEGIN INSERT @t SELECT [Id] FROM [Lines] RETURN END
GO
CREATE TRIGGER [Orders_Insert] ON [Orders] FOR INSERT AS SELECT 10
GO
CREATE TRIGGER [Lines_Insert] ON [Lines] FOR INSERT AS SELECT 3
GO
GRANT SELECT ON [Customers] TO [Readers] WITH GRANT OPTION
GO
GRANT EXECUTE ON [GetCustomers] TO [Readers]
GO
DENY DELETE ON [Orders] TO [Readers]
GO
GRANT INSERT ON [Lines] TO [Writers]
GO
GRANT SELECT ON [BigOrders] TO [Auditors]
GO
