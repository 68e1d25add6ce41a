/*
 * Builds the check-digit User-Agent and Alririo header strings for update-server requests, and
 * sends the GET that returns either an XML string (GetPlatformInfo) or a package file written to
 * disk (GetPlatformInfoV2). Both request methods send the serial number and request type as
 * headers. They then branch on the server's ALURC response header, not only on the HTTP status.
 * They share the static HttpWResponse field as a busy marker: a call that finds it non-null closes
 * it, reports a connection failure and returns without sending, and the normal return paths close
 * it and set it back to null. Gzip bodies are inflated through ReadAllBytesFromStream into a
 * buffer sized from the gzip trailer.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Updater2_SP
{
    class AlririoHTTP
    {
        /// <summary>
        /// Chunk size for each Read in ReadAllBytesFromStream, and also the spare bytes added to
        /// the gzip output buffer beyond the size taken from the trailer.
        /// </summary>
        private const int buffer_size = 100 ;

        public const string szClientVersion = "1" ;
        /// <summary>
        /// Holds the response of the request in progress and is null between calls; GetPlatformInfo
        /// and GetPlatformInfoV2 treat a non-null value on entry as a failed connection, so their
        /// calls must not overlap.
        /// </summary>
        public static HttpWebResponse HttpWResponse;

        public AlririoHTTP()
        {
        }

        /// <summary>
        /// A version that does not start with ALU is replaced by the default below. The result is
        /// the version, "_1", an 8-hex-digit random client hash and a 10-hex-digit SHA1 check, so
        /// for "ALU_2.00.3007" it is 13 + 2 + 8 + 10 = 33 characters long.
        /// </summary>
        public static string BuildStr_UserAgent_V2(string _szCurrentVersion)
        {
            // format : "<Version>_1<ClientHash><HashCode>"
            //          <HashCode> = first 10 hex digits of SHA1(<Version>_1<ClientHash>*ALU)

            if (!_szCurrentVersion.StartsWith("ALU"))
            {
                _szCurrentVersion = "ALU_2.00.3007";
            }
            // ClientHash
            // 4 Hex n1 + 4 Hex n2 ; n1, n2 : random 16 bits number

            Random rand = new Random();

            // rand.Next(iLimit) returns 0 through 0xFFFE, and the X4 format pads each value to
            // exactly four uppercase hex digits, e.g. 0xA3 becomes "00A3", so the client hash is
            // always 8 characters.
            int iLimit = 0x0000FFFF;
            
            string sClientHashLow = string.Format("{0:X4}", rand.Next(iLimit));
            string sClientHashHigh = string.Format("{0:X4}", rand.Next(iLimit));

            string sClientHash = sClientHashLow + sClientHashHigh;

            // SHA1(<Version>_1<ClientHash>*ALU)
            byte[] bHashCode = Common.GetStringSHA1HashCode(_szCurrentVersion + "_1" + sClientHash + "*ALU");
            // First 10 hex digits of HashCode
            string sHashCode = String.Empty;
            // Five hash bytes at two hex digits each give the 10 check digits; a SHA1 digest has
            // 20 bytes, so indices 0 to 4 always exist.
            for (int i = 0; i < 5; i++)
            {
                sHashCode += string.Format("{0:X2}", bHashCode[i]);
            }

            // The "*ALU" suffix is hashed but not sent, so the string holds in clear only the
            // version, "_1" and the client hash ahead of the check digits.
            string sUserAgent = _szCurrentVersion + "_1" + sClientHash + sHashCode ;

            return sUserAgent;
        }


        /// <summary>
        /// The serial number and request type are hashed into the check digits but never appear in
        /// the result, so the same file hash and random code give different checks for different SN
        /// or RT values.
        /// </summary>
        public static string BuildStr_Alririo_V2(string _szXmlFileHash , string _szSN, string _szRT)
        {
            // format : "1<XmlFileHash><RandomCode(7)><ACERICHash>"
            //          <ACERICHash> = first 10 hex digits of SHA1(1<XmlFileHash><RandomCode(7)><SN><RT>)

            string sACERIC = string.Empty;

            Random rand = new Random();

            int iLimit = 0x0000FFFF;

            string sRandomCodeHigh = string.Format("{0:X4}", rand.Next(iLimit));
            string sRandomCodeLow = string.Format("{0:X4}", rand.Next(iLimit));

            string sRandomCode = sRandomCodeHigh + sRandomCodeLow;
    
            // Dropping the first of the eight hex digits leaves the seven-digit random code, e.g.
            // "0A3F12BC" becomes "A3F12BC".
            string sHexRandomCode = sRandomCode.Substring(1);


            // The hash input order is "1", file hash, random code, SN, RT; changing the order or
            // the encoding changes every check value.
            byte[] bACERIC = Common.GetStringSHA1HashCode("1" + _szXmlFileHash + sHexRandomCode + _szSN + _szRT);
            string sACERICHex = string.Empty;
            for (int i = 0; i < 5; i++)
            {
                sACERICHex += string.Format("{0:X2}", bACERIC[i]);
            }
            sACERIC = "1" + _szXmlFileHash + sHexRandomCode + sACERICHex;

            return sACERIC;
        }

        /// <summary>
        /// Returns the response body as a string, or an empty string on failure with the reason in
        /// _szErrMsg; HttpReturnCode stays 0 unless a response arrived. When ALURC is 1 the body is
        /// ignored and the XML is read from _szLocalXmlInfoPath instead, and for ALURC values other
        /// than 0, 1 and 2 the header value itself becomes _szErrMsg.
        /// </summary>
        public static string GetPlatformInfo(string _szUrl, string _szUserAgent, string _szAlririo, string _szSN, string _szReqType, string _szLocalXmlInfoPath ,string _FUBDLR , out string _szErrMsg,  out string _szReSeq, out int HttpReturnCode)
        {
            // Create a HTTPWebrequest object to the desired URL.
            // HTTP
            string sQueryString = string.Empty;
            // The SN query parameter is added only for request type "1" and only when the URL has
            // no "?" yet; the same serial number is also sent as a header below.
            if (_szReqType != null && _szUrl.Contains("?") == false)
            {
                if (_szReqType == "1")
                {
                    sQueryString = "?SN=" + _szSN;
                }
            }

            Uri myUri;
            if (sQueryString != string.Empty)
            {
                myUri = new Uri(_szUrl + sQueryString);
            }
            else
            {
                myUri = new Uri(_szUrl);
            }

            HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(myUri);

            string szXmlStr = string.Empty;

            _szErrMsg = string.Empty;
            _szReSeq = string.Empty;

            myHttpWebRequest.UserAgent = _szUserAgent;
            myHttpWebRequest.Headers.Set("Alririo", _szAlririo);

            myHttpWebRequest.Headers.Set("SN", _szSN);
            myHttpWebRequest.Headers.Set("RT", _szReqType);

            try
            {
                // The FUBDLR header is sent only for a non-empty value; any exception while
                // setting it is swallowed and the request goes out without it.
                if(_FUBDLR != string.Empty)
                {
                    myHttpWebRequest.Headers.Set("FUBDLR" , _FUBDLR ) ;
                }
            }
            catch (Exception)
            { }
            myHttpWebRequest.KeepAlive = true;
            myHttpWebRequest.Headers.Set("Pragma", "no-cache");          //Add Header to Disable Proxy Cache
            // The timeout is in milliseconds, so GetResponse gives up after 30 seconds and raises
            // a WebException that is handled below.
            myHttpWebRequest.Timeout = 30000;
            myHttpWebRequest.Method = "GET";

            HttpReturnCode = 0;

            // if myHttpWebResponse is still valid
            if (HttpWResponse != null)
            {
                // A response left from an earlier call is closed and cleared, and this call fails
                // without sending; the next call then finds the field null and can proceed.
                HttpWResponse.Close() ;
                HttpWResponse = null ;
                _szErrMsg = "Fail to connect to server.";
                return szXmlStr;
            }


            // HttpWResponse
            try
            {
                // GetResponse raises WebException for error statuses, so code after this try only
                // sees statuses that did not raise.
                HttpWResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
            }
            catch (System.Net.ProtocolViolationException excp)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                _szErrMsg = excp.Message.ToString() + "\r\n";

                return szXmlStr;
            }
            catch (System.NotSupportedException excp)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                _szErrMsg = excp.Message.ToString() + "\r\n";
                return szXmlStr;
            }
            catch (System.Net.WebException excp)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                // For protocol errors the exception carries the server response, which is closed
                // to free the connection; the status name, such as ProtocolError or Timeout, is
                // appended to the message.
                if (excp.Response != null)
                {
                    excp.Response.Close();
                }
                _szErrMsg = excp.Message.ToString() + "\r\n";
                _szErrMsg += "Status = " + excp.Status.ToString();
                return szXmlStr;
            }

            // Only status 200 with an ALURC header produces content; any other status or a missing
            // ALURC falls through to the cleanup at the end and returns an empty string.
            HttpReturnCode = (int)HttpWResponse.StatusCode;
            if (HttpReturnCode == 200)                              //while Http 200 (URL Request is OK)
            {
                if (HttpWResponse.Headers.Get("ALURC") != null)     //the HttpResponse Return code in the webServer
                {
                    if (HttpWResponse.Headers["ALURC"] == "0" || HttpWResponse.Headers["ALURC"] == "2")
                    {
                        // ContentLength is -1 when the server sends no Content-Length header, so
                        // only an explicit zero length returns here; otherwise the whole stream is
                        // copied and its real length replaces this value.
                        int not_zip_totalbytes = (int)HttpWResponse.ContentLength;
                        if (not_zip_totalbytes == 0)            //get the content of XML string 
                        {
                            HttpWResponse.Close();
                            HttpWResponse = null;
                            return szXmlStr;
                        }

                        Encoding utf8Encoding = System.Text.Encoding.UTF8;                         //UTF8 encoding XML FORMAT


                        Stream httpResponseStream = HttpWResponse.GetResponseStream();

                        MemoryStream not_zip_myResponseStream = new MemoryStream();
                        httpResponseStream.CopyTo(not_zip_myResponseStream);                       //copy the HttpWebResponse stream to not_gzip Bytes, also without Content-Length
                        byte[] not_zip_myResponseBufferBytes = not_zip_myResponseStream.ToArray();
                        not_zip_totalbytes = not_zip_myResponseBufferBytes.Length;
                        
                        // Content-encoding is gzip?
                        if (HttpWResponse.ContentEncoding.ToLower(Common.stCultureInfo_enUS) == "gzip")
                        {
                            try
                            {
                                MemoryStream compressed_xml_stream = new MemoryStream(not_zip_myResponseBufferBytes);
                                GZipStream gzip_xml = new GZipStream(compressed_xml_stream, CompressionMode.Decompress);
                                // The last four bytes of a gzip stream hold the uncompressed size
                                // modulo 2^32, little-endian; e.g. trailer bytes 10 27 00 00 (hex)
                                // give 0x2710 = 10000, so a 10100-byte buffer is allocated. A body
                                // shorter than four bytes gives a negative index, which the catch
                                // below reports.
                                UInt32 zip_totalbytes = (UInt32)not_zip_myResponseBufferBytes[not_zip_totalbytes - 4] + (UInt32)not_zip_myResponseBufferBytes[not_zip_totalbytes - 3] * 256 + (UInt32)not_zip_myResponseBufferBytes[not_zip_totalbytes - 2] * 65536 + (UInt32)not_zip_myResponseBufferBytes[not_zip_totalbytes - 1] * 16777216;
                                byte[] zip_myResponseBufferBytes = new byte[zip_totalbytes + buffer_size];
                                // The returned count is the number of inflated bytes; the spare
                                // tail of the buffer is kept out of the string by passing this
                                // count to GetString.
                                int zip_read_bytes = ReadAllBytesFromStream(gzip_xml, zip_myResponseBufferBytes);        //copy the gzip xml
                                gzip_xml.Close();

                                // A UTF-8 byte order mark is detected from its first two bytes
                                // only, and three bytes are then skipped, so the XML string does
                                // not start with U+FEFF.
                                if ((zip_myResponseBufferBytes[0] == 239) && (zip_myResponseBufferBytes[1] == 187))
                                {
                                    // Remove BOM prefix ( BOM(0xEF 0xBB 0xBF) ) 
                                    //                          |239|187| 191(not exist)
                                    int len = zip_read_bytes - 3;
                                    szXmlStr = utf8Encoding.GetString(zip_myResponseBufferBytes, 3, len);
                                }
                                else
                                {
                                    szXmlStr = utf8Encoding.GetString(zip_myResponseBufferBytes, 0, zip_read_bytes);
                                }
                            }
                            catch (Exception excp)
                            {
                                _szErrMsg = excp.Message.ToString() + "\r\n";
                                HttpWResponse.Close();
                                HttpWResponse = null;
                                return szXmlStr;
                            }
                        }
                        else
                        {
                            // Otherwise, just return http message body directly
                            szXmlStr = utf8Encoding.GetString(not_zip_myResponseBufferBytes);
                        }
                    }
                    else if (HttpWResponse.Headers["ALURC"] == "1")
                    {
                        // For ALURC 1 the XML comes from the local file; a missing file or a read
                        // error gives an empty string with no error message.
                        string szFile = _szLocalXmlInfoPath;

                        string szXmlFromFile = string.Empty;

                        if( File.Exists(szFile) == false )
                        {
                            szXmlStr = string.Empty;
                            return szXmlStr;
                        }

                        FileStream fsSrc = null;
                        StreamReader srSrc = null;
                        try
                        {
                            fsSrc = new FileStream(szFile, FileMode.Open, FileAccess.Read);
                            srSrc = new StreamReader(fsSrc);
                            szXmlFromFile = srSrc.ReadToEnd();
                        }
                        catch
                        {
                            szXmlFromFile = string.Empty ;
                        }
                        finally
                        {
                            // Assigning in finally makes the result the file text on success and
                            // empty after a read failure, and both readers are closed either way.
                            szXmlStr = szXmlFromFile;
                            if (srSrc != null)
                            {
                                srSrc.Close();
                            }
                            if (fsSrc != null)
                            {
                                fsSrc.Close();
                            }
                        }
                    }
                    else
                    {
                        // Any other ALURC value is returned as the error text; when it contains
                        // "302" the RSEQ header is copied into _szReSeq for the caller.
                        _szErrMsg = HttpWResponse.Headers["ALURC"].ToString();
                        // reference sequence in the situation of return code 302
                        if ( _szErrMsg.Contains( "302" ) == true )
                        {
                            _szReSeq = HttpWResponse.Headers["RSEQ"].ToString();
                        }
                    }
                }

            }
            // Releasing the response and clearing the shared field here lets the next call through
            // the busy check at the top.
            if (HttpWResponse != null)
            {
                HttpWResponse.Close();
                HttpWResponse = null;
            }
            return szXmlStr;
        }

        /// <summary>
        /// Sends the same request as GetPlatformInfo but writes the body to package_path and
        /// returns 0 or -1. A zero Content-Length returns -1 with an empty message. A non-200
        /// status or a missing ALURC returns 0 without writing a file, and every ALURC value other
        /// than 0 and 2, including 1, is an error here.
        /// </summary>
        public static int GetPlatformInfoV2(string _szUrl, string _szUserAgent, string _szAlririo, string _szSN, string _szReqType, string package_path, string _FUBDLR, out string _szErrMsg,  out string _szReSeq, out int HttpReturnCode)
        {
            // Create a HTTPWebrequest object to the desired URL.
            // HTTP
            string sQueryString = string.Empty;
            // The query string rule is the same as in GetPlatformInfo: SN is added only for
            // request type "1" on a URL without "?".
            if (_szReqType != null && _szUrl.Contains("?") == false)
            {
                if (_szReqType == "1")
                {
                    sQueryString = "?SN=" + _szSN;
                }
            }

            Uri myUri;
            if (sQueryString != string.Empty)
            {
                myUri = new Uri(_szUrl + sQueryString);
            }
            else
            {
                myUri = new Uri(_szUrl);
            }

            HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(myUri);

            _szErrMsg = string.Empty;
            _szReSeq = string.Empty;

            myHttpWebRequest.UserAgent = _szUserAgent;
            myHttpWebRequest.Headers.Set("Alririo", _szAlririo);

            myHttpWebRequest.Headers.Set("SN", _szSN);
            myHttpWebRequest.Headers.Set("RT", _szReqType);

            myHttpWebRequest.KeepAlive = true;
            myHttpWebRequest.Headers.Set("Pragma", "no-cache");          //Add Header to Disable Proxy Cache
            myHttpWebRequest.Timeout = 30000;
            myHttpWebRequest.Method = "GET";

            HttpReturnCode = 0;

            // if myHttpWebResponse is still valid
            if (HttpWResponse != null)
            {
                // Same busy check as GetPlatformInfo: a leftover response is closed and this call
                // fails with -1.
                HttpWResponse.Close() ;
                HttpWResponse = null ;
                _szErrMsg = "Fail to connect to server.";

                return -1;
            }


            // HttpWResponse
            try
            {
                HttpWResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
            }
            catch (System.Net.ProtocolViolationException excp)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                _szErrMsg = excp.Message.ToString() + "\r\n";

                return -1;
            }
            catch (System.NotSupportedException excp)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                _szErrMsg = excp.Message.ToString() + "\r\n";
                return -1;
            }
            catch (System.Net.WebException excp)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                if (excp.Response != null)
                {
                    excp.Response.Close();
                }
                _szErrMsg = excp.Message.ToString() + "\r\n";
                _szErrMsg += "Status = " + excp.Status.ToString();
                return -1;
            }

            // As in GetPlatformInfo, only status 200 with an ALURC header leads to a file being
            // written.
            HttpReturnCode = (int)HttpWResponse.StatusCode;
            if (HttpReturnCode == 200)                              //while Http 200 (URL Request is OK)
            {
                if (HttpWResponse.Headers.Get("ALURC") != null)     //the HttpResponse Return code in the webServer
                {
                    if (HttpWResponse.Headers["ALURC"] == "0" || HttpWResponse.Headers["ALURC"] == "2")
                    {
                        int not_zip_totalbytes = (int)HttpWResponse.ContentLength;
                        if (not_zip_totalbytes == 0)            //get the content of XML string 
                        {
                            HttpWResponse.Close();
                            HttpWResponse = null;
                            return -1;
                        }

                        Stream httpResponseStream = HttpWResponse.GetResponseStream();

                        MemoryStream not_zip_myResponseStream = new MemoryStream();
                        httpResponseStream.CopyTo(not_zip_myResponseStream);                       //copy the HttpWebResponse stream to not_gzip Bytes, also without Content-Length
                        byte[] not_zip_myResponseBufferBytes = not_zip_myResponseStream.ToArray();
                        not_zip_totalbytes = not_zip_myResponseBufferBytes.Length;
                        
                        // Content-encoding is gzip?
                        if (HttpWResponse.ContentEncoding.ToLower(Common.stCultureInfo_enUS) == "gzip")
                        {
                            try
                            {
                                MemoryStream compressed_xml_stream = new MemoryStream(not_zip_myResponseBufferBytes);
                                GZipStream gzip_xml = new GZipStream(compressed_xml_stream, CompressionMode.Decompress);
                                // Uncompressed size read from the gzip trailer, computed the same
                                // way as in GetPlatformInfo.
                                UInt32 zip_totalbytes = (UInt32)not_zip_myResponseBufferBytes[not_zip_totalbytes - 4] + (UInt32)not_zip_myResponseBufferBytes[not_zip_totalbytes - 3] * 256 + (UInt32)not_zip_myResponseBufferBytes[not_zip_totalbytes - 2] * 65536 + (UInt32)not_zip_myResponseBufferBytes[not_zip_totalbytes - 1] * 16777216;
                                byte[] zip_myResponseBufferBytes = new byte[zip_totalbytes + buffer_size];
                                
                                int total_read_bytes = ReadAllBytesFromStream(gzip_xml, zip_myResponseBufferBytes);        //copy the gzip xml
                                gzip_xml.Close();

                                // Write file
                                using (FileStream fsDes = new FileStream(package_path, FileMode.Create, FileAccess.Write))
                                {
                                    // Only the inflated byte count is written, so the spare buffer
                                    // tail never reaches the file; FileMode.Create replaces any
                                    // existing file at package_path.
                                    fsDes.Write(zip_myResponseBufferBytes, 0, total_read_bytes);
                                }
                            }
                            catch (Exception excp)
                            {
                                _szErrMsg = excp.Message.ToString() + "\r\n";

                                HttpWResponse.Close();
                                HttpWResponse = null;
                                return -1;
                            }
                        }
                        else
                        {
                            // Otherwise, just write http message body directly
                            File.WriteAllBytes(package_path, not_zip_myResponseBufferBytes);
                        }
                    }
                    else
                    {
                        // Both the error text and the 302 RSEQ handling match GetPlatformInfo, but
                        // the response is closed here and -1 is returned.
                        _szErrMsg = HttpWResponse.Headers["ALURC"].ToString();
                        // reference sequence in the situation of return code 302
                        if ( _szErrMsg.Contains( "302" ) == true )
                        {
                            _szReSeq = HttpWResponse.Headers["RSEQ"].ToString();
                        }

                        HttpWResponse.Close();
                        HttpWResponse = null;
                        return -1;
                    }
                }

            }
            if (HttpWResponse != null)
            {
                HttpWResponse.Close();
                HttpWResponse = null;
            }
            // Reached also when no file was written, e.g. for a status other than 200, and 0 is
            // still returned.
            return 0;
        }

        /// <summary>
        /// Fills buffer from index 0 in reads of at most buffer_size bytes, stopping when the
        /// buffer is full or Read returns 0. E.g. a 250-byte buffer and a longer stream take reads
        /// of 100, 100 and 50, return 250, and leave the rest of the stream unread.
        /// </summary>
        public static int ReadAllBytesFromStream(Stream stream, byte[] buffer)
        {
            int offset = 0;
            int totalCount = 0;

            while (true)
            {
                // count reaches zero once offset equals buffer.Length, which ends the loop without
                // another Read.
                int count = Math.Min(buffer_size, buffer.Length - offset);
                if (count <= 0) break;
                int bytesRead = stream.Read(buffer, offset, count);
                if (bytesRead == 0) break;
                offset += bytesRead;
                totalCount += bytesRead;
            }
            return totalCount;
        }
    }
}
