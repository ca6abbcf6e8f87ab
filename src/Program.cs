/*
 * Reads FTP connection settings and a list of local files from the command line and uploads the
 * files to the server's root directory with FluentFTP. Main stores the first seven arguments in
 * the static fields through SetFtpProxy, then passes the rest to UploadManyFiles, which reads only
 * those fields, so the settings must be set first. The exit code is 1 on success, -1 when the
 * upload fails and 0 when too few arguments are given.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;

namespace ConsoleApplication
{
    class Program
    {
        // Variables
        private static string m_sIPAddress = "";
        private static string m_sPort = "";
        private static string m_sUser = "";
        private static string m_sPwd = "";
        private static string m_sSSLCertPath = "";
        private static bool m_bEnableSSL = false;
        private static bool m_bActiveMode = false;

        private static bool IsFtpProxyValid()
        {
            // Settings are valid when IP, user and port are non-empty, and a certificate path is
            // given if SSL is on; an empty password is accepted.
            if(0 < m_sIPAddress.Length && 0 < m_sUser.Length && 0 < m_sPort.Length &&
                ((m_bEnableSSL && 0 < m_sSSLCertPath.Length) || !m_bEnableSSL))
                return true;

            return false;
        }

        private static void SetFtpProxy(string sIP, string sPort, string sUser, string sPwd,
                                        string sActiveMode,
                                        string sEnableSSL, string sCertPath)
        {
            m_sIPAddress = sIP;
            m_sPort = sPort;
            m_sUser = sUser;
            m_sPwd = sPwd;
            // Any non-zero integer turns the flag on; text that is not an integer throws here,
            // outside the try in UploadManyFiles, so the exception leaves Main.
            m_bActiveMode = 0 == int.Parse(sActiveMode) ? false : true;
            m_bEnableSSL = 0 == int.Parse(sEnableSSL) ? false : true;
            // The path is cleared when SSL is off, so the validity check does not depend on it.
            m_sSSLCertPath = m_bEnableSSL ? sCertPath : "";
        }

        private static void OnValidateCertificate(FtpClient control, FtpSslValidationEventArgs e)
        {
            // only accept the certificate when its policy has no error
            e.Accept = SslPolicyErrors.None == e.PolicyErrors;
        }

        private static bool UploadManyFiles(string [] sFilePath)
        {
            try
            {
                if (IsFtpProxyValid())
                {
                    using (FtpClient client = new FtpClient())
                    {
                        client.Host = m_sIPAddress;
                        // A port that is not an integer throws inside the try, so it is reported
                        // as a failed upload.
                        client.Port = int.Parse(m_sPort);
                        client.Credentials = new NetworkCredential(m_sUser, m_sPwd);
                        client.DataConnectionType = m_bActiveMode ? FtpDataConnectionType.AutoActive :
                                                                    FtpDataConnectionType.AutoPassive;
                        // With SSL on, the connection uses explicit TLS 1.2 and an encrypted data
                        // channel, sends the client certificate loaded from the file, and accepts
                        // the server certificate only when OnValidateCertificate finds no policy
                        // errors.
                        if (m_bEnableSSL)
                        {
                            // get cert from file
                            var cert = new X509Certificate2(m_sSSLCertPath);

                            // set security
                            client.EncryptionMode = FtpEncryptionMode.Explicit;
                            client.DataConnectionEncryption = true;
                            client.EnableThreadSafeDataConnections = false;
                            client.SslProtocols = SslProtocols.Tls12;
                            client.ClientCertificates.Add(cert);
                            client.ValidateCertificate += OnValidateCertificate;
                        }

                        client.Connect();
                        // Existing remote files are overwritten, and FtpError.Throw turns a failed
                        // file into an exception that the catch below handles.
                        client.UploadFiles(sFilePath, "/", FtpRemoteExists.Overwrite, true,
                                           FtpVerify.None, FtpError.Throw);
                        client.Dispose();
                    }
                }
                else
                    throw new ArgumentException("Invalid FTP settings");
            }
            catch (Exception e)
            {
                // Any failure prints its message in parentheses and makes the method return false.
                Console.WriteLine("(" + e.Message + ")");

                return false;
            }
            Console.WriteLine("Upload Files Success");
            return true;
        }

        static int Main(string[] args)
        {
            // At least eight arguments are needed; for example, nine arguments give two files,
            // args[7] and args[8].
            if (7 < args.Length)
            {
                // args must contains: IP/PORT/USER/PASSWORD/ACTIVE MODE/ENABLE SSL/CERT PATH/FILES...
                SetFtpProxy(args[0], args[1], args[2], args[3], args[4], args[5], args[6]);
                if (0 < args.Length - 7)
                {
                    // Get file list from args 8th~
                    string[] sFilePath = new string[args.Length - 7];
                    for (var i = 7; i < args.Length; i++)
                    {
                        sFilePath[i - 7] = args[i];
                    }

                    // Upload all files to FTP
                    if (UploadManyFiles(sFilePath))
                    {
                        return 1;
                    }
                    return -1;
                }
            }
            return 0;
        }
    }
}
