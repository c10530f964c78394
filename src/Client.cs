/*
 * Wraps a FluentFTP connection in a COM-visible class so that COM and VB-style callers can
 * connect, transfer, list and manage remote files and folders. Connect builds the single FtpClient
 * kept in _ftp, and every other operation works through that instance. Most public methods start
 * by clearing LastError and catch every exception. They report failure through their return value
 * (false, null, "" or -1), with the message left in LastError. Batch and single transfers raise
 * the Progress event from FluentFTP progress callbacks. After each transfer they check that the
 * file exists at the target and that its size matches.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using Microsoft.VisualBasic.CompilerServices;


namespace MELDEDEX
{
    /// <summary>
    /// The class is exposed to COM with a dual class interface under the ProgId MELDEDEX.Client,
    /// and IClientEvents is declared as its event source. COM clients then receive the Progress
    /// event through the interface method of the same name.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("8B14970C-9C65-4B3D-90B2-42E0CBAA8F01")]
    [ProgId("MELDEDEX.Client")]
    [ComSourceInterfaces(typeof(IClientEvents))]
    public class Client
    {
        /// <summary>
        /// Null until Connect runs, and replaced by each later Connect. Methods that use it without
        /// a null check end up in their catch block before Connect, so they return their failure
        /// value with the exception message in LastError.
        /// </summary>
        private FtpClient _ftp;

        /// <summary>
        /// Holds the message of the most recent failure. Nearly every public operation resets it to
        /// "" on entry, so it only describes the last call. Disconnect does not reset it.
        /// </summary>
        private string _lastError;

        private string _Host;

        private int _Port;

        private string _User;

        private string _Password;

        /// <summary>
        /// Read only inside Connect, so changing it on a live connection has no effect until
        /// Connect is called again.
        /// </summary>
        private bool _AcceptInvalidCertificate;

        /// <summary>
        /// Backing delegate of the Progress event. The transfer callbacks copy it into a local
        /// before invoking, so a handler removed at the same moment does not leave them calling
        /// null.
        /// </summary>
        private ProgressEventHandler ProgressEvent;

        /// <summary>
        /// BytesTotal is the size known before the transfer starts: the local file length for
        /// uploads and the server size for downloads.
        /// </summary>
        public delegate void ProgressEventHandler(int Percent, double BytesTransferred, double BytesTotal);

        public string Host
        {
            get
            {
                return _Host;
            }

            set
            {
                _Host = value;
            }
        }

        public int Port
        {
            get
            {
                return _Port;
            }

            set
            {
                _Port = value;
            }
        }

        public string User
        {
            get
            {
                return _User;
            }

            set
            {
                _User = value;
            }
        }

        public string Password
        {
            get
            {
                return _Password;
            }

            set
            {
                _Password = value;
            }
        }

        public bool AcceptInvalidCertificate
        {
            get
            {
                return _AcceptInvalidCertificate;
            }

            set
            {
                _AcceptInvalidCertificate = value;
            }
        }

        public event ProgressEventHandler Progress
        {
            add
            {
                // Lock-free subscribe. The code combines the current delegate with the new one and
                // publishes the result with CompareExchange. If another thread changed the field
                // in between, the returned value differs from the snapshot and the loop retries
                // with the newer list.
                ProgressEventHandler progressEventHandler = ProgressEvent;
                ProgressEventHandler progressEventHandler2;
                ProgressEventHandler value2;
                do
                {
                    progressEventHandler2 = progressEventHandler;
                    value2 = (ProgressEventHandler)Delegate.Combine(progressEventHandler2, value);
                    progressEventHandler = Interlocked.CompareExchange(ref ProgressEvent, value2, progressEventHandler2);
                }
                while ((object)progressEventHandler != progressEventHandler2);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove. If the handler is not subscribed,
                // the list comes back unchanged.
                ProgressEventHandler progressEventHandler = ProgressEvent;
                ProgressEventHandler progressEventHandler2;
                ProgressEventHandler value2;
                do
                {
                    progressEventHandler2 = progressEventHandler;
                    value2 = (ProgressEventHandler)Delegate.Remove(progressEventHandler2, value);
                    progressEventHandler = Interlocked.CompareExchange(ref ProgressEvent, value2, progressEventHandler2);
                }
                while ((object)progressEventHandler != progressEventHandler2);
            }
        }

        //LastFile ayuda a diagnosticar qué archivo causó el error
        private string _LastFile;

        /// <summary>
        /// The batch methods set it to each path as that path is processed, clear it after a fully
        /// successful batch, and leave it on the failing path. UploadFile sets it through
        /// UploadFiles. DownloadFile does not touch it.
        /// </summary>
        public string LastFile  //No importa determinar enviar o descargar el LastFile indica cual archivo es el que está en proceso actualmente
        {
            get
            {
                return _LastFile;
            }

            set
            {
                _LastFile = value;
            }
        }

        /// <summary>
        /// Read-only. It is written only by the operations themselves.
        /// </summary>
        public String LastError
        {
            get
            {
                return _lastError;
            }
        }

        /// <summary>
        /// Defaults to plain FTP port 21, with invalid server certificates rejected unless the
        /// caller opts in before Connect.
        /// </summary>
        public Client()
        {
            _lastError = "";
            Port = 21;
            AcceptInvalidCertificate = false;
            LastFile = "";
        }

        /*
         Para conectarse al FTP e iniciar la conexión.
         Si se usa SSL con un certificado no válido: AcceptInvalidCertificate = true
         */
        public bool Connect()
        {
            // Disposes any previous client before building a new one, so calling Connect again
            // replaces the session instead of adding a second one. Host, User, Password, Port and
            // AcceptInvalidCertificate are read only at this moment.
            bool result;
            try
            {
                _lastError = "";
                _ftp?.Dispose();
                _ftp = new FtpClient(Host, User, Password);
                _ftp.Port = Port;
                // Explicit mode opens a plain control connection and upgrades it to TLS before
                // login, so the server must support explicit FTPS for Connect to succeed.
                _ftp.Config.EncryptionMode = FtpEncryptionMode.Explicit;
                if (AcceptInvalidCertificate)
                {
                    // Attached only when the flag is true at connect time. The handler accepts
                    // every certificate, whatever validation error it reports.
                    _ftp.ValidateCertificate += delegate (BaseFtpClient control, FtpSslValidationEventArgs e)
                    {
                        e.Accept = true;
                    };
                }

                _ftp.Connect();
                result = _ftp.IsConnected;
            }
            catch (Exception ex)
            {
                // Sets and then immediately clears the Visual Basic runtime error state, so once
                // this returns only LastError carries the message.
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        //Termina la conexión
        public void Disconnect()
        {
            // Does nothing when Connect was never called or the link is already down. The client
            // object stays in _ftp and is only disposed by the next Connect.
            if (_ftp != null && _ftp.IsConnected)
            {
                _ftp.Disconnect();
            }
        }

        /*
         Envía varios archivos locales para que se guarden en RemoteFolder del servidor.
        */
        public bool UploadFiles(ref string[] LocalFiles, string RemoteFolder)
        {
            // Passing null as the remote name makes every file keep its own local file name on the
            // server. The array is taken by ref but is not reassigned.
            return UploadFiles(LocalFiles, RemoteFolder, null);
        }

        //RemoteFileName, si se indica, es el nombre con que se guarda el archivo en el servidor
        private bool UploadFiles(string[] LocalFiles, string RemoteFolder, string RemoteFileName)
        {
            bool result;
            try
            {
                _lastError = "";
                LastFile = "";
                // Stops at the first failing file and returns false. Files uploaded before it stay
                // on the server.
                foreach (string path in LocalFiles)
                {
                    LastFile = path;
                    if (!File.Exists(path))
                    {
                        _lastError = "No existe el archivo local: " + path;
                        result = false;
                        return result;
                    }

                    string fileName = RemoteFileName ?? Path.GetFileName(path);
                    // For example, RemoteFolder "/in/" and path C:\data\a.txt give "/in/a.txt".
                    // Folder "/" trims to "" and gives "/a.txt".
                    string remotePath = RemoteFolder.TrimEnd('/') + "/" + fileName;

                    var localInfo = new FileInfo(path);
                    // Kept as double because it is passed straight to the handler as BytesTotal.
                    double expectedSize = localInfo.Length;

                    // p.Progress is a percentage rounded to the nearest int. Math.Round rounds
                    // halves to even, so 49.6 becomes 50 and 2.5 becomes 2. The checked cast
                    // throws OverflowException for values outside the int range.
                    Action<FtpProgress> progress = delegate (FtpProgress p)
                    {
                        ProgressEventHandler handler = ProgressEvent;
                        if (handler != null)
                        {
                            handler(checked((int)Math.Round(p.Progress)), p.TransferredBytes, expectedSize);
                        }
                    };

                    // Overwrites any existing remote file and does not create a missing remote
                    // folder. Correctness is judged by the existence and size checks that follow,
                    // not by checksums.
                    FtpStatus uploadStatus = _ftp.UploadFile(
                        path,
                        remotePath,
                        FtpRemoteExists.Overwrite,
                        false,
                        FtpVerify.None | FtpVerify.Retry,
                        progress
                    );

                    if (uploadStatus != FtpStatus.Success)
                    {
                        _lastError = "Falló la subida de: " + path;
                        result = false;
                        return result;
                    }

                    // A Success status alone is not trusted. The file must also be visible on the
                    // server.
                    if (!_ftp.FileExists(remotePath))
                    {
                        _lastError = "El archivo no existe en el servidor después de subirlo: " + fileName;
                        result = false;
                        return result;
                    }

                    long remoteSize = _ftp.GetFileSize(remotePath);

                    // Compares bytes. For example, a 1024-byte local file reported as 1000 bytes
                    // remotely fails, and both sizes are written into LastError.
                    if (remoteSize != (long)expectedSize)
                    {
                        _lastError =
                            "Tamaño incorrecto en servidor: " + fileName +
                            " - Local: " + localInfo.Length.ToString() + " bytes" +
                            " - Remoto: " + remoteSize.ToString() + " bytes";

                        result = false;
                        return result;
                    }
                }

                // Cleared only after every file passed, so a non-empty LastFile after a false
                // return points at the file that stopped the batch.
                LastFile = "";
                result = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                // Prefixes the exception text with the file in progress, which is "" if the
                // failure happened before the first file.
                _lastError = "Error procesando " + LastFile + ": " + ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }



        /*
         Descarga varios archivos del servidor en una carpeta local.
         */
        public bool DownloadFiles(ref string[] RemoteFiles, string LocalFolder)
        {
            // Mirrors UploadFiles in the other direction. It checks each remote file first,
            // downloads it into LocalFolder under its remote name, then checks that the local copy
            // exists with the server's size. It stops at the first failure.
            bool result;
            try
            {
                _lastError = "";
                LastFile = "";
                foreach (string remoteFile in RemoteFiles)
                {
                    LastFile = remoteFile;
                    if (!_ftp.FileExists(remoteFile))
                    {
                        _lastError = "No existe el archivo remoto: " + remoteFile;
                        result = false;
                        return result;
                    }

                    // Takes the text after the last "/". For example, "/out/b.txt" gives "b.txt",
                    // while "b.txt" with no slash gives LastIndexOf -1, so the whole string is
                    // used.
                    string fileName = remoteFile.Substring(remoteFile.LastIndexOf("/") + 1);
                    string localPath = Path.Combine(LocalFolder, fileName);

                    // Read before downloading so the handler has a total and the result can be
                    // compared afterwards.
                    double expectedSize = _ftp.GetFileSize(remoteFile);

                    Action<FtpProgress> progress = delegate (FtpProgress p)
                    {
                        ProgressEventHandler handler = ProgressEvent;
                        if (handler != null)
                        {
                            handler(checked((int)Math.Round(p.Progress)), p.TransferredBytes, expectedSize);
                        }
                    };

                    // Replaces any local file of the same name in LocalFolder.
                    FtpStatus downloadStatus = _ftp.DownloadFile(
                        localPath,
                        remoteFile,
                        FtpLocalExists.Overwrite,
                        FtpVerify.None | FtpVerify.Retry,
                        progress
                    );
                    if (downloadStatus != FtpStatus.Success)
                    {
                        _lastError = "Falló la descarga de: " + remoteFile;
                        result = false;
                        return result;
                    }

                    if (!File.Exists(localPath))
                    {
                        _lastError = "El archivo no quedó creado localmente: " + localPath;
                        result = false;
                        return result;
                    }

                    var localInfo = new FileInfo(localPath);

                    // Both sides are compared as long. A mismatch leaves the local file in place
                    // and reports both sizes.
                    if (localInfo.Length != (long)expectedSize)
                    {
                        _lastError =
                            "Tamaño incorrecto al descargar: " + fileName +
                            " - Remoto: " + expectedSize.ToString() + " bytes" +
                            " - Local: " + localInfo.Length.ToString() + " bytes";

                        result = false;
                        return result;
                    }
                }
                LastFile = "";
                result = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = "Error procesando " + LastFile + ": " + ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /* 
         Devuelve los archivos que están en la carpeta del parámetro RemoteFolder

         Cada elemento tiene Nombre del Archivo, Separador: "|", Tamaño en bytes, Separador: "|", Fecha de modificación.
         Devuelve null si hay error; el detalle queda en LastError.
         */

        public string[] ListFiles(string RemoteFolder)
        {
            // Returns only entries whose type is File, so folders and links are skipped. Each
            // entry has the form name|size|timestamp, for example "a.txt|1024|" followed by the
            // modified time in yyyy-MM-dd HH:mm:ss. An empty folder yields an empty array. null is
            // returned only on an exception.
            string[] result;
            try
            {
                _lastError = "";
                FtpListItem[] items = _ftp.GetListing(RemoteFolder);
                ArrayList files = new ArrayList();
                foreach (FtpListItem ftpListItem in items)
                {
                    if (ftpListItem.Type == FtpObjectType.File)
                    {
                        files.Add(ftpListItem.Name + "|" + ftpListItem.Size.ToString() + "|" + ftpListItem.Modified.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }

                // The element type is given so the ArrayList converts to string[] rather than
                // object[].
                result = (string[])files.ToArray(typeof(string));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = null;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /*Verifica si el servidor sigue respondiendo.
        */
        public bool ServerAlive()
        {
            // Returns false without contacting the server when there is no client or it already
            // reports a disconnect. Otherwise it sends NOOP and returns true whenever Execute does
            // not throw; the reply code is not inspected.
            bool result;
            try
            {
                _lastError = "";
                if (_ftp == null || !_ftp.IsConnected)
                {
                    result = false;
                }
                else
                {
                    _ftp.Execute("NOOP");
                    result = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /// <summary>
        /// A false result can mean either a missing file or an error. LastError is non-empty only
        /// in the error case.
        /// </summary>
        public bool FileExists(string RemoteFile)
        {
            bool result;
            try
            {
                _lastError = "";
                result = _ftp.FileExists(RemoteFile);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /*
         Eliminar archivo del servidor
        */
        public bool DeleteFile(string RemoteFile)
        {
            // A missing file is reported as a failure with a message, unlike DeleteDirectory.
            // Success is confirmed by checking that the file no longer exists.
            bool result;
            try
            {
                _lastError = "";

                if (!_ftp.FileExists(RemoteFile))
                {
                    _lastError = "No existe el archivo remoto: " + RemoteFile;
                    result = false;
                }
                else
                {
                    _ftp.DeleteFile(RemoteFile);
                    result = !_ftp.FileExists(RemoteFile);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }


        /*
         Renombra un archivo que esté en el servidor
        */
        public bool RenameFile(string RemoteFile, string NewRemoteFile)
        {
            // Overwrites an existing file at NewRemoteFile, then requires both that the old name
            // is gone and that the new one exists. With RemoteFile equal to NewRemoteFile the
            // first check finds the file still present and returns false.
            bool result;
            try
            {
                _lastError = "";
                if (!_ftp.FileExists(RemoteFile))
                {
                    _lastError = "No existe el archivo remoto: " + RemoteFile;
                    result = false;
                }
                else
                {
                    _ftp.MoveFile(RemoteFile, NewRemoteFile, FtpRemoteExists.Overwrite);
                    if (_ftp.FileExists(RemoteFile))
                    {
                        _lastError = "El archivo original sigue existiendo después del rename.";
                        result = false;
                    }
                    else if (!_ftp.FileExists(NewRemoteFile))
                    {
                        _lastError = "No aparece el archivo con el nuevo nombre.";
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /*
         Cambiar de directorio.
        */
        public bool ChangeDirectory(string RemoteFolder)
        {
            // Changes the server working directory, which later relative paths resolve against,
            // including the "." folder UploadFile uses for names without a slash.
            bool result;
            try
            {
                _lastError = "";
                _ftp.SetWorkingDirectory(RemoteFolder);
                result = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }


        /*
         Obtener la carpeta actual
        */
        public string GetCurrentDirectory()
        {
            // Returns "" on failure, with the reason in LastError.
            string result;
            try
            {
                _lastError = "";
                result = _ftp.GetWorkingDirectory();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = "";
                ProjectData.ClearProjectError();
            }

            return result;
        }


        /*
         Crear directorio
        */
        public bool CreateDirectory(string RemoteFolder)
        {
            // An existing folder counts as success without creating anything. Otherwise success
            // requires the folder to exist after the create call.
            bool result;
            try
            {
                _lastError = "";
                if (_ftp.DirectoryExists(RemoteFolder))
                {
                    result = true;
                }
                else
                {
                    _ftp.CreateDirectory(RemoteFolder);
                    result = _ftp.DirectoryExists(RemoteFolder);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /*
         Eliminar directorio
        */
        public bool DeleteDirectory(string RemoteFolder)
        {
            // A folder that is already missing counts as success, which is the opposite of
            // DeleteFile's rule. Otherwise success means the folder is gone afterwards.
            bool result;
            try
            {
                _lastError = "";
                if (!_ftp.DirectoryExists(RemoteFolder))
                {
                    result = true;
                }
                else
                {
                    _ftp.DeleteDirectory(RemoteFolder);
                    result = !_ftp.DirectoryExists(RemoteFolder);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /*
         Verificar si un directorio existe en el servidor
        */
        public bool DirectoryExists(string RemoteFolder)
        {
            bool result;
            try
            {
                _lastError = "";
                result = _ftp.DirectoryExists(RemoteFolder);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /*
         Obtener tamaño de un archivo en el servidor
        */
        public long GetFileSize(string RemoteFile)
        {
            // Returns -1 when the call throws, so callers can tell that case apart from a real
            // size of 0.
            long result;
            try
            {
                _lastError = "";
                result = _ftp.GetFileSize(RemoteFile);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = -1L;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /*
         Obtener fecha de modificación del archivo
        */
        public string GetModifiedDate(string RemoteFile)
        {
            // Formats with the same pattern ListFiles uses, and returns "" on failure.
            string result;
            try
            {
                _lastError = "";
                result = _ftp.GetModifiedTime(RemoteFile).ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = "";
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /*
         Eliminar carpeta y todo su contenido
        */
        public bool DeleteDirectoryRecursive(string RemoteFolder)
        {
            // Same rules as DeleteDirectory. The Recursive listing option makes FluentFTP walk the
            // folder's contents so they are removed with it.
            bool result;
            try
            {
                _lastError = "";
                if (!_ftp.DirectoryExists(RemoteFolder))
                {
                    result = true;
                }
                else
                {
                    _ftp.DeleteDirectory(RemoteFolder, FtpListOption.Recursive);
                    result = !_ftp.DirectoryExists(RemoteFolder);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /*
         Renombrar carpeta
        */
        public bool RenameDirectory(string OldRemoteFolder, string NewRemoteFolder)
        {
            // A missing source folder is a failure. After the move, success is judged only by the
            // new folder existing, with any existing target overwritten.
            bool result;
            try
            {
                _lastError = "";
                if (!_ftp.DirectoryExists(OldRemoteFolder))
                {
                    _lastError = "No existe la carpeta: " + OldRemoteFolder;
                    result = false;
                }
                else
                {
                    _ftp.MoveDirectory(OldRemoteFolder, NewRemoteFolder, FtpRemoteExists.Overwrite);
                    result = _ftp.DirectoryExists(NewRemoteFolder);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        //Comparte la misma función que antes pero facilita el usarla añadiendo parámetros de RemoteFile y LocalFile, por lo que cambia tanto el orden de los parámetros como el método para ser llamado de la DLL
        public bool UploadFile(string LocalFile, string RemoteFile)
        {
            // Splits the remote path at its last "/". For example, "/in/a.txt" gives folder "/in"
            // and name "a.txt". "a.txt" (slash -1) gives folder "." and remote path "./a.txt".
            // "/a.txt" (slash 0) gives folder "", which UploadFiles turns into "/a.txt".
            string[] file = new string[] { LocalFile };
            int slash = RemoteFile.LastIndexOf("/");
            string remoteFolder = slash < 0 ? "." : RemoteFile.Substring(0, slash);

            return UploadFiles(file, remoteFolder, RemoteFile.Substring(slash + 1));
        }

        //Descarga un solo archivo indicando RemoteFile y LocalFile
        public bool DownloadFile(string RemoteFile, string LocalFile)
        {
            // Unlike DownloadFiles, the local path is taken as given, and LastFile is not set.
            bool result;
            try
            {
                _lastError = "";

                if (!_ftp.FileExists(RemoteFile))
                {
                    _lastError = "No existe el archivo remoto: " + RemoteFile;
                    result = false;
                    return result;
                }

                // The progress handler also receives this value as BytesTotal.
                long expectedSize = _ftp.GetFileSize(RemoteFile);

                Action<FtpProgress> progress = delegate (FtpProgress p)
                {
                    ProgressEventHandler handler = ProgressEvent;
                    if (handler != null)
                    {
                        handler(checked((int)Math.Round(p.Progress)), p.TransferredBytes, expectedSize);
                    }
                };

                FtpStatus downloadStatus = _ftp.DownloadFile(
                    LocalFile,
                    RemoteFile,
                    FtpLocalExists.Overwrite,
                    FtpVerify.None | FtpVerify.Retry,
                    progress
                );

                if (downloadStatus != FtpStatus.Success)
                {
                    _lastError = "Falló la descarga.";
                    result = false;
                    return result;
                }

                if (!File.Exists(LocalFile))
                {
                    _lastError = "No se creó el archivo local.";
                    result = false;
                    return result;
                }

                var localInfo = new FileInfo(LocalFile);

                // A size mismatch returns false but leaves LastError empty, because no message is
                // set on this path.
                result = localInfo.Length == expectedSize;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /*
         Verificar que el archivo exista en ambos lados y tenga el mismo tamaño
        */
        public bool VerifyFile(string LocalFile, string RemoteFile)
        {
            // Compares existence and byte length only, so two files of equal size with different
            // contents still pass. No transfer is made.
            bool result;
            try
            {
                _lastError = "";

                if (!File.Exists(LocalFile))
                {
                    _lastError = "No existe el archivo local.";
                    result = false;
                    return result;
                }

                if (!_ftp.FileExists(RemoteFile))
                {
                    _lastError = "No existe el archivo remoto.";
                    result = false;
                    return result;
                }

                long localSize = new FileInfo(LocalFile).Length;
                long remoteSize = _ftp.GetFileSize(RemoteFile);

                if (localSize != remoteSize)
                {
                    _lastError = "Los tamaños no coinciden.";
                    result = false;
                    return result;
                }

                result = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                _lastError = ex.Message;
                result = false;
                ProjectData.ClearProjectError();
            }

            return result;
        }

    }

    /// <summary>
    /// Dispatch-only event interface. COM clients that connect to Client's events implement it, and
    /// the Progress event is delivered through it.
    /// </summary>
    [ComVisible(true)]
    [Guid("8B14970C-9C65-4B3D-90B2-42E0CBAA8F02")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IClientEvents
    {
        /// <summary>
        /// The fixed DispId keeps the dispatch number of the callback stable for late-bound
        /// clients.
        /// </summary>
        [DispId(1)]
        void Progress(int Percent, double BytesTransferred, double BytesTotal);
    }
}
