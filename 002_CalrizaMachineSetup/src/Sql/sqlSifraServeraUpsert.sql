-- Sets the server code of this instance; every change is kept with who made it and when.
IF OBJECT_ID(N'dbo.SifraServera', N'U') IS NULL
    CREATE TABLE dbo.SifraServera (
        Id int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
        Sifra int NOT NULL,
        Login nvarchar(128) NOT NULL,
        Korisnik nvarchar(128) NOT NULL DEFAULT SUSER_SNAME(),
        Vrijeme datetime NOT NULL DEFAULT GETDATE());

INSERT INTO dbo.SifraServera (Sifra, Login) VALUES (@Sifra, @Login);
