/*
 * Downloads a single file over FTP into a local folder, under either its remote name or a chosen
 * save name. Both GetFile overloads stream the response through a 2048-byte buffer into a newly
 * created file. They report success as a bool instead of throwing, and on any failure they call
 * AbortDownload to remove what was written and close the response.
 */
using System.IO;
using System.Net;

namespace TalviNo
{
    public class NorsatiaFTP
    {
        /// <summary>
        /// A call with three arguments binds to this overload, not the one with an optional
        /// SaveName, because C# prefers a candidate that needs no default parameters.
        /// </summary>
        public bool GetFile(string SavePath, string Url, string FileName)
        {
            string partialFile = null;
            Stream ftpStream = null;
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Url + "/" + FileName);
                request.Method = WebRequestMethods.Ftp.DownloadFile;

                ftpStream = ((FtpWebResponse)request.GetResponse()).GetResponseStream();

                byte[] buffer = new byte[2048];
                int count = 0;

                // FileMode.Create overwrites an existing file, and a copy that fails midway removes
                // the partial file.
                using (FileStream file = new FileStream(SavePath + "/" + FileName, FileMode.Create))
                {
                    // Recorded only once the local file exists. If the request itself fails,
                    // partialFile stays null and nothing is deleted.
                    partialFile = file.Name;
                    while ((count = ftpStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, count);
                    }

                    ftpStream.Close();
                }
                return true;
            }
            catch
            {
                // By the time this catch runs, the using block has already disposed the
                // FileStream, so the partial file is closed and can be deleted.
                AbortDownload(ftpStream, partialFile);
                return false;
            }
        }


        /// <summary>
        /// A null or empty SaveName falls back to FileName. For example, SaveName "a.bin" writes
        /// SavePath/a.bin, while null writes SavePath/FileName.
        /// </summary>
        public bool GetFile(string SavePath, string Url, string FileName, string SaveName = null)
        {
            string partialFile = null;
            Stream ftpStream = null;
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Url + "/" + FileName);
                request.Method = WebRequestMethods.Ftp.DownloadFile;

                ftpStream = ((FtpWebResponse)request.GetResponse()).GetResponseStream();

                byte[] buffer = new byte[2048];
                int count = 0;

                using (FileStream file = new FileStream(SavePath + "/" + (string.IsNullOrEmpty(SaveName) ? FileName : SaveName), FileMode.Create))
                {
                    partialFile = file.Name;
                    while ((count = ftpStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, count);
                    }

                    ftpStream.Close();
                }
                return true;
            }
            catch
            {
                AbortDownload(ftpStream, partialFile);
                return false;
            }
        }

        /// <summary>
        /// Removes the partial file and closes the FTP response, which may itself throw.
        /// </summary>
        private static void AbortDownload(Stream ftpStream, string partialFile)
        {
            // Every exception is swallowed here, so cleanup cannot replace the false result with
            // an exception.
            try
            {
                if (partialFile != null)
                {
                    File.Delete(partialFile);
                }
                ftpStream?.Close();
            }
            catch
            {
            }
        }
    }
}
