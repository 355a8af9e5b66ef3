/*
 * Sends a byte array to a URL as an HTTP PUT, using credentials picked beforehand by SetVariables.
 * SetVariables must run before Upload, or the request carries no credentials. Upload never throws:
 * it returns the exception message on failure and null on success, so callers test the returned
 * string.
 */
using System;
using System.Net;
using System.IO;

    public class QuickUpload
{
        ICredentials m_credentials;

        public void SetVariables(string sUserName, string sPassword, string sDomain)
        {
            // A domain takes precedence and gives a three-part credential. A user name alone gives
            // a two-part credential. With neither, the process's default credentials are used.
            if (!string.IsNullOrEmpty(sDomain))
                m_credentials = new NetworkCredential(sUserName, sPassword, sDomain);
            else if (!string.IsNullOrEmpty(sUserName))
                m_credentials = new NetworkCredential(sUserName, sPassword);
            else
                m_credentials = CredentialCache.DefaultCredentials;
        }


        public string Upload(string destinationUrl, byte[] bytes)
        {
            try
            {
                 WebRequest webrequest = WebRequest.Create(destinationUrl);
                 webrequest.Credentials = m_credentials;
                 webrequest.Method = "PUT";

                // The bytes are copied in 1024-byte chunks. The loop stops only after a read
                // returns 0, so its last Write always has zero bytes.
                byte[] readbuffer = new byte[1024];
                using (Stream stream = webrequest.GetRequestStream())
                {
                    using (MemoryStream readfile = new MemoryStream(bytes))
                    {
                        int bytesread;
                        do
                        {
                            bytesread = readfile.Read(readbuffer, 0, readbuffer.Length);
                            stream.Write(readbuffer, 0, bytesread);
                        } while ((bytesread > 0));
                    }
                }
                // GetResponse actually sends the request and throws on failure, which the catch
                // turns into the returned message. The response is closed at once because only
                // success matters.
                var response = webrequest.GetResponse();
                response.Close();
            }
            catch (Exception oEx)
            {
                return oEx.Message;
            }

            return null;
        }
    }
