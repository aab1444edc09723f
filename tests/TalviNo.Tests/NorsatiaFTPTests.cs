using System;
using System.IO;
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
            new Random(fileName.Length).NextBytes(content);
            Directory.CreateDirectory(Path.Combine(ftp.Root, folder));
            File.WriteAllBytes(Path.Combine(ftp.Root, folder, fileName), content);
            return content;
        }

        [Fact]
        public void GetFile_DownloadsTheWholeFileUnderItsOwnName()
        {
            byte[] content = PutOnServer("ZPFT-1800B", "VER.txt");

            Assert.True(norsatiaFTP.GetFile(saveFolder, ftp.Url + "ZPFT-1800B", "VER.txt"));

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(saveFolder, "VER.txt")));
        }

        [Fact]
        public void GetFile_FileTheServerLacks_ReturnsFalseAndLeavesNoFile()
        {
            Assert.False(norsatiaFTP.GetFile(saveFolder, ftp.Url + "ZPFT-1800B", "missing.hex"));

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
    }
}
