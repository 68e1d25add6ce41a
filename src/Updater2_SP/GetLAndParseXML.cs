/*
 * Wraps the two server exchanges that Program.Main makes. Each method hashes a local file (the
 * saved descriptor, or the package zip) with SHA-1 and puts that hash and the serial number from
 * Config into headers built by AlririoHTTP. It then sends the request and turns the HTTP status
 * and the server's response code into a small integer result. CheckForUpdate also overwrites the
 * saved descriptor with the reply and compares its VERSION with localinfo.LocalFPVersion, so it
 * must run before GetXMLDataPackage for Main's flow to fetch a package.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
namespace Updater2_SP
{
    class GetLAndParseXML
    {
        /// <summary>
        /// Returns 1 when the server's VERSION is above In.LocalFPVersion, 0 when it is equal or
        /// lower, -1 on an error response code or an unreadable reply, -2 on a non-200 HTTP status
        /// and -3 when a header string comes back empty.
        /// </summary>
        public int CheckForUpdate(string URL, localinfo In, Config oConfig)
        {
            string Return_ResponseCode = string.Empty;
            string Return_Context = string.Empty;
            string xmlstring = String.Empty;
            String newXMLString = string.Empty;
            String TempHash = String.Empty;
            int httpReturnCode = 0;



            //利用fpex.xml得到HashCode
            if (File.Exists(In.FPExXMLPath))
            {
                // The SHA-1 of the saved descriptor is written into TempHash by ref and goes into
                // the request header below.
                Common.GetFileSHA1HashCode(In.FPExXMLPath, ref TempHash);
            }
            else
            {
                // Without a saved descriptor, the SHA-1 of an empty string is hashed instead, as
                // two uppercase hex digits per byte; for example, byte 0x0A becomes "0A".
                byte[] emptyHashCode = Common.GetStringSHA1HashCode("");
                foreach (byte b in emptyHashCode)
                    TempHash += String.Format("{0:X2}", b);
            }

            String UserAgentV2 = AlririoHTTP.BuildStr_UserAgent_V2(Common.GetVersionString());
            String AlririoV2 = AlririoHTTP.BuildStr_Alririo_V2(TempHash, oConfig.sSerialNo, "1");
            // An empty header from either builder stops the method before any request is sent.
            if (UserAgentV2 == String.Empty || AlririoV2 == String.Empty)
            {
                return -3;
            }

            // The reply body comes back as the return value, while the server response code and
            // the HTTP status arrive through the out parameters.
            xmlstring = AlririoHTTP.GetPlatformInfo(URL, UserAgentV2, AlririoV2, oConfig.sSerialNo, "1", In.FPExXMLPath, oConfig.FUBDLRString, out Return_ResponseCode, out Return_Context, out httpReturnCode);


            // The transport status is checked first; the response code is examined only for a 200
            // reply.
            if (httpReturnCode != 200)
            {
                //網路有問題，連不到檔案，請使用者再檢查網路
                return -2;
            }

            // Response codes are matched as substrings, and any of 500–504 or 999 returns -1
            // before the saved descriptor is touched.
            if (Return_ResponseCode.Contains("500"))
            {
                return -1;
            }
            else if (Return_ResponseCode.Contains("501"))
            {
                return -1;
            }
            else if (Return_ResponseCode.Contains("502"))
            {
                return -1;
            }
            else if (Return_ResponseCode.Contains("503"))
            {
                return -1;
            }
            else if (Return_ResponseCode.Contains("504"))
            {
                return -1;
            }
            else if (Return_ResponseCode.Contains("999"))
            {
                return -1;
            }
            else
            {
                // The saved descriptor is replaced before the reply is parsed, so a reply whose
                // VERSION cannot be read still stays on disk.
                StreamWriter sw = File.CreateText(In.FPExXMLPath);
                char[] charTrim = new char[1];
                charTrim[0] = '\0';
                // NUL characters are trimmed from both ends so they are neither saved nor passed
                // to LoadXml.
                newXMLString = xmlstring.Trim(charTrim);
                sw.Write(newXMLString);
                sw.Close();

                UInt32 serverfpversion = 0;
                XmlDocument doc;
                try
                {
                    doc = new XmlDocument();
                    doc.LoadXml(newXMLString);
                    // A missing VERSION node, or text that is empty, negative or not numeric,
                    // throws here and is turned into -1.
                    serverfpversion = Convert.ToUInt32(doc.SelectSingleNode(@"/FixpackExtension/Superprogram/VERSION").InnerText);
                }
                catch (Exception)
                {
                    return -1;
                }

                //若伺服器的版本比較高，代表需要更新
                if (In.LocalFPVersion < serverfpversion)
                {
                    return 1;   //代表原始XML跟fpex XML不一樣需要下更新
                }
                else
                {
                    return 0;
                }
            }
        }

        //取得並檢查：Updater XML
        public int GetXMLDataPackage(string URL, localinfo In, Config oConfig)
        {
            // Repeats CheckForUpdate's handshake but keyed on the package zip, and passes
            // In.PackagePath to GetPlatformInfoV2. Returns 0 on success, -1 on an error response
            // code, -2 on a non-200 status and -3 on an empty header.
            string orgSHA1 = String.Empty;
            string Return_ResponseCode = string.Empty;
            string Return_Context = string.Empty;
            string TempHash = String.Empty;
            int httpReturnCode = 0;

            //利用updater2_sp.zip得到HashCode
            if (File.Exists(In.PackagePath))
            {
                // An existing zip is hashed; with no zip present, the SHA-1 of an empty string is
                // used, formatted as uppercase hex.
                Common.GetFileSHA1HashCode(In.PackagePath, ref orgSHA1);
            }
            else
            {
                byte[] emptyHashCode = Common.GetStringSHA1HashCode("");
                foreach (byte b in emptyHashCode)
                    orgSHA1 += String.Format("{0:X2}", b);
            }

            String UserAgentV2 = AlririoHTTP.BuildStr_UserAgent_V2(Common.GetVersionString());
            String AlririoV2 = AlririoHTTP.BuildStr_Alririo_V2(orgSHA1, oConfig.sSerialNo, "1");
            if (UserAgentV2 == String.Empty || AlririoV2 == String.Empty)
            {
                return -3;
            }
            // The return value of GetPlatformInfoV2 is discarded; only the out values decide the
            // result.
            AlririoHTTP.GetPlatformInfoV2(URL, UserAgentV2, AlririoV2, oConfig.sSerialNo, "1", In.PackagePath, oConfig.FUBDLRString, out Return_ResponseCode, out Return_Context, out httpReturnCode);

            if (httpReturnCode != 200)
            {
                //網路有問題，連不到檔案，請使用者再檢查網路
                return -2;
            }

            // The same error codes as CheckForUpdate give -1; nothing is parsed here, so 0 only
            // reports that the exchange passed these checks.
            if (Return_ResponseCode.Contains("500"))
            {
                return -1;
            }
            else if (Return_ResponseCode.Contains("501"))
            {
                return -1;
            }
            else if (Return_ResponseCode.Contains("502"))
            {
                return -1;
            }
            else if (Return_ResponseCode.Contains("503"))
            {
                return -1;
            }
            else if (Return_ResponseCode.Contains("504"))
            {
                return -1;
            }
            else if (Return_ResponseCode.Contains("999"))
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }
    }
}
