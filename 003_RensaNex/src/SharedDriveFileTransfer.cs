/*
 * Writes message content to a file path, optionally inside a network-share session opened with
 * domain credentials, and checks whether such a file already exists. The text overloads encode
 * with ASCII and forward to the byte overloads. The credentialed overloads split the user name
 * into user and domain, open the share for the server, and call the plain write inside that scope.
 */
using System;
using System.IO;
using System.Text;

namespace RensaNex
{
    public class SharedDriveFileTransfer
    {
        /// <param name="pathAndFileName">Full network path to file</param>
        public static bool Send(string pathAndFileName, string text, out string resultString, string server, string username, string password)
        {
            // ASCII turns any non-ASCII character into '?'.
            return Send(pathAndFileName, Encoding.ASCII.GetBytes(text), out resultString, server, username, password);
        }

        /// <param name="pathAndFileName">Full network path to file</param>
        public static bool Send(string pathAndFileName, byte[] bytes, out string resultString, string server, string username, string password)
        {
            string userName = null;
            string domain = null;
            // A user name with no domain part fails here, before anything is written.
            if (!TrySeperateUserNameDomain(username, out userName, out domain))
            {
                resultString = "Unable to seperate username and domain";
                return false;
            }

            // The server is trimmed of backslashes at both ends, so \\srv becomes srv; the share
            // session is disposed after the write.
            using (NetworkShareAccesser.Access(server.Trim('\\'), domain, userName, password))
            {
                return Send(pathAndFileName, bytes, out resultString);
            }
        }

        private static bool TrySeperateUserNameDomain(string usernameDomain, out string userName, out string domain)
        {
            userName = domain = null;
            string[] userNameDomain;

            //try to break the username and domains
            if (usernameDomain.Contains(@"\"))
            {
                userNameDomain = usernameDomain.Split('\\');
                userName = userNameDomain[1];
                domain = userNameDomain[0];
            }

            if (usernameDomain.Contains("@"))
            {
                userNameDomain = usernameDomain.Split('@');
                userName = userNameDomain[0];
                domain = userNameDomain[1];
            }

            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(domain))
                return false;

            return true;
        }

        public static bool Send(string pathAndFileName, string text, out string resultString)
        {
            return Send(pathAndFileName, Encoding.ASCII.GetBytes(text), out resultString);
        }

        public static bool Send(string pathAndFileName, byte[] bytes, out string resultString)
        {
            // Any existing file is overwritten; IO exceptions are not caught here and reach the
            // caller.
            System.IO.File.WriteAllBytes(pathAndFileName, bytes);

            // Once the write returns, success is always reported as OK.
            resultString = @"OK";
            return true;
        }

        public static bool? FileNameExists(string pathAndFileName, string server, string username, string password, out string error)
        {
            error = null;

            try
            {
                // Credentials apply only when both user name and password are given.
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    string userName = null;
                    string domain = null;
                    if (!TrySeperateUserNameDomain(username, out userName, out domain))
                    {
                        error = "Unable to seperate username and domain";
                        // An unsplittable user name returns false, not null, so the caller treats
                        // the name as free, though error is still set.
                        return false;
                    }

                    using (NetworkShareAccesser.Access(server.Trim('\\'), domain, userName, password))
                    {
                        return File.Exists(pathAndFileName);
                    }
                }
                else
                    return File.Exists(pathAndFileName);
            }
            catch (Exception ex)
            {
                if (ex.InnerException == null)
                {
                    error = string.Format("Exception thrown in SharedDriveFileTransfer.FileNameExists\r\nMessage:{0}\r\n{1}", ex.Message, ex.StackTrace);
                }
                else
                {
                    error = string.Format("Exception thrown in SharedDriveFileTransfer.FileNameExists\r\nMessage:{0}\r\n{1}\r\nInner Exception Message:{2}\r\n{3}", ex.Message, ex.StackTrace, ex.InnerException.Message, ex.InnerException.StackTrace);
                }
                // Null marks a failed check, distinct from a definite false.
                return null;
            }
        }
    }
}
