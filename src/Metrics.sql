-- dbo.Metrics for a real SQL Server: one row for each Run, stamped when its scenario starts and ends.
CREATE TABLE dbo.Metrics
(
    MetricId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Scenario NVARCHAR(256) NULL,
    LocalIp NVARCHAR(64) NULL,
    StartedOn DATETIME2 NULL,
    EndedOn DATETIME2 NULL,
    Exception NVARCHAR(MAX) NULL
);
