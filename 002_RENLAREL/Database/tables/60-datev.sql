-- integration: the DATEV data the DatevImport step loads, one table per export format (integration.tDatev_<format>),
-- columns in the order of the export file's columns.

CREATE TABLE integration.tDatev_Mandantendaten (
    Berater NVARCHAR(20) NOT NULL,
    Mandant NVARCHAR(20) NOT NULL,
    Name NVARCHAR(255),
    Kontenrahmen NVARCHAR(20),
    Sachkontenlaenge INT,
    WJBeginn NVARCHAR(10)
);
