-- Schema of the tables that EMRDataContext maps (SQL Server).
CREATE TABLE dbo.OutMessages (
    OutMessageID  int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Created       datetime       NOT NULL,
    Destination   nvarchar(100)  NULL,
    FileName      nvarchar(260)  NULL,
    Parameters    nvarchar(max)  NULL,
    Path          nvarchar(260)  NULL,
    Raw           varbinary(max) NULL,
    ReferenceID   nvarchar(100)  NULL,
    ReturnMessage nvarchar(max)  NULL,
    Sent          datetime       NULL,
    StatusID      int            NOT NULL,
    Text          nvarchar(max)  NULL,
    Type          nvarchar(50)   NULL
);

CREATE TABLE dbo.OutboundDestinations (
    Name     nvarchar(100) NOT NULL PRIMARY KEY,
    Folder   nvarchar(260) NULL,
    GroupID  int           NULL,
    Method   nvarchar(20)  NULL,
    Password nvarchar(100) NULL,
    Port     int           NULL,
    Server   nvarchar(100) NULL,
    StatusID int           NOT NULL,
    URL      nvarchar(260) NULL,
    UserName nvarchar(100) NULL
);

CREATE TABLE dbo.SvrSettings (
    Name     nvarchar(100) NOT NULL PRIMARY KEY,
    Value    nvarchar(max) NULL,
    StatusID int           NOT NULL
);
