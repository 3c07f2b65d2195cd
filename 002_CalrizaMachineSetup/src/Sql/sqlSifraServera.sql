-- The server code last set on this instance.
SELECT TOP 1 Sifra FROM dbo.SifraServera ORDER BY Id DESC;
