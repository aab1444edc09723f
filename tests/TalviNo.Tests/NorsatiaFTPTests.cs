/*
 * Tests NorsatiaFTP.GetFile against the shared fixture server. Each test writes files straight
 * into the server root, downloads them into a temporary save folder and checks the saved bytes, or
 * that no file was left. xUnit builds a new class instance per test, so every test gets its own
 * saveFolder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace TalviNo.Tests
{
    public sealed class NorsatiaFTPTests : IClassFixture<FtpServerFixture>, IDisposable
    {
        private readonly FtpServerFixture ftp;
        private readonly string saveFolder = Directory.CreateTempSubdirectory("save").FullName;
        private readonly NorsatiaFTP norsatiaFTP = new NorsatiaFTP();

        public NorsatiaFTPTests(FtpServerFixture ftp)
        {
            this.ftp = ftp;
        }

        public void Dispose()
        {
            Directory.Delete(saveFolder, true);
        }

        private byte[] PutOnServer(string folder, string fileName)
        {
            byte[] content = new byte[5000];
            // Seeding with the name length makes the content repeatable per name; "VER.txt" seeds
            // 7.
            new Random(fileName.Length).NextBytes(content);
            Directory.CreateDirectory(Path.Combine(ftp.Root, folder));
            File.WriteAllBytes(Path.Combine(ftp.Root, folder, fileName), content);
            return content;
        }

        [Fact]
        public void GetFile_DownloadsTheWholeFileUnderItsOwnName()
        {
            byte[] content = PutOnServer("ZPFT-1800B", "VER.txt");

            // The URL names the server folder and the file name is passed separately.
            Assert.True(norsatiaFTP.GetFile(saveFolder, ftp.Url + "ZPFT-1800B", "VER.txt"));

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(saveFolder, "VER.txt")));
        }

        [Fact]
        public void GetFile_FileTheServerLacks_ReturnsFalseAndLeavesNoFile()
        {
            Assert.False(norsatiaFTP.GetFile(saveFolder, ftp.Url + "ZPFT-1800B", "missing.hex"));

            // A failed download must not leave even an empty file behind.
            Assert.Empty(Directory.GetFiles(saveFolder));
        }

        [Fact]
        public void GetFile_WithSaveName_SavesUnderSaveName()
        {
            byte[] content = PutOnServer("ZPFT-1800BIF12", "fw.hex");

            Assert.True(norsatiaFTP.GetFile(saveFolder, ftp.Url + "ZPFT-1800BIF12", "fw.hex", "saved.hex"));

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(saveFolder, "saved.hex")));
            Assert.False(File.Exists(Path.Combine(saveFolder, "fw.hex")));
        }

        [Fact]
        public async Task GetFile_ServerGoneMidway_ReturnsFalseAndLeavesNoPartialFile()
        {
            string savedFile = Path.Combine(saveFolder, "big.hex");
            // A separate server instance, so killing it leaves the shared fixture running for
            // other tests.
            FtpServerFixture dyingFtp = new FtpServerFixture();
            using (FileStream big = File.Create(Path.Combine(dyingFtp.Root, "big.hex")))
            {
                // SetLength gives a 1 GiB file without writing data, large enough that the
                // transfer is still running when the server is killed.
                big.SetLength(1L << 30);
            }

            Task<bool> download = Task.Run(() => norsatiaFTP.GetFile(saveFolder, dyingFtp.Url, "big.hex"));
            // Waits until the first bytes reach the save file, or the download ends, so the kill
            // lands mid-transfer.
            while (!download.IsCompleted && (!File.Exists(savedFile) || new FileInfo(savedFile).Length == 0))
            {
                await Task.Delay(1);
            }
            dyingFtp.Dispose();

            Assert.False(await download);
            Assert.False(File.Exists(savedFile));
        }
    }
}
