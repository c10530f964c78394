/*
 * Integration tests for Client against a live FTPS server, which the whole class shares through
 * the FtpsServer fixture. xUnit builds a new instance for each test, so every test connects its
 * own client in the constructor and disconnects it in Dispose. Tests create files either under
 * Root, which the server serves, or under Local for the client side. They then read Root directly
 * with File and Directory to see what the client did. Because every test shares one server root,
 * each test uses folder names of its own. Failures are checked through the return value plus
 * LastError and LastFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MELDEDEX.Tests
{
    public class ClientTests : IClassFixture<FtpsServer>, IDisposable
    {
        private readonly FtpsServer _server;
        private readonly Client _client;

        /// <summary>
        /// Passing LastError as the assert message makes a failed login show the server's reply.
        /// </summary>
        public ClientTests(FtpsServer server)
        {
            _server = server;
            _client = server.NewClient();
            Assert.True(_client.Connect(), _client.LastError);
        }

        public void Dispose()
        {
            _client.Disconnect();
        }

        /// <summary>
        /// Maps a server path onto disk under Root, so subida/big.bin becomes Root/subida/big.bin
        /// and the test can inspect what the server stored.
        /// </summary>
        private string OnServer(string path)
        {
            return Path.Combine(_server.Root, path);
        }

        /// <summary>
        /// Creates the parent folders, fills the file with size pseudo-random bytes and returns the
        /// path. Random is seeded with size, so two files of the same size get identical bytes.
        /// </summary>
        private string WriteFile(string path, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void Connect_NeedsAcceptedCertificateAndRightPassword()
        {
            // With certificate checking on, the server's certificate is not accepted, so Connect
            // fails and LastError is filled in.
            Client strict = _server.NewClient(acceptInvalidCertificate: false);
            Assert.False(strict.Connect());
            Assert.NotEqual("", strict.LastError);

            Client wrong = _server.NewClient(password: "otra");
            Assert.False(wrong.Connect());
            // A wrong password must fail at login, and LastError must carry the server reply,
            // which includes FTP code 530 (not logged in).
            Assert.Contains("530", wrong.LastError);
        }

        [Fact]
        public void ServerAlive_OnlyWhileConnected()
        {
            // Uses its own client instead of _client so the check can begin before any connection
            // exists.
            Client client = _server.NewClient();
            Assert.False(client.ServerAlive());
            Assert.True(client.Connect());
            Assert.True(client.ServerAlive());
            client.Disconnect();
            Assert.False(client.ServerAlive());
        }

        [Fact]
        public void UploadFiles_SendsEachFileAndRaisesProgress()
        {
            string big = WriteFile(Path.Combine(_server.Local, "up", "big.bin"), 300000);
            string small = WriteFile(Path.Combine(_server.Local, "up", "small.txt"), 10);
            Directory.CreateDirectory(OnServer("subida"));
            var progress = new List<double[]>();
            // Each event is stored as percent, transferred and total so the assertion below can
            // look for the completion event of the larger file.
            _client.Progress += (percent, transferred, total) => progress.Add(new double[] { percent, transferred, total });

            string[] files = { big, small };
            // The remote folder is given with a trailing slash. The reads below show that each
            // file keeps its local name inside that folder.
            Assert.True(_client.UploadFiles(ref files, "/subida/"), _client.LastError);

            Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(OnServer("subida/big.bin")));
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(OnServer("subida/small.txt")));
            // At least one event must report 100 percent with a total of 300000, the size of
            // big.bin. No exact number of events is required.
            Assert.Contains(progress, p => p[0] == 100 && p[2] == 300000);
            // After a full success LastFile is empty, while a failure leaves the failing path in
            // it, as the next test shows.
            Assert.Equal("", _client.LastFile);
        }

        [Fact]
        public void UploadFiles_StopsAtMissingLocalFile()
        {
            string missing = Path.Combine(_server.Local, "no-existe.txt");
            string[] files = { missing };

            // A missing local file makes the whole call fail, and both LastError and LastFile name
            // that path.
            Assert.False(_client.UploadFiles(ref files, "/"));
            Assert.Contains(missing, _client.LastError);
            Assert.Equal(missing, _client.LastFile);
        }

        [Fact]
        public void UploadFile_StoresUnderRemoteName()
        {
            string local = WriteFile(Path.Combine(_server.Local, "uno", "uno.txt"), 20);
            Directory.CreateDirectory(OnServer("uno"));

            // The remote argument names the target file, not a folder, so the content is stored as
            // otro.txt and nothing appears under the local name.
            Assert.True(_client.UploadFile(local, "/uno/otro.txt"), _client.LastError);
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(OnServer("uno/otro.txt")));
            Assert.False(File.Exists(OnServer("uno/uno.txt")));

            Assert.True(_client.ChangeDirectory("/uno"));
            // A relative remote name resolves against the directory set by ChangeDirectory, so the
            // file lands in uno.
            Assert.True(_client.UploadFile(local, "suelto.txt"), _client.LastError);
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(OnServer("uno/suelto.txt")));
        }

        [Fact]
        public void DownloadFiles_FetchesEachFile_AndNamesMissingOne()
        {
            // Remote files are written straight into Root so the downloads can be compared byte
            // for byte with their sources.
            string a = WriteFile(OnServer("bajada/a.bin"), 5000);
            string b = WriteFile(OnServer("bajada/b.bin"), 7);
            string folder = Path.Combine(_server.Local, "bajada");
            Directory.CreateDirectory(folder);

            string[] files = { "/bajada/a.bin", "/bajada/b.bin" };
            // Each remote file lands in folder under its remote file name.
            Assert.True(_client.DownloadFiles(ref files, folder), _client.LastError);
            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(folder, "a.bin")));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(folder, "b.bin")));

            string[] missing = { "/bajada/c.bin" };
            // A missing remote file fails the call, and it is named in both LastError and
            // LastFile.
            Assert.False(_client.DownloadFiles(ref missing, folder));
            Assert.Contains("/bajada/c.bin", _client.LastError);
            Assert.Equal("/bajada/c.bin", _client.LastFile);
        }

        [Fact]
        public void DownloadFile_WritesLocalFile()
        {
            string remote = WriteFile(OnServer("una/d.bin"), 1234);
            string local = Path.Combine(_server.Local, "d-copia.bin");

            Assert.True(_client.DownloadFile("/una/d.bin", local), _client.LastError);
            Assert.Equal(File.ReadAllBytes(remote), File.ReadAllBytes(local));
            // A failed single download also names the remote path in LastError.
            Assert.False(_client.DownloadFile("/una/falta.bin", local));
            Assert.Contains("/una/falta.bin", _client.LastError);
        }

        [Fact]
        public void ListFiles_GivesNameSizeAndDateOfFilesOnly()
        {
            string file = WriteFile(OnServer("lista/f.txt"), 42);
            // A fixed UTC write time makes the date in the listing predictable.
            File.SetLastWriteTimeUtc(file, new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc));
            Directory.CreateDirectory(OnServer("lista/sub"));

            // Each entry is name|size|date, with the date written as yyyy-MM-dd HH:mm:ss in UTC.
            // The sub folder is left out, so only files are listed.
            Assert.Equal(new[] { "f.txt|42|2026-03-04 05:06:07" }, _client.ListFiles("/lista"));

            // A client that never connected returns null and sets LastError.
            Client idle = new Client();
            Assert.Null(idle.ListFiles("/lista"));
            Assert.NotEqual("", idle.LastError);
        }

        [Fact]
        public void FileOperations_CheckDeleteAndRename()
        {
            WriteFile(OnServer("archivos/viejo.txt"), 3);

            Assert.True(_client.FileExists("/archivos/viejo.txt"));
            Assert.True(_client.RenameFile("/archivos/viejo.txt", "/archivos/nuevo.txt"), _client.LastError);
            Assert.False(File.Exists(OnServer("archivos/viejo.txt")));
            Assert.False(_client.FileExists("/archivos/viejo.txt"));
            // The old name no longer exists after the rename, so renaming it again fails and
            // LastError names it.
            Assert.False(_client.RenameFile("/archivos/viejo.txt", "/archivos/otro.txt"));
            Assert.Contains("/archivos/viejo.txt", _client.LastError);

            Assert.True(_client.DeleteFile("/archivos/nuevo.txt"), _client.LastError);
            Assert.False(File.Exists(OnServer("archivos/nuevo.txt")));
            // Deleting the same file a second time fails, and LastError holds the path.
            Assert.False(_client.DeleteFile("/archivos/nuevo.txt"));
            Assert.Contains("/archivos/nuevo.txt", _client.LastError);
        }

        [Fact]
        public void ChangeDirectory_MovesCurrentDirectory()
        {
            Directory.CreateDirectory(OnServer("cd"));

            Assert.True(_client.ChangeDirectory("/cd"), _client.LastError);
            // The current directory comes back as the absolute server path with no trailing slash.
            Assert.Equal("/cd", _client.GetCurrentDirectory());
            Assert.False(_client.ChangeDirectory("/no-existe"));
            Assert.NotEqual("", _client.LastError);
        }

        [Fact]
        public void Directories_CreateCheckDeleteAndRename()
        {
            Assert.True(_client.CreateDirectory("/carpeta"), _client.LastError);
            Assert.True(Directory.Exists(OnServer("carpeta")));
            Assert.True(_client.DirectoryExists("/carpeta"));

            Assert.True(_client.RenameDirectory("/carpeta", "/renombrada"), _client.LastError);
            Assert.False(Directory.Exists(OnServer("carpeta")));
            Assert.True(Directory.Exists(OnServer("renombrada")));
            // The source folder is gone after the first rename, so a second rename fails and
            // LastError names it.
            Assert.False(_client.RenameDirectory("/carpeta", "/otra"));
            Assert.Contains("/carpeta", _client.LastError);

            Assert.True(_client.DeleteDirectory("/renombrada"), _client.LastError);
            Assert.False(_client.DirectoryExists("/renombrada"));
        }

        [Fact]
        public void DeleteDirectoryRecursive_RemovesFolderWithFiles()
        {
            WriteFile(OnServer("llena/a.txt"), 5);
            WriteFile(OnServer("llena/sub/b.txt"), 5);

            // The folder holds a file and a subfolder with its own file, so the delete must reach
            // below the top level.
            Assert.True(_client.DeleteDirectoryRecursive("/llena"), _client.LastError);
            Assert.False(Directory.Exists(OnServer("llena")));
        }

        [Fact]
        public void FileSizeAndModifiedDate()
        {
            string file = WriteFile(OnServer("datos/x.bin"), 777);
            File.SetLastWriteTimeUtc(file, new DateTime(2025, 12, 31, 23, 59, 58, DateTimeKind.Utc));

            // The size comes back as a long equal to the byte count written.
            Assert.Equal(777L, _client.GetFileSize("/datos/x.bin"));
            // The date uses the same UTC format as ListFiles.
            Assert.Equal("2025-12-31 23:59:58", _client.GetModifiedDate("/datos/x.bin"));
        }

        [Fact]
        public void VerifyFile_ComparesSizes()
        {
            WriteFile(OnServer("verificar/v.bin"), 100);
            string same = WriteFile(Path.Combine(_server.Local, "verificar", "same.bin"), 100);
            string other = WriteFile(Path.Combine(_server.Local, "verificar", "other.bin"), 101);

            // same.bin matches the remote size, and since both files are seeded with 100 their
            // bytes are identical too. other.bin is one byte longer and must fail.
            Assert.True(_client.VerifyFile(same, "/verificar/v.bin"), _client.LastError);
            Assert.False(_client.VerifyFile(other, "/verificar/v.bin"));
            Assert.NotEqual("", _client.LastError);
        }
    }
}
