-- Example reference database for the SQL Server stand-in, in the newer design.
CREATE TABLE [Customers] ([Id] [int] IDENTITY(1,1) NOT NULL, [Name] [nvarchar] (100) NOT NULL, [Phone] [varchar] (20) NULL, [Email] [varchar] (100) NULL, [Created] [datetime] NOT NULL CONSTRAINT [DF_Customers_Created] DEFAULT (getdate()))
GO
ALTER TABLE [Customers] ADD CONSTRAINT [PK_Customers] PRIMARY KEY CLUSTERED ([Id])
GO
CREATE TABLE [Orders] ([Id] [int] IDENTITY(1,1) NOT NULL, [CustomerId] [int] NOT NULL, [Total] [decimal] (10,2) NULL)
GO
ALTER TABLE [Orders] ADD CONSTRAINT [PK_Orders] PRIMARY KEY CLUSTERED ([Id])
GO
ALTER TABLE [Orders] ADD CONSTRAINT [FK_Orders_Customers] FOREIGN KEY ([CustomerId]) REFERENCES [Customers] ([Id])
GO
CREATE INDEX [IX_Orders_CustomerId] ON [Orders] ([CustomerId])
GO
CREATE TABLE [Products] ([Id] [int] NOT NULL, [Title] [nvarchar] (80) NOT NULL)
GO
CREATE VIEW [CustomerNames] AS SELECT [Name], [Email] FROM [Customers]
GO
