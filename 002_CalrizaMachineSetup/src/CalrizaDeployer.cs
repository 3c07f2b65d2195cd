/*
 * Installs the product's applications, their dependent files and two Windows services into a local
 * deploy directory. Content comes either straight from a SQL Server database or, when that server
 * does not answer within a few seconds, from a SOAP web service plus zipped downloads. Each public
 * Deploy method first makes sure the target directory exists and drops names already present
 * there. It then either fetches binaries through stored procedures that take a table-valued @List
 * parameter and writes them to disk, or asks the web service for metadata, downloads missing ZIP
 * archives for the current update number and extracts them. The service installers call DeployExe
 * before registering an executable, and two further helpers read and write a server code on a
 * local SQL Server instance. Connection settings come from CalrizaOptions and every path from
 * FileLocations, which all methods share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using MachineSetup;
using Ionic.Zip;
using log4net;
using MachineSetup.Utils;
using Calriza.MachineSetup.CalrizaService;
using Calriza.MachineSetup.Properties;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Class for deploying Calriza applications and startup
    /// </summary>
    public static class CalrizaDeployer
    {
        /// <summary>
        /// Shared logger taken from Globals, so messages from this class end up in the same log as
        /// the rest of the setup program.
        /// </summary>
        private static readonly ILog Log = Globals.Log;

        private const string ProcFileDependenciesBinary = "Ver_Datoteke_Datoteke_Select_Sve";
        private const string ProcExeDependencies = "Ver_Datoteke_Aplikacije_Select_NoImage";
        private const string ProcFileDependencies = "Ver_Datoteke_Datoteke_Select_NoImage";
        /// <summary>
        /// Stored procedure used by DownloadExeFilesFromSqlServer. Its rows must carry the columns
        /// that DataTable2CalrizaExe casts, and an ExeFile column so that WriteExeToDeployTarget
        /// has bytes to write.
        /// </summary>
        private const string ProcExeBinary = "Ver_Aplikacije_Select_Sve";

        // Windows servisi koje instalira naša SetupFramework applikacija
        /// <summary>
        /// CalrizaWebGet executable filename
        /// </summary>
        private const string CalrizaWebGetExe = "CalrizaWebGet.exe";
        /// <summary>
        /// CalrizaWebPut executable filename
        /// </summary>
        private const string CalrizaWebPutExe = "CalrizaWebPut.exe";
        /// <summary>
        /// CalrizaWebGet Windows servica name
        /// </summary>
        public const string CalrizaWebGetService = "CalrizaWebGet";
        
        /// <summary>
        /// CalrizaWebPut Windows servica name
        /// </summary>
        public const string CalrizaWebPutService = "CalrizaWebPut";
        /// <summary>
        /// Startup aplikacija, koja provjerava da li je bilo sisteskih restarta
        /// </summary>
        public const string CalrizaSysSupportStarter = "Calriza.Sys.SupportStarter.exe";
        /// <summary>
        /// Deploys list of Calriza executable files to the target Calriza directory.
        /// </summary>
        /// <param name="exeFiles">List of Calriza exe files</param>
        /// <returns>True if deployment was successfull, false otherwise</returns>
        public static bool DeployExe(List<string> exeFiles)
        {
            // Runs first so that the File.Exists checks below and the later writes and extractions
            // all have an existing directory to work against.
            CreateDeployTargetDirectoryIfNotExist();
            // An empty list does nothing beyond creating the directory and reports success.
            if (exeFiles.Count > 0)
            {
                // SQL Server is preferred. The web route is tried only when the database does not
                // open a connection within the IsSqlServerAvailable time window.
                if (IsSqlServerAvailable())
                {
                    // Only names absent from the deploy directory go on. An existing file is never
                    // replaced here, whatever its version.
                    var exeFilesNeedDeploy = ExeFilesNeedDeploy(exeFiles);
                    if (exeFilesNeedDeploy.Count > 0)
                    {
                        // One stored procedure call returns all requested executables with their
                        // bytes. Names the server does not know simply produce no row.
                        List<CalrizaExe> exeFromSqlServer = DownloadExeFilesFromSqlServer(exeFilesNeedDeploy);
                        WriteExeToDeployTarget(exeFromSqlServer);
                        // Counts the rows that came back, not the names that were requested. Zero
                        // rows means the server had none of them, which is logged as a warning but
                        // still ends in success.
                        if (exeFromSqlServer.Count == 1)
                            Log.InfoFormat("Aplikacija {0} uspješno instalirana.", exeFromSqlServer.First().Exe);
                        else if (exeFromSqlServer.Count > 1)
                            Log.InfoFormat("Aplikacije uspješno instalirane.");
                        else
                            Log.WarnFormat("Calriza aplikacije nemaju {0}", string.Join(", ", exeFilesNeedDeploy.ToArray()));
                    }
                    else
                    {
                        Log.Info("Sve aplikacije su već instalirane.");
                    }
                    return true;
                }
                else
                {
                    var exeFilesNeedDeploy = ExeFilesNeedDeploy(exeFiles);

                    if (exeFilesNeedDeploy.Count > 0)
                    {
                        if (IsCalrizaHrAvailable())
                        {
                            // The web service metadata supplies the version number needed to build
                            // each archive file name and download URL.
                            List<CalrizaExe> exeInfoFromWebService = GetExeInfoFromWebService(exeFilesNeedDeploy);

                            // Archives already present in the download root are reused. For
                            // example, App.exe at version 3.7 is looked up as App_3.zip, so a
                            // cached archive serves only the same whole version.
                            var exeFilesNeedDownload = ExeFilesNeedDownload(exeInfoFromWebService);

                            if (exeFilesNeedDownload.Count > 0)
                            {
                                // A single failed download makes the whole call return false
                                // before anything is extracted, so a partly downloaded batch is
                                // never unpacked.
                                var downloadExeFilesResult = DownloadExeFiles(exeFilesNeedDownload);
                                if (!downloadExeFilesResult)
                                    return false;
                            }

                            // Extracts every application the service returned, including those
                            // whose archive was cached, so each archive must be in the download
                            // root at this point.
                            UnzipExeToDeployTarget(exeInfoFromWebService);

                            // As in the SQL route, an empty answer from the web service only
                            // produces a warning, and the method still returns true.
                            if (exeInfoFromWebService.Count == 1)
                                Log.InfoFormat("Aplikacija {0} uspješno instalirana.", exeInfoFromWebService.First().Exe);
                            else if (exeInfoFromWebService.Count > 1)
                                Log.InfoFormat("Aplikacije {0} uspješno instalirane.", string.Join(", ", exeInfoFromWebService.Select(x => x.Exe).ToArray()));
                            else
                                Log.WarnFormat("Calriza aplikacije nemaju {0}", string.Join(", ", exeFilesNeedDeploy.ToArray()));
                        }
                        else
                        {
                            // When neither SQL Server nor the web host is reachable the method
                            // fails. The service installers stop on this result.
                            Log.Error("Nije moguće instalirati Calriza aplikacije. Web server nije dostupan");
                            return false;
                        }
                    }
                    else Log.Info("Sve aplikacije su već instalirane.");
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Deploys list of files required by Calriza executable files to the target Calriza directory.
        /// </summary>
        /// <param name="exeFiles">List of Calriza exe files</param>
        /// <returns>True if deployment was successfull, false otherwise</returns>
        public static bool DeployExeDependencies(List<string> exeFiles)
        {
            // Same directory precondition as in DeployExe, so existence checks and writes have a
            // target.
            CreateDeployTargetDirectoryIfNotExist();
            if (exeFiles.Count > 0)
            {
                if (IsSqlServerAvailable())
                {
                    // The server works out which files the executables depend on. Only the names
                    // not yet in the deploy directory are then fetched with their contents.
                    List<CalrizaFile> filesFromSqlServer = GetExeDependenciesFromSqlServer(exeFiles);

                    var filesNeedDeploy = FilesNeedDeploy(filesFromSqlServer.Select(x => x.Naziv).ToList());
                    if (filesNeedDeploy.Count > 0)
                    {
                        // A second round trip fetches the bytes of just the missing files, which
                        // keeps the first query limited to metadata.
                        List<CalrizaFile> fileDependenciesFromSqlServer = DownloadFileDependenciesFromSqlServer(filesNeedDeploy);
                        // Any file that already exists by the time of writing is skipped.
                        WriteFileToDeployTarget(fileDependenciesFromSqlServer);
                        if (fileDependenciesFromSqlServer.Count == 1)
                            Log.InfoFormat("Datoteke za aplikaciju {0} uspješno instalirane.", fileDependenciesFromSqlServer.First().Naziv);
                        else if (fileDependenciesFromSqlServer.Count > 1)
                            Log.InfoFormat("Datoteke za aplikacije uspješno instalirane.");
                        else
                            Log.WarnFormat("Calriza aplikacije nemaju {0}", string.Join(", ", filesNeedDeploy.ToArray()));
                    }
                    else Log.Info("Sve datoteke su već instalirane.");
                }
                else
                {
                    if (IsCalrizaHrAvailable())
                    {
                        // The web service returns dependency metadata. Naziv serves both as the
                        // target file name and, with .zip appended, as the archive name.
                        List<CalrizaFile> exeDependenciesFromWebService = GetExeDependenciesFromWebService(exeFiles);

                        var filesNeedDeploy = FilesNeedDeploy(exeDependenciesFromWebService.Select(x => x.Naziv).ToList());

                        if (filesNeedDeploy.Count > 0)
                        {
                            // Of the missing files, only those without an archive in the download
                            // root are downloaded. If every archive is cached the list is empty,
                            // DownloadFiles performs no downloads and returns true.
                            var filesNeedDownload = FilesNeedDownload(filesNeedDeploy);
                            var downloadFilesResult = DownloadFiles(filesNeedDownload);
                            if (!downloadFilesResult)
                                return false;

                            // Extraction covers every missing file, whether its archive was cached
                            // or freshly downloaded, so each name.zip must be present by now.
                            UnzipFileToDeployTarget(filesNeedDeploy);
                            if (filesNeedDeploy.Count == 1)
                                Log.InfoFormat("Datoteke za aplikaciju {0} uspješno instalirane.", filesNeedDeploy.First());
                            else if (filesNeedDeploy.Count > 1)
                                Log.InfoFormat("Datoteke za aplikacije uspješno instalirane.");
                        }
                        else Log.Info("Sve datoteke su već instalirane.");
                    }
                    else
                    {
                        Log.Error("Nije moguće instalirati datoteke za aplikacije. Web server nije dostupan");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Deploys one or more Calriza files to the target Calriza directory. Does not deploy Calriza executable files.
        /// </summary>
        /// <param name="fileNames">List of Calriza file names</param>
        /// <returns>True if deployment was successfull, false otherwise</returns>
        public static bool DeployFiles(List<string> fileNames)
        {
            CreateDeployTargetDirectoryIfNotExist();

            if (fileNames.Count > 0)
            {
                if (IsSqlServerAvailable())
                {
                    // Looks the requested names up first. The rows that come back, not the
                    // request, decide what gets deployed.
                    List<CalrizaFile> filesFromSqlServer = GetFileDependenciesFromSqlServer(fileNames);
                    
                    // When none of the requested names are known to the server, this is treated as
                    // a warning, not a failure.
                    if (filesFromSqlServer.Count == 0)
                    {
                        Log.WarnFormat("Calriza datoteke nemaju {0}", string.Join(", ", fileNames.ToArray()));
                        return true;
                    }

                    // Example: a.dll and b.dll are requested and the server knows both, but a.dll
                    // is already in the deploy directory, so only b.dll is fetched and written.
                    var filesNeedDeploy = FilesNeedDeploy(filesFromSqlServer.Select(x => x.Naziv).ToList());
                    if (filesNeedDeploy.Count > 0)
                    {
                        List<CalrizaFile> fileDependenciesFromSqlServer = DownloadFileDependenciesFromSqlServer(filesNeedDeploy);
                        WriteFileToDeployTarget(fileDependenciesFromSqlServer);
                        if (fileDependenciesFromSqlServer.Count == 1)
                            Log.InfoFormat("Datoteka ovisnosti {0} uspješno instalirana.", fileDependenciesFromSqlServer.First().Naziv);
                        else
                            Log.InfoFormat("Datoteke ovisnosti uspješno instalirane.");
                    }
                    else Log.Info("Sve datoteke su već instalirane.");
                    return true;
                }
                else
                {
                    if (IsCalrizaHrAvailable())
                    {

                        // The web route mirrors the SQL route. It gets metadata first, treats an
                        // empty result as a warning, and sends missing files through the download
                        // cache and ZIP extraction.
                        List<CalrizaFile> fileDependenciesFromWebService = GetFileDependenciesFromWebService(fileNames);

                        if (fileDependenciesFromWebService.Count == 0)
                        {
                            Log.WarnFormat("Calriza datoteke nemaju {0}", string.Join(", ", fileNames.ToArray()));
                            return true;
                        }

                        var filesNeedDeploy = FilesNeedDeploy(fileDependenciesFromWebService.Select(x => x.Naziv).ToList());

                        if (filesNeedDeploy.Count > 0)
                        {
                            var filesNeedDownload = FilesNeedDownload(filesNeedDeploy);
                            // Any failed archive download stops the method before extraction and
                            // returns false.
                            var downloadFilesResult = DownloadFiles(filesNeedDownload);
                            if (!downloadFilesResult)
                                return false;

                            UnzipFileToDeployTarget(filesNeedDeploy);
                            if (filesNeedDeploy.Count == 1)
                                Log.InfoFormat("Datoteka ovisnosti {0} uspješno instalirana.", filesNeedDeploy.First());
                            else
                                Log.InfoFormat("Datoteke ovisnosti uspješno instalirane.");
                        }
                        else Log.Info("Sve datoteke su već instalirane.");
                    }
                    else
                    {
                        Log.Error("Nije moguće instalirati Calriza datoteke. Web server nije dostupan");
                        return false;
                    }
                }

            }
            return true;
        }

        /// <summary>
        /// Checks if CalrizaWebGet service is installed
        /// </summary>
        /// <returns>True if installed, false otherwise</returns>
        public static bool IsCalrizaWebGetServiceInstalled()
        {
            // Service names are compared in lower case, so a service registered with different
            // casing still counts as installed.
            return ServiceHelper.ListAllServices().Any(x => x.ToLower() == CalrizaWebGetService.ToLower());
        }
        
        /// <summary>
        /// Checks if CalrizaWebPut service is installed
        /// </summary>
        /// <returns>True if installed, false otherwise</returns>
        public static bool IsCalrizaWebPutServiceInstalled()
        {
            return ServiceHelper.ListAllServices().Any(x => x.ToLower() == CalrizaWebPutService.ToLower());
        }

        /// <summary>
        /// Installs CalrizaWebGet Windows service
        /// </summary>
        /// <returns>True if service has been successfully installed, false otherwise</returns>
        public static bool InstallCalrizaWebGetService()
        {
            // Installing a second time does nothing and reports success, so callers may call this
            // unconditionally.
            if (IsCalrizaWebGetServiceInstalled()) return true;

            // Osiguraj da je executable deployan
            if (!DeployExe(new List<string> { CalrizaWebGetExe })) return false;

            Log.InfoFormat("Instaliram {0} Windows servis", CalrizaWebGetService);
            try
            {
                // Success needs both the helper's result and a fresh look at the service list. The
                // executable path points into the deploy directory that DeployExe has just filled.
                return ServiceHelper.InstallAndStartService(CalrizaWebGetService, CalrizaWebGetService, Path.Combine(FileLocations.DeployTargetDirectory(), CalrizaWebGetExe)) && IsCalrizaWebGetServiceInstalled();
            }
            catch (Exception ex)
            {
                // Any exception raised during installation is logged and turned into false. The
                // full exception text is written only at debug level.
                Log.ErrorFormat("Instalacija {0} servisa neuspješna", CalrizaWebGetService);
                Log.Debug(ex.ToString());
                return false;
            }
        }
        
        /// <summary>
        /// Starts CalrizaWebGet service
        /// </summary>
        /// <returns>True if service is sucessfully started or false otherwise</returns>
        [SuppressMessage("ReSharper", "InvertIf")]
        public static bool StartCalrizaWebGetService()
        {
            // Looks the service up case-insensitively. A null result means it is not registered,
            // and nothing is changed.
            var serviceName = ServiceHelper.ListAllServices().SingleOrDefault(x => x.ToLower() == CalrizaWebGetService.ToLower());

            if (serviceName == null)
            {
                Log.ErrorFormat("{0} Windows servis nije ispravno instaliran!", CalrizaWebGetService);
                return false;
            }

            Log.InfoFormat("Podešavam {0} za automatsko pokretanje", CalrizaWebGetService);
            // The startup type is set to Automatic before the start attempt, so the change is made
            // even if starting fails.
            ServiceHelper.ChangeServiceStartupType(CalrizaWebGetService, ServiceStartMode.Automatic);
            Log.InfoFormat("Pokrećem {0} ", CalrizaWebGetService);
            // The return value of StartService alone decides success. Its second argument is
            // passed as 0.
            if (ServiceHelper.StartService(CalrizaWebGetService, 0)) return true;

            Log.ErrorFormat("Windows servis {0} nije uspješno pokrenut", CalrizaWebGetService);
            return false;

        }

        /// <summary>
        /// Installs CalrizaWebPut Windows service
        /// </summary>
        /// <returns>True if service has been successfully installed, false otherwise</returns>
        public static bool InstallCalrizaWebPutService()
        {
            // Follows the same pattern as InstallCalrizaWebGetService: an installed service
            // returns true at once, otherwise the executable is deployed first.
            if (IsCalrizaWebPutServiceInstalled()) return true;

            // Osiguraj da je executable deployan
            if (!DeployExe(new List<string> { CalrizaWebPutExe })) return false;

            Log.InfoFormat("Instaliram {0} Windows servis", CalrizaWebPutService );
            // Success again requires the service to appear in the service list afterwards.
            // Exceptions from the helper are not caught here and reach the caller.
            return ServiceHelper.InstallAndStartService(CalrizaWebPutService, CalrizaWebPutService, Path.Combine(FileLocations.DeployTargetDirectory(), CalrizaWebPutExe)) && IsCalrizaWebPutServiceInstalled();
        }

        /// <summary>
        /// If it doesn't exist, creates CALRIZA directory on local computer
        /// </summary>
        public static void CreateDeployTargetDirectoryIfNotExist()
        {
            // The path is read from FileLocations on each use. Directory.CreateDirectory also
            // succeeds when the directory already exists, for example if it appeared between the
            // check and the call.
            if (!Directory.Exists(FileLocations.DeployTargetDirectory()))
            {
                Directory.CreateDirectory(FileLocations.DeployTargetDirectory());
            }
        }

        #region Web Service

        /// <summary>
        /// Asks the web service for the update number that forms one path segment of every download
        /// URL. A new client is created for the call and disposed after it.
        /// </summary>
        private static int GetCurrentUpdateNumber()
        {
            using (var client = GetSoapClient())
            {
                return client.GetCurrentUpdateNumber();
            }
        }

        #endregion

        /// <summary>
        /// Determines if Calriza SQL server is available.
        /// </summary>
        /// <returns>True if SQL server is available, false otherwise</returns>
        public static bool IsSqlServerAvailable()
        {
            // The connection string is rebuilt from CalrizaOptions on each call, so option changes
            // take effect on the next availability check.
            string connectionString = GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                try
                {
                    Log.Debug("Otvaram vezu prema Calriza SQL serveru");
                    
                    // IntegratedSecurity=true can cause connection.Open to block ie. wait for
                    // a very long time (several seconds) waiting for Windows authentication but
                    // eventually succeeding, so we'll use a background thread and see if we get
                    // control back that way
                    var worker = new Thread(() =>
                    {
                        try
                        {
                            // Exceptions from Open are caught inside the worker, because an
                            // unhandled exception on a background thread would end the process.
                            // The outcome is read afterwards from connection.State.
                            connection.Open();
                        }
                        catch (Exception)
                        {
                            Log.Debug("Veza prema Calriza SQL serveru nije uspješno ostvarena");
                        }
                    }) { IsBackground = true };
                    // IsBackground lets the process exit even while Open is still blocked on this
                    // thread.
                    worker.Start();
                    // Join returns false if the worker is still running after 3000 ms. In that
                    // case the server is treated as unavailable, even if Open would succeed later.
                    if (worker.Join(3000))
                    {
                        // Thread completed in 3s (sufficient time to connect)
                        if (connection.State == ConnectionState.Open)
                        {
                            Log.Debug("Veza prema Calriza SQL serveru uspješno ostvarena");
                            // Only the Open state counts. A worker that finished with a failed
                            // Open leaves the state Closed and falls through to false.
                            return true;
                        }
                    }
                    Log.Debug("Veza prema Calriza SQL serveru nije uspješno ostvarena");
                    return false;
                }
                catch (SqlException)
                {
                    Log.Debug("Veza prema Calriza SQL serveru nije uspješno ostvarena");
                    return false;
                }
            }
        }

        private static string GetConnectionString()
        {
            // Every connection string gets its timeout, server, database and authentication mode
            // from CalrizaOptions.
            var sqlConnBuilder = new SqlConnectionStringBuilder
            {
                ConnectTimeout = CalrizaOptions.ConnectTimeOut,
                DataSource = CalrizaOptions.SqlServerAddress,
                InitialCatalog = CalrizaOptions.DatabaseName,
                IntegratedSecurity = CalrizaOptions.IntegratedSecurity
            };
            // A user name and password are added only for SQL authentication. With integrated
            // security the Windows identity of the running process is used.
            if (!sqlConnBuilder.IntegratedSecurity)
            {
                sqlConnBuilder.UserID = CalrizaOptions.SqlServerUsername;
                sqlConnBuilder.Password = CalrizaOptions.SqlServerPassword;
            }
            // ApplicationName is the entry executable's file name without extension, which
            // identifies this program's sessions on the server.
            sqlConnBuilder.ApplicationName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            return sqlConnBuilder.ToString();
        }

        /// <summary>
        /// Generiše connection string
        /// </summary>
        /// <param name="sqlServerAddress"></param>
        /// <param name="database"></param>
        /// <exception cref="ArgumentNullException">sqlServerAddress or database is <c>null</c>.</exception>
        /// <returns></returns>
        public static string GetConnectionString(string sqlServerAddress, string database)
        {
            // Both arguments are required. All other settings match the parameterless overload, so
            // only the server and the database differ.
            if (sqlServerAddress == null) throw new ArgumentNullException("sqlServerAddress");
            if (database == null) throw new ArgumentNullException("database");

            var sqlConnBuilder = new SqlConnectionStringBuilder
            {
                ConnectTimeout = CalrizaOptions.ConnectTimeOut,
                DataSource = sqlServerAddress,
                InitialCatalog = database,
                IntegratedSecurity = CalrizaOptions.IntegratedSecurity
            };
            if (!sqlConnBuilder.IntegratedSecurity)
            {
                sqlConnBuilder.UserID = CalrizaOptions.SqlServerUsername;
                sqlConnBuilder.Password = CalrizaOptions.SqlServerPassword;
            }
            sqlConnBuilder.ApplicationName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            return sqlConnBuilder.ToString();
        }

        /// <summary>
        /// Gets list of required files for given list of Calriza applications
        /// </summary>
        /// <param name="fileNames">Given list of Calriza requested files</param>
        /// <returns>List of required Calriza files</returns>
        private static List<CalrizaFile> GetFileDependenciesFromSqlServer(List<string> fileNames)
        {
            Log.Debug("Preuzimam listu datoteka s SQL servera");
            // The requested names go into a one-column table that is sent as the table-valued
            // @List parameter.
            DataTable fileDt = CreateFileDataTable(fileNames);
            string connectionString = GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                var cmd = new SqlCommand("dbo." + ProcFileDependencies, connection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                var param = cmd.Parameters.AddWithValue("@List", fileDt);
                // Setting the type to Structured is what sends the DataTable as a table-valued
                // parameter to the procedure.
                param.SqlDbType = SqlDbType.Structured;
                using (var dataAdapter = new SqlDataAdapter(cmd))
                {
                    DataTable dt = new DataTable();
                    // Fill opens the closed connection itself and closes it again, which is why
                    // Open is never called in this method.
                    dataAdapter.Fill(dt);
                    Log.Debug("Lista potrebnih Calriza datoteka uspješno preuzeta s SQL servera");
                    return DataTable2CalrizaFile(dt);
                }
            }
        }
        
        /// <summary>
        /// Gets list of required files for given list of Calriza applications
        /// </summary>
        /// <param name="exeFiles">Given list of Calriza applications</param>
        /// <returns>List of required Calriza files</returns>
        private static List<CalrizaFile> GetExeDependenciesFromSqlServer(List<string> exeFiles)
        {
            Log.Debug("Preuzimam listu datoteka za aplikacije s SQL servera");
            // Executable names use the table with the Exe column, instead of the Naziv column used
            // for plain files.
            DataTable fileDt = CreateExeDataTable(exeFiles);
            string connectionString = GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                var cmd = new SqlCommand("dbo." + ProcExeDependencies, connection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                var param = cmd.Parameters.AddWithValue("@List", fileDt);
                param.SqlDbType = SqlDbType.Structured;
                using (var dataAdapter = new SqlDataAdapter(cmd))
                {
                    DataTable dt = new DataTable();
                    dataAdapter.Fill(dt);
                    Log.Debug("Lista potrebnih Calriza datoteka za aplikacije uspješno preuzeta s SQL servera");
                    return DataTable2CalrizaFile(dt);
                }
            }
        }

        /// <summary>
        /// Gets list of required files for given list of Calriza applications from Web Service
        /// </summary>
        /// <param name="fileNames">Given list of Calriza requested files</param>
        /// <returns>List of required Calriza files</returns>
        private static List<CalrizaFile> GetFileDependenciesFromWebService(List<string> fileNames)
        {
            Log.Debug("Preuzimam listu potrebnih Calriza datoteka s interneta");
            var calrizaFiles = new List<CalrizaFile>();
            using (var client = GetSoapClient())
            {
                // All names are sent in one call, and a null reply is treated like an empty list.
                var filesFromWs = client.GetFileDependencies(fileNames.ToArray());
                if (filesFromWs != null)
                {
                    foreach (var fileFromWs in filesFromWs)
                    {
                        // Only metadata is copied. Datum and Datoteka stay unset, because the
                        // contents arrive later as ZIP downloads.
                        var calrizaFile = new CalrizaFile
                        {
                            DatotekaId = fileFromWs.DatotekaId, 
                            Length = fileFromWs.Length, 
                            MD5 = fileFromWs.MD5,
                            Naziv = fileFromWs.Naziv, 
                            SHA1 = fileFromWs.SHA1
                        };
                        calrizaFiles.Add(calrizaFile);
                    }
                }
            }
            Log.Debug("Lista potrebnih Calriza datoteka uspješno preuzeta s interneta");
            return calrizaFiles;
        }

        /// <summary>
        /// Gets list of required files for given list of Calriza applications from Web Service
        /// </summary>
        /// <param name="exeFiles">Given list of Calriza requested applications</param>
        /// <returns>List of required Calriza files</returns>
        private static List<CalrizaFile> GetExeDependenciesFromWebService(List<string> exeFiles)
        {
            Log.Debug("Preuzimam listu potrebnih Calriza datoteka za aplikacije s interneta");
            var calrizaFiles = new List<CalrizaFile>();
            using (var client = GetSoapClient())
            {
                // Resolves the dependencies of all executables in one call. A null reply leaves
                // the returned list empty.
                var filesFromWs = client.GetExeDependencies(exeFiles.ToArray());
                if (filesFromWs != null)
                {
                    foreach (var fileFromWs in filesFromWs)
                    {
                        var calrizaFile = new CalrizaFile
                        {
                            DatotekaId = fileFromWs.DatotekaId,
                            Length = fileFromWs.Length,
                            MD5 = fileFromWs.MD5,
                            Naziv = fileFromWs.Naziv,
                            SHA1 = fileFromWs.SHA1
                        };
                        calrizaFiles.Add(calrizaFile);
                    }
                }
            }
            Log.Debug("Lista potrebnih Calriza datoteka za aplikacije uspješno preuzeta s interneta");
            return calrizaFiles;
        }
        
        /// <summary>
        /// Gets list of Calriza applications with its metadata
        /// </summary>
        /// <param name="exeFiles">Given list of Calriza requested applications</param>
        /// <returns>List of Calriza applications with its metadata</returns>
        private static List<CalrizaExe> GetExeInfoFromWebService(List<string> exeFiles)
        {
            Log.Debug("Preuzimam informacije o Calriza aplikacijama");
            var calrizaApps = new List<CalrizaExe>();
            using (var client = GetSoapClient())
            {
                var appsFromWs = client.GetExeInfo(exeFiles.ToArray());
                if (appsFromWs != null)
                {
                    foreach (var appFromWs in appsFromWs)
                    {
                        // The BrojVerzije copied here is what GetExeZipFileName later uses to name
                        // both the cached archive and the download URL.
                        var calrizaApp = new CalrizaExe
                        {
                            AplikacijaId = appFromWs.AplikacijaId,
                            BrojVerzije = appFromWs.BrojVerzije,
                            Exe = appFromWs.Exe,
                            Naziv = appFromWs.Naziv
                        };
                        calrizaApps.Add(calrizaApp);
                    }
                }
            }
            Log.Debug("Informacije o Calriza aplikacijama uspješno preuzete");
            return calrizaApps;
        }

        /// <summary>
        /// Gets files from SQL Server
        /// </summary>
        /// <param name="files">List of required files</param>
        /// <returns>List of files</returns>
        private static List<CalrizaFile> DownloadFileDependenciesFromSqlServer(List<string> files)
        {
            Log.InfoFormat("Preuzimam Calriza datoteke s SQL servera ({0})", files.Count);
            DataTable fileDt = CreateFileDataTable(files);
            string connectionString = GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                // Takes the same @List shape as GetFileDependenciesFromSqlServer, but this
                // procedure also returns file contents, so the result set can be large.
                var cmd = new SqlCommand("dbo." + ProcFileDependenciesBinary, connection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                var param = cmd.Parameters.AddWithValue("@List", fileDt);
                param.SqlDbType = SqlDbType.Structured;
                using (var dataAdapter = new SqlDataAdapter(cmd))
                {
                    DataTable dt = new DataTable();
                    dataAdapter.Fill(dt);
                    Log.Debug("Calriza datoteke uspješno preuzete s SQL servera");
                    return DataTable2CalrizaFile(dt);
                }
            }
        }

        /// <summary>
        /// Gets Calriza applications from SQL Server
        /// </summary>
        /// <param name="exeFiles">List of required applications</param>
        /// <returns>List of Calriza applications</returns>
        private static List<CalrizaExe> DownloadExeFilesFromSqlServer(List<string> exeFiles)
        {
            Log.InfoFormat("Preuzimam Calriza aplikacije sa SQL servera ({0})", exeFiles.Count);

            DataTable exeDt = CreateExeDataTable(exeFiles);
            string connectionString = GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                // Returns the executables together with their ExeFile bytes, ready for
                // WriteExeToDeployTarget.
                var cmd = new SqlCommand("dbo." + ProcExeBinary, connection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                var param = cmd.Parameters.AddWithValue("@List", exeDt);
                param.SqlDbType = SqlDbType.Structured;
                using (var dataAdapter = new SqlDataAdapter(cmd))
                {
                    DataTable dt = new DataTable();
                    dataAdapter.Fill(dt);
                    Log.Debug("Calriza datoteke za aplikacije uspješno preuzete sa SQL servera");
                    return DataTable2CalrizaExe(dt);
                }
            }
        }

        /// <summary>
        /// Removes files that already exist at target deploy directory from the given list of Calriza files.
        /// </summary>
        /// <param name="exeFiles">List of Calriza files</param>
        /// <returns>List of Calriza files that don't exist at target deploy directory</returns>
        private static List<string> ExeFilesNeedDeploy(List<string> exeFiles)
        {
            // Works on a copy so the caller's list is left untouched. Looping over a snapshot
            // array makes Remove inside the loop possible. Example: with A.exe already in the
            // deploy directory, [A.exe, B.exe] becomes [B.exe].
            var filesNeedDeploy = new List<string>(exeFiles);
            foreach (var file in filesNeedDeploy.ToArray())
            {
                if (File.Exists(Path.Combine(FileLocations.DeployTargetDirectory(), file)))
                    filesNeedDeploy.Remove(file);
            }
            return filesNeedDeploy;
        }

        /// <summary>
        /// Removes applications whose ZIP archives already exist in the download directory from the given list of Calriza applications.
        /// </summary>
        /// <param name="exeFiles">List of Calriza applications</param>
        /// <returns>List of Calriza applications whose ZIP archives don't exist in the download directory</returns>
        private static List<CalrizaExe> ExeFilesNeedDownload(List<CalrizaExe> exeFiles)
        {
            var filesNeedDeploy = new List<CalrizaExe>(exeFiles);
            foreach (var file in filesNeedDeploy.ToArray())
            {
                // Archive names include the whole-number version, so a cached archive of another
                // version does not count as present.
                if (File.Exists(Path.Combine(FileLocations.DeploySourcesDownloadRoot(), GetExeZipFileName(file))))
                    filesNeedDeploy.Remove(file);
            }
            return filesNeedDeploy;
        }

        /// <summary>
        /// Removes files that already exist at target deploy directory from the given list of Calriza files.
        /// </summary>
        /// <param name="files">List of Calriza files</param>
        /// <returns>List of Calriza files that don't exist at target deploy directory</returns>
        private static List<string> FilesNeedDeploy(List<string> files)
        {
            // Same copy-and-remove pattern as ExeFilesNeedDeploy. Presence is judged by
            // File.Exists alone, even though the metadata carries SHA1, MD5 and Length.
            var filesNeedDeploy = new List<string>(files);
            foreach (var file in filesNeedDeploy.ToArray())
            {
                if (File.Exists(Path.Combine(FileLocations.DeployTargetDirectory(), file)))
                    filesNeedDeploy.Remove(file);
            }
            return filesNeedDeploy;
        }

        /// <summary>
        /// Removes files whose ZIP archives already exist in the download directory from the given list of Calriza files.
        /// </summary>
        /// <param name="files">List of Calriza files</param>
        /// <returns>List of Calriza files whose ZIP archives don't exist in the download directory</returns>
        private static List<string> FilesNeedDownload(List<string> files)
        {
            var filesNeedDeploy = new List<string>(files);
            foreach (var file in filesNeedDeploy.ToArray())
            {
                // The archive name is the file name plus .zip, so x.dll becomes x.dll.zip.
                // GetFileWebUrl and UnzipFileToDeployTarget use the same naming.
                if (File.Exists(Path.Combine(FileLocations.DeploySourcesDownloadRoot(), file + ".zip")))
                    filesNeedDeploy.Remove(file);
            }
            return filesNeedDeploy;
        }

        private static void WriteExeToDeployTarget(List<CalrizaExe> exeFiles)
        {
            // The info message is logged only when there is something to write.
            if (exeFiles.Count > 0)
                Log.Info("Zapisujem Calriza aplikacije na disk");
            foreach (var file in exeFiles)
            {
                string exe = Path.Combine(FileLocations.DeployTargetDirectory(), file.Exe);
                // Existing executables are left untouched. ExeFile must be filled, as it is for
                // rows from the binary stored procedure.
                if (!File.Exists(exe))
                    File.WriteAllBytes(exe, file.ExeFile);
            }
            Log.Debug("Calriza aplikacije uspješno zapisane na disk");
        }

        private static void WriteFileToDeployTarget(List<CalrizaFile> files)
        {
            if (files.Count > 0)
                Log.Info("Zapisujem Calriza datoteke na disk");
            foreach (var file in files)
            {
                string targetFile = Path.Combine(FileLocations.DeployTargetDirectory(), file.Naziv);
                // Existing files are kept. For new ones, Datoteka must hold the bytes, which is
                // only the case for rows from the content-returning procedure.
                if (!File.Exists(targetFile))
                {
                    Log.DebugFormat("Zapisujem datoteku {0}", targetFile);
                    File.WriteAllBytes(targetFile, file.Datoteka);
                }
                else
                {
                    Log.DebugFormat("Datoteka {0} već postoji, preskačem zapisivanje.", targetFile);
                }
            }
            Log.Debug("Calriza datoteke uspješno zapisane na disk");
        }

        private static void UnzipExeToDeployTarget(List<CalrizaExe> exeFiles)
        {
            foreach (var file in exeFiles)
            {
                // Uses the same archive name as ExeFilesNeedDownload, so cached and freshly
                // downloaded archives are looked for in the same place.
                UnzipToDeployTarget(Path.Combine(FileLocations.DeploySourcesDownloadRoot(), GetExeZipFileName(file)));
            }
        }

        private static void UnzipFileToDeployTarget(List<string> files)
        {
            foreach (var file in files)
            {
                // Archive path follows the name.zip rule used by FilesNeedDownload.
                UnzipToDeployTarget(Path.Combine(FileLocations.DeploySourcesDownloadRoot(), file + ".zip"));
            }
        }

        private static void UnzipToDeployTarget(string fileName)
        {
            // The archive is read and closed again by the using block once all entries have been
            // processed.
            using (ZipFile zip = ZipFile.Read(fileName))
            {
                Log.DebugFormat("Raspakirajem ZIP arhivu {0}", fileName);
                foreach (ZipEntry e in zip)
                {
                    // An entry is extracted only if no file of that name exists in the deploy
                    // directory, so existing files are kept. OverwriteSilently applies only to
                    // entries that get past this check.
                    if (!File.Exists(Path.Combine(FileLocations.DeployTargetDirectory(), e.FileName)))
                    {
                        e.Extract(FileLocations.DeployTargetDirectory(), ExtractExistingFileAction.OverwriteSilently);
                    }
                }
                Log.DebugFormat("ZIP arhiva {0} uspješno raspakovana", fileName);
            }
        }

        private static DataTable CreateExeDataTable(IEnumerable<string> exeFiles)
        {
            var exeDataTable = new DataTable();
            // The column name and single-column layout must match the table type that the
            // procedure declares for @List.
            exeDataTable.Columns.Add("Exe", typeof(string));
            foreach (var exeFile in exeFiles)
            {
                exeDataTable.Rows.Add(exeFile);
            }
            return exeDataTable;
        }

        private static DataTable CreateFileDataTable(IEnumerable<string> files)
        {
            var fileDataTable = new DataTable();
            // Same single-column layout, named Naziv, for plain file names.
            fileDataTable.Columns.Add("Naziv", typeof(string));
            foreach (var file in files)
            {
                fileDataTable.Rows.Add(file);
            }
            return fileDataTable;
        }

        #region Mapping

        private static List<CalrizaExe> DataTable2CalrizaExe(DataTable dt)
        {
            var list = new List<CalrizaExe>();
            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    var calrizaExe = new CalrizaExe
                    {
                        AplikacijaId = (long)row["Aplikacija_Id"],
                        Naziv = (string)row["Naziv"],
                        Exe = (string)row["Exe"],
                    };
                    if (dt.Columns.Contains("Opis"))
                    {
                        // Opis is read only when the column exists. A DBNull value becomes an
                        // empty string through ToString.
                        calrizaExe.Opis = row["Opis"]?.ToString();
                    }
                    calrizaExe.BrojVerzije = (decimal)row["Broj_Verzije"];
                    if (dt.Columns.Contains("ExeFile"))
                    {
                        // ExeFile is read only when the result set includes it, so rows without
                        // that column leave it null.
                        calrizaExe.ExeFile = (byte[])row["ExeFile"];
                    }
                    list.Add(calrizaExe);
                }
            }
            return list;
        }

        private static List<CalrizaFile> DataTable2CalrizaFile(DataTable dt)
        {
            var list = new List<CalrizaFile>();
            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    var calrizaFile = new CalrizaFile
                    {
                        DatotekaId = (long)row["Datoteka_ID"],
                        Naziv = (string)row["Naziv"],
                        Datum = (DateTime)row["Datum"],
                        SHA1 = (string)row["SHA1"],
                        MD5 = (string)row["MD5"],
                        Length = (long)row["Length"],
                    };
                    if (dt.Columns.Contains("Datoteka"))
                    {
                        // Content is read only when the Datoteka column exists, so metadata-only
                        // results leave it null.
                        calrizaFile.Datoteka = (byte[])row["Datoteka"];
                    }
                    list.Add(calrizaFile);
                }
            }
            return list;
        }

        #endregion

        private static string GetFileWebUrl(string fileName, int currentUpdateNumber)
        {
            // Each base gets a trailing slash before combining, because relative Uri resolution
            // replaces the last segment of a base that lacks one. With update number 12 and file
            // x.dll the result is base/12/x.dll.zip, whether or not the configured base ends in a
            // slash.
            return new Uri(new Uri(new Uri(CalrizaOptions.InstallFilesWebUrl.TrimEnd('/') + "/"), currentUpdateNumber + "/"), fileName + ".zip").ToString();
        }

        private static string GetExeWebUrl(CalrizaExe file, int currentUpdateNumber)
        {
            // Same construction with the executable base URL and the archive name from
            // GetExeZipFileName, for example base/12/App_3.zip.
            return new Uri(new Uri(new Uri(CalrizaOptions.InstallExeWebUrl.TrimEnd('/') + "/"), currentUpdateNumber + "/"), GetExeZipFileName(file)).ToString();
        }

        private static string GetExeZipFileName(CalrizaExe file)
        {
            var fileWithoutExtension = Path.GetFileNameWithoutExtension(file.Exe);
            // The decimal version is floored and formatted invariantly before parsing, so the name
            // holds only the whole part: 3.7 gives App_3.zip and 4.0 gives App_4.zip. int.Parse
            // throws if the floored value is outside the int range.
            return fileWithoutExtension + "_" + int.Parse(Math.Floor(file.BrojVerzije).ToString(CultureInfo.InvariantCulture)) + ".zip";
        }

        private static bool DownloadExeFiles(List<CalrizaExe> exeFiles)
        {
            Log.InfoFormat("Preuzimam Calriza aplikacije s interneta ({0})", exeFiles.Count);
            // Fetched once per batch, so every archive in one call comes from the same update
            // folder.
            int currentUpdateNumber = GetCurrentUpdateNumber();
            var pb = new ProgressBar();
            double percentDone = 0;
            var allDownloaded = true;
            foreach (var exeFile in exeFiles)
            {
                var webUrl = GetExeWebUrl(exeFile, currentUpdateNumber);
                Log.DebugFormat("Preuzimam {0}", exeFile.Exe);
                var downloadClient = FileLocations.DownloadDeploy(webUrl);
                // The download runs in the background. This loop polls every 20 ms until the
                // client reports that it has finished, and sets no time limit of its own.
                while (!downloadClient.DownloadFinished)
                {
                    Thread.Sleep(20);
                }
                // Progress is the share of archives processed. With 4 archives the bar receives
                // 0.25, 0.5, 0.75 and then 1.0.
                percentDone++;
                pb.Report(percentDone / exeFiles.Count);

                // A failure is remembered but the loop continues, so every archive is attempted
                // and each failure logged before false is returned.
                allDownloaded &= downloadClient.DownloadSuccessfull;
                if (downloadClient.DownloadSuccessfull)
                    Log.DebugFormat("Aplikacija {0} uspješno preuzeta.", exeFile.Exe);
                else
                    Log.ErrorFormat("Aplikacija {0} nije uspješno preuzeta.", exeFile.Exe);

            }
            // A final report of 1 is made before Dispose. With an empty list the loop body never
            // runs, so the division is never reached.
            pb.Report(1);
            pb.Dispose();
            return allDownloaded;
        }

        private static bool DownloadFiles(List<string> fileNames)
        {
            Log.InfoFormat("Preuzimam Calriza datoteke s interneta ({0})", fileNames.Count);
            // The update number is fetched once even when the list is empty, so the web service
            // must answer for the call to proceed.
            int currentUpdateNumber = GetCurrentUpdateNumber();
            var pb = new ProgressBar();
            double percentDone = 0;
            var allDownloaded = true;
            foreach (var fileName in fileNames)
            {
                var webUrl = GetFileWebUrl(fileName, currentUpdateNumber);
                Log.DebugFormat("Preuzimam {0}", fileName);
                var downloadClient = FileLocations.DownloadDeploy(webUrl);
                while (!downloadClient.DownloadFinished)
                {
                    Thread.Sleep(20);
                }
                percentDone++;
                // Progress is a fraction of names processed, for example 0.5 after the first of
                // two files.
                pb.Report(percentDone / fileNames.Count);

                allDownloaded &= downloadClient.DownloadSuccessfull;
                if (downloadClient.DownloadSuccessfull)
                    Log.DebugFormat("Datoteka {0} uspješno preuzeta.", fileName);
                else
                    Log.ErrorFormat("Datoteka {0} nije uspješno preuzeta.", fileName);

            }
            pb.Report(1);
            pb.Dispose();
            return allDownloaded;
        }

        [SuppressMessage("ReSharper", "InvertIf")]
        public static bool IsCalrizaHrAvailable()
        {
            // Decides whether the web route can be used when SQL Server is unreachable. It opens a
            // TCP connection to port 80 of the same host that GetSoapClient targets, and passes
            // 500 as the helper's third argument.
            return NetworkUtils.IsRemoteTcpPortOpen("deploy-server.example", 80, 500);
        }

        /// <summary>
        /// Dohvaća šifru servera koja je upisana u bazu podataka na koju ukazuje SQL Server connection string
        /// </summary>
        /// <param name="instanceName">Instanca SQL servera</param>
        /// <returns>Vraca šifru servera, ako nije postavljena vraća default(int?), npr ako ni instanca ili SQL server ne postoje</returns>
        /// <exception cref="ArgumentNullException">instanceName</exception>
        /// <exception cref="ArgumentOutOfRangeException">instanceName</exception>
        [SuppressMessage("ReSharper", "ExceptionNotDocumented")]
        public static int? GetSifraServera(string instanceName)
        {
            // Null is rejected. An unknown instance name is handled by the IsInstalled check below
            // and yields null.
            if (instanceName == null) throw new ArgumentNullException("instanceName");

            // You should use local only for applications that will not be connecting to named instances of Database Engine and 
            // (local) only for applications that will use tcp/ip to connect to a named instance of Database Engine

            Log.DebugFormat("Tražim šifru servera za instancu {0}", instanceName);
            // The global:: qualifier selects the SqlServer type in the MachineSetup namespace
            // rather than resolving the name inside Calriza.MachineSetup.
            var sqlServer = new global::MachineSetup.SqlServer(instanceName);
            if (sqlServer.IsInstalled())
            {
                // The default instance maps to (LOCAL) and a named instance to (LOCAL)\Name. The
                // comparison ignores case, so mssqlserver also counts as the default instance.
                string sqlServerAddress = string.Equals(instanceName.ToLower(), "MSSQLSERVER".ToLower(), StringComparison.InvariantCultureIgnoreCase) ? @"(LOCAL)" : @"(LOCAL)\" + instanceName;
                Log.DebugFormat("Adresa SQL servera je {0}", sqlServerAddress);
                // Connects to the master database with the configured authentication. The query
                // text comes from the project resources.
                string connectionString = GetConnectionString(sqlServerAddress, "master");

                using (var connection = new SqlConnection(connectionString))
                {
                    try
                    {
                        connection.Open();
                        SqlCommand cmd = new SqlCommand(Resources.sqlSifraServera, connection)
                        {
                            CommandType = CommandType.Text
                        };
                        // ExecuteScalar returns the first column of the first row. A null or
                        // non-int value makes the cast throw, which is caught below and returned
                        // as null.
                        int sifra = (int)cmd.ExecuteScalar();
                        Log.DebugFormat("Šifru servera za instancu {0} je {1}", instanceName, sifra);
                        return sifra;
                    }
                    catch (Exception e)
                    {
                        // Every failure, whether in connecting or in the query, yields null, with
                        // details at debug level only.
                        Globals.Log.DebugFormat("Dohvaćanje šifre servera za SQL server {0} neuspješno", instanceName);
                        Globals.Log.DebugFormat(e.ToString());
                        return null;
                    }
                }
            }
            Globals.Log.DebugFormat("Dohvaćanje šifre servera za SQL server {0} neuspješno", instanceName);
            Globals.Log.DebugFormat("SQL server {0} nije instaliran", instanceName);
            return null;
        }

        /// <summary>
        /// Podešava šifru servera na koji je instaliran Calriza
        /// </summary>
        /// <param name="instanceName">Instanca SQL Servera</param>
        /// <param name="sifra"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">instanceName</exception>
        /// <exception cref="ArgumentOutOfRangeException">instanceName</exception>
        [SuppressMessage("ReSharper", "ExceptionNotDocumented")]
        public static bool SetSifraServera(string instanceName, int sifra)
        {
            if (instanceName == null) throw new ArgumentNullException("instanceName");
            // Only positive codes are accepted, so 0 and negative values throw before any database
            // work.
            if (sifra <= 0) throw new ArgumentOutOfRangeException("sifra");

            // You should use local only for applications that will not be connecting to named instances of Database Engine and 
            // (local) only for applications that will use tcp/ip to connect to a named instance of Database Engine

            int?  existingSifra = GetSifraServera(instanceName);
            // The value read here only feeds this log line. The write below runs whether or not a
            // code was found.
            if (existingSifra != null) Log.DebugFormat("Pronađena je postojeća šifra servera {0} za instancu {1}", existingSifra.Value, instanceName);
            Log.DebugFormat("Podešavam šifru servera za instancu {0}", instanceName);
            var sqlServer = new global::MachineSetup.SqlServer(instanceName);
            if (sqlServer.IsInstalled())
            {
                string sqlServerAddress = string.Equals(instanceName.ToLower(), "MSSQLSERVER".ToLower(), StringComparison.InvariantCultureIgnoreCase) ? @"(LOCAL)" : @"(LOCAL)\" + instanceName;
                Log.DebugFormat("Adresa SQL servera je {0}", sqlServerAddress);
                string connectionString = GetConnectionString(sqlServerAddress, "master");

                using (var connection = new SqlConnection(connectionString))
                {
                    try
                    {
                        connection.Open();
                        SqlCommand cmd = new SqlCommand(Resources.sqlSifraServeraUpsert, connection)
                        {
                            CommandType = CommandType.Text
                        };
                        // Binds the code and a login value, which is the entry executable's name,
                        // built the same way as the connection's ApplicationName.
                        cmd.Parameters.Add(new SqlParameter("@Sifra", sifra));
                        cmd.Parameters.Add(new SqlParameter("@Login", Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)));
                        cmd.ExecuteNonQuery();
                        Log.DebugFormat("Šifru servera za instancu {0} podešena na {1}", instanceName, sifra);
                        // Returns true as soon as ExecuteNonQuery completes without an exception.
                        // The affected-row count is not checked.
                        return true;
                    }
                    catch (Exception e)
                    {
                        Globals.Log.DebugFormat("Podešavanje šifre servera za SQL server {0} neuspješno", instanceName);
                        Globals.Log.DebugFormat(e.ToString());
                        // Any exception from connecting or executing is logged and reported as
                        // false.
                        return false;
                    }
                }
            }
            Globals.Log.DebugFormat("Podešavanje šifre servera za SQL server {0} neuspješno", instanceName);
            Globals.Log.DebugFormat("SQL server {0} nije instaliran", instanceName);
            return false;
        }

        private static verzijeSoapClient GetSoapClient()
        {
            // Expect100Continue is a process-wide ServicePointManager setting. Setting it to false
            // makes POST bodies go out without waiting for a 100-Continue reply, for this client
            // and for every later HTTP request in the process.
            System.Net.ServicePointManager.Expect100Continue = false;
            // No security mode means the SOAP messages travel over plain HTTP, matching the http
            // endpoint address below.
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.None);
            binding.Name = "verzijeSoap";
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
            var address = new EndpointAddress("http://deploy-server.example/CalrizaWebServis/verzije.asmx");
            // Each call returns a new client. Callers wrap it in using so it is disposed after a
            // single request.
            return new verzijeSoapClient(binding, address);
        }
    }
}
