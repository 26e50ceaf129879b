-- The table and stored procedure that Log.InsertToDb writes to, for a real SQL Server.
CREATE TABLE ApplicatieErrorLog (
    DatumTijd datetime,
    PCnaam nvarchar(255),
    WindowsGebruiker nvarchar(255),
    Omschrijving nvarchar(max)
);
GO

CREATE PROCEDURE ApplicatieErrorLogInsert
    @DatumTijd datetime,
    @PCnaam nvarchar(255),
    @WindowsGebruiker nvarchar(255),
    @Omschrijving nvarchar(max)
AS
    INSERT INTO ApplicatieErrorLog (DatumTijd, PCnaam, WindowsGebruiker, Omschrijving)
    VALUES (@DatumTijd, @PCnaam, @WindowsGebruiker, @Omschrijving);
GO
