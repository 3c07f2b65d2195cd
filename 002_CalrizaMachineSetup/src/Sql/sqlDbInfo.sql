-- User databases of the instance, one row each: id, name, compatibility level, the primary file's
-- logical name, its data and log files and their sizes in MB.
SELECT d.database_id,
       d.name,
       d.compatibility_level,
       (SELECT TOP 1 f.name FROM sys.master_files f WHERE f.database_id = d.database_id AND f.type = 0 ORDER BY f.file_id) AS Mdf,
       (SELECT TOP 1 f.physical_name FROM sys.master_files f WHERE f.database_id = d.database_id AND f.type = 0 ORDER BY f.file_id) AS DataFile,
       (SELECT TOP 1 f.physical_name FROM sys.master_files f WHERE f.database_id = d.database_id AND f.type = 1 ORDER BY f.file_id) AS LogFile,
       CAST((SELECT SUM(CAST(f.size AS bigint)) FROM sys.master_files f WHERE f.database_id = d.database_id AND f.type = 0) * 8 / 1024.0 AS decimal(18, 2)) AS DbSize,
       CAST((SELECT SUM(CAST(f.size AS bigint)) FROM sys.master_files f WHERE f.database_id = d.database_id AND f.type = 1) * 8 / 1024.0 AS decimal(18, 2)) AS LogSize
FROM sys.databases d
WHERE d.database_id > 4
ORDER BY d.name;
