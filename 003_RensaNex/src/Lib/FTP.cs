/*
 * Uploads bytes to, or checks for a file on, a remote server over FTP, FTPS or SFTP. When method
 * is "sftp" in any case, the code uses SSH.NET's SftpClient; any other value uses FtpWebRequest,
 * with SSL turned on only for "ftps". Failures do not throw: the upload returns false, the
 * existence check returns null, and both return the server's or the exception's message through
 * the error out parameter.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Renci.SshNet;

namespace Lib
{
    /// <summary>
    /// Uploads by FTP ("ftp", "stupidftp"), FTPS ("ftps") or SFTP ("sftp"). fileName is the path
    /// under the login folder; a null port means the protocol's default.
    /// </summary>
    public static class FTP
    {
        public static bool FtpUpload(string method, string server, int? port, string userName, string password, string fileName, string text, out string error)
        {
            // A null text uploads an empty file. Encoding.ASCII turns each non-ASCII character
            // into "?", so "é" arrives as a single "?".
            return FtpUpload(method, server, port, userName, password, fileName, Encoding.ASCII.GetBytes(text ?? ""), out error);
        }

        public static bool FtpUpload(string method, string server, int? port, string userName, string password, string fileName, byte[] bytes, out string error)
        {
            try
            {
                if (IsSftp(method))
                {
                    // Port 22 is used when no port is given.
                    using (var client = new SftpClient(server, port ?? 22, userName, password))
                    {
                        client.Connect();
                        client.UploadFile(new MemoryStream(bytes), fileName);
                        // Over SFTP, success reports the fixed text "OK" instead of a server
                        // status.
                        error = "OK";
                        return true;
                    }
                }

                var request = Request(method, server, port, userName, password, fileName, WebRequestMethods.Ftp.UploadFile);
                // ContentLength must be set before the request stream is opened.
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = (FtpWebResponse)request.GetResponse())
                {
                    // On success, error holds the FTP server's status line.
                    error = response.StatusDescription;
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Whether fileName exists on the server; null, with the reason, when that can't be told.
        /// </summary>
        public static bool? FileNameExists(string method, string server, int? port, string userName, string password, string fileName, out string error)
        {
            error = null;
            try
            {
                if (IsSftp(method))
                {
                    using (var client = new SftpClient(server, port ?? 22, userName, password))
                    {
                        client.Connect();
                        return client.Exists(fileName);
                    }
                }

                // A successful SIZE request means the file exists.
                using (Request(method, server, port, userName, password, fileName, WebRequestMethods.Ftp.GetFileSize).GetResponse())
                {
                    return true;
                }
            }
            catch (WebException ex) when ((ex.Response as FtpWebResponse)?.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a login or network error, leaves the answer unknown.
                error = ex.Message;
                return null;
            }
        }

        private static bool IsSftp(string method)
        {
            return string.Equals(method, "sftp", StringComparison.OrdinalIgnoreCase);
        }

        private static FtpWebRequest Request(string method, string server, int? port, string userName, string password, string fileName, string ftpMethod)
        {
            var request = (FtpWebRequest)WebRequest.Create($"ftp://{server}:{port ?? 21}/{fileName}");
            request.Method = ftpMethod;
            request.Credentials = new NetworkCredential(userName, password);
            // Only "ftps" turns on SSL, so "ftp", "stupidftp" and any other value go in plain
            // text.
            request.EnableSsl = string.Equals(method, "ftps", StringComparison.OrdinalIgnoreCase);
            return request;
        }
    }
}
