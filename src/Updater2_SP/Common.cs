/*
 * Static helpers used across the updater: byte-size and file-time formatting, string-array
 * comparison, reading a drive list from a text file under the common application data folder,
 * network reachability and timing checks, version-string normalising and comparison, SHA1 hashing
 * of files and strings, and splitting an install command into path and arguments. Each method
 * works only on its arguments, the registry, the file system or the network; the only shared state
 * is the en-US culture used for lowercasing. Many methods turn failures into an empty string,
 * false or a sentinel value, while DisplayDateTime, GetDownloadDrive, GetFileSHA1HashCode and
 * IsVersionNewer let exceptions reach the caller.
 */
using System ;
using System.Collections ;
using System.Text ;
using System.Security.Cryptography ;
using System.IO ;
using System.Management ;       //WMI
using Microsoft.Win32 ;
using System.Net ;
using System.Threading ;
using System.Globalization ;
using System.Management.Instrumentation ;
using System.Collections.Generic;

namespace Updater2_SP
{
    class Common
    {
        /// <summary>
        /// A fixed en-US culture with user overrides off, so ToLower gives the same result whatever
        /// the machine's regional settings; AlririoHTTP uses it to compare the Content-Encoding
        /// header.
        /// </summary>
        public static CultureInfo stCultureInfo_enUS = new CultureInfo("en-US", false);

        /// <summary>
        /// Thresholds are powers of 1024, and the value is scaled to the largest unit it reaches,
        /// e.g. 1536 gives "1.50 KB" and 500 gives "500.00 Bytes"; the #0.00 format uses the
        /// current culture's decimal separator.
        /// </summary>
        public static String ConvertBytes(double _lBytes)
        {
            double dbytes = 0;
            if (_lBytes >= 1024 * 1024 * 1024.0)
            {
                dbytes = _lBytes / 1024.0 / 1024.0 / 1024.0;
                return dbytes.ToString("#0.00") + " GB";
            }
            else if (_lBytes >= 1024 * 1024.0)
            {
                dbytes = _lBytes / 1024.0 / 1024.0;
                return dbytes.ToString("#0.00") + " MB";
            }
            else if (_lBytes >= 1024.0)
            {
                dbytes = _lBytes / 1024.0;
                return dbytes.ToString("#0.00") + " KB";
            }
            else
            {
                return _lBytes.ToString("#0.00") + " Bytes";
            }
        }

        /// <summary>
        /// Same rules for an unsigned count; the largest threshold, 1073741824, fits in an int
        /// constant and is compared as UInt64.
        /// </summary>
        public static String ConvertBytes(UInt64 _lBytes)
        {
            double dbytes = 0 ;
            if (_lBytes >= 1024 * 1024 * 1024)
            {
                dbytes = _lBytes / 1024.0  / 1024.0  / 1024.0 ;
                return dbytes.ToString("#0.00") + " GB";
            }
            else if (_lBytes >= 1024 * 1024 )
            {
                dbytes = _lBytes / 1024.0 / 1024.0 ;
                return dbytes.ToString("#0.00") + " MB";
            }
            else if (_lBytes >= 1024 )
            {
                dbytes = _lBytes / 1024.0 ;
                return dbytes.ToString("#0.00") + " KB";
            }
            else
            {
                return _lBytes.ToString("#0.00") + " Bytes";
            }
        }

        /// <summary>
        /// Adds the exact count with group separators after the scaled value, e.g. 1536 gives "1.50
        /// KB ( 1,536 bytes)" under en-US formatting.
        /// </summary>
        public static string DisplayBytes(double _lBytes)
        {
            double dbytes = 0;
            if (_lBytes >= 1024 * 1024 * 1024.0)
            {
                dbytes = _lBytes / 1024.0 / 1024.0 / 1024.0;
                return string.Format( "{0} ( {1:N0} bytes)" , dbytes.ToString( "#0.00" ) + " GB" , _lBytes ) ;
            }
            else if (_lBytes >= 1024 * 1024.0)
            {
                dbytes = _lBytes / 1024.0 / 1024.0;
                return string.Format( "{0} ( {1:N0} bytes)" , dbytes.ToString( "#0.00" ) + " MB" , _lBytes );
            }
            else if (_lBytes >= 1024.0)
            {
                dbytes = _lBytes / 1024.0;
                return string.Format( "{0} ( {1:N0} bytes)" , dbytes.ToString( "#0.00" ) + " KB" , _lBytes )  ;
            }
            else
            {
                return string.Format( "{0} ( {1:N0} bytes)" , _lBytes.ToString( "#0.00" ) + " Bytes" , _lBytes )  ;
            }
        }
        public static string DisplayBytes(String sBytes)
        {
            double dbytes = 0 ;
            double size = 0 ;
            try
            {
                size = Convert.ToDouble( sBytes.Replace( "," , string.Empty ) ) ;
            }
            catch (Exception )
            {
                return "";
            }
            if (size >= 1024 * 1024 * 1024.0)
            {
                dbytes = size / 1024.0 / 1024.0 / 1024 ;
                return dbytes.ToString("#0.00") + " GB";
            }
            else if (size >= 1024 * 1024.0)
            {
                dbytes = size / 1024.0 / 1024.0;
                return dbytes.ToString("#0.00") + " MB";
            }
            else if (size >= 1024.0)
            {
                dbytes = size / 1024.0;
                return dbytes.ToString( "#0.00" ) + " KB";
            }
            else
            {
                return size.ToString( "#0.00" ) + " Bytes";
            }
        }

        /// <summary>
        /// The input is a Windows FILETIME count of 100-nanosecond intervals since 1601 UTC,
        /// converted to local time and formatted with the current culture; parse and range errors
        /// are rethrown to the caller.
        /// </summary>
        public static string DisplayDateTime(string sUTCTime )
        {
            string sDateTime = string.Empty ;
            try
            {
                long utcTime = Convert.ToInt64(sUTCTime);
                sDateTime = DateTime.FromFileTimeUtc(utcTime).ToLocalTime().ToString();
            }
            catch (Exception e)
            {
                throw e ;
            }
            return sDateTime ;
        }

        /// <summary>
        /// Arrays of different length are unequal; otherwise only the first ten elements are
        /// compared, so arrays that differ only from index 10 on count as equal. Neither array is
        /// changed despite the ref modifiers.
        /// </summary>
        public static bool SA_Equals( ref string[] com_src , ref string[] com_tgt)
        {
            if(com_src.Length != com_tgt.Length ) return false ;

            for (int i = 0; i < com_src.Length && i < 10; i++)
            {
                if (com_src[i] != com_tgt[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// Linear search using SA_Equals that returns true at the first match and false for an
        /// empty list.
        /// </summary>
        public static bool SAAL_Contains_SA(ref ArrayList SA_AL, ref string[] saCom_tgt)
        {
            for (int i = 0 ; i < SA_AL.Count ; i++ )
            {
                string[] saCom_src = SA_AL[i] as string[] ;
                if (SA_Equals( ref saCom_src, ref saCom_tgt) == true )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every element becomes an empty string; the catch means a null array is left null without
        /// an error.
        /// </summary>
        public static void InitStringArray(ref string[] SA )
        {
            try
            {
                for (int i = 0; i < SA.Length; i++)
                {
                    SA[i] = string.Empty;
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// File_Name =	"DownloadDriver.txt"
        /// Path = CommonApplicationData\\Alririo\Alririo Live Updater ( e.g.   "C:\Documents and Settings\All Users\Application Data\Alririo\Alririo Live Updater"  )
        /// Content =========
        //  c:
        //  f:
        //  
        //===============
        /// </summary>
        /// <returns></returns>
        public static bool CheckDownloadDriver()
        {
            string szPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Alririo\Alririo Live Updater");
            string szFilePath = Path.Combine(szPath, "DownloadDriver.txt");

            if (!File.Exists(szFilePath))
            {
                return false;
            }
            FileStream fsSrc = new FileStream(szFilePath, FileMode.Open, FileAccess.Read);
            StreamReader srSrc = new StreamReader(fsSrc);
            string sLineStr = string.Empty;

            // Returns true as soon as the first line is non-empty, and false for an empty file or
            // an empty first line; the loop body runs at most once, since it always returns.
            while (!string.IsNullOrEmpty(sLineStr = srSrc.ReadLine()))
            {
                srSrc.ReadLine();
                srSrc.Close();
                fsSrc.Close();
                return true;
            }
            srSrc.Close();
            fsSrc.Close();
            return false;
        }

        public static void GetDownloadDrive(ref ArrayList alDriveList)
        {
            // The caller's list is replaced, not appended to, so it is empty when the file is
            // missing; every line is added as read, including empty ones.
            alDriveList = new ArrayList();

            string szPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Alririo\Alririo Live Updater");
            string szFilePath = Path.Combine(szPath, "DownloadDriver.txt");

            if (!File.Exists(szFilePath))
            {
                return;
            }
            FileStream fsSrc = new FileStream(szFilePath, FileMode.Open, FileAccess.Read);
            StreamReader srSrc = new StreamReader(fsSrc);
            string sLineStr = string.Empty;
            try
            {
                while ((sLineStr = srSrc.ReadLine()) != null)
                {
                    alDriveList.Add(sLineStr);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (fsSrc != null)
                {
                    fsSrc.Close();
                    fsSrc = null;
                }
                if (srSrc != null)
                {
                    srSrc.Close();
                    srSrc = null ;
                }
            }
        }

        /// <summary>
        /// A GET to a fixed page with a 6-second timeout; true only when the status description is
        /// exactly "OK", and any exception, timeouts included, gives false.
        /// </summary>
        public static bool CheckNetwork()
        {
            try
            {
                WebRequest webRequest = WebRequest.Create("http://www.vendor.example/public/home.jsp");
                webRequest.Credentials = CredentialCache.DefaultCredentials;  
                webRequest.Timeout = 6000;
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    if (((HttpWebResponse)webResponse).StatusDescription == "OK")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception )
            {
                return false;
            }

        }

        public static bool PingServer(string sIp)
        {
            return true;

        }

        public static string SearchJob(string sJobDir)
        {
            try
            {
                // In .NET search patterns only * and ? are wildcards, so this matches names that
                // start with "ALRIRIO [" and end with "].xml"; none, several matches or an error
                // give an empty string.
                string[] szEntries = Directory.GetFileSystemEntries(sJobDir , "ALRIRIO [*].xml");

                if (szEntries.Length == 1)
                {
                    return szEntries[0];
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }

        }

        public static bool CheckFileExist(string sFilePath, string sSize)
        {

            try
            {
                if (File.Exists(sFilePath))
                {
                    FileInfo fileInfo = new FileInfo(sFilePath);
                    // The expected size may contain thousands commas, e.g. "1,048,576"; a size
                    // that does not parse gives false, not an exception.
                    if (fileInfo.Length == Convert.ToInt64(sSize.Replace(",", string.Empty)))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Each dot-separated part goes through int, which drops leading zeros, e.g. "01.002.30"
        /// gives "1.2.30"; a part that is not an int, such as the empty part in "1..2", gives an
        /// empty string.
        /// </summary>
        public static string FormatVersion(string sStr)
        {

                string[] temp = sStr.Split('.');

                string[] sFormatStr = new string[temp.Length];
                try
                {
                    for (int i = 0; i < temp.Length; i++)
                    {
                        int num = Convert.ToInt32(temp[i]);
                        sFormatStr[i] = num.ToString();
                    }

                    return String.Join(".", sFormatStr);
                }
                catch (Exception)
                {
                    return string.Empty;
                }

        }

        public static string FormatVersion_Driver(string sStr)
        {
            List<string> sl = new List<string>(sStr.Split('.'));

            // AppendTags
            switch (sl.Count)
            {
                case 1:
                    sl.Add("0");
                    sl.Add("0");
                    sl.Add("0");
                    break;

                case 2:
                    sl.Add("0");
                    sl.Add("0");
                    break;

                case 3:
                    sl.Add("0");
                    break;
            }

            string[] temp = sl.ToArray();

            string[] sFormatStr = new string[temp.Length];
            try
            {
                for (int i = 0; i < temp.Length; i++)
                {
                    int num = Convert.ToInt32(temp[i]);
                    sFormatStr[i] = num.ToString();
                }

                return String.Join(".", sFormatStr);
            }
            catch (Exception)
            {
                return string.Empty;
            }

        }


        /// <summary>
        /// Writes the 40 uppercase hex digits of the file's SHA1 into szHashCode and returns true;
        /// it has no false path, and a file that cannot be opened throws to the caller.
        /// </summary>
        public static bool GetFileSHA1HashCode(string szFilename, ref string szHashCode)
        {
            FileStream myFileStream = new FileStream(szFilename, FileMode.Open, FileAccess.Read);

            HashAlgorithm hashA = System.Security.Cryptography.HashAlgorithm.Create("SHA1");
            byte[] hashV = hashA.ComputeHash(myFileStream);

            szHashCode = String.Empty;
            foreach (byte b in hashV)
            {
                szHashCode += string.Format("{0:X2}" ,  b ) ;
            }
            myFileStream.Close();

            return true;
        }

        /// <summary>
        /// Hashes the ASCII bytes of the string, so any non-ASCII character is encoded as '?'
        /// before hashing; returns the raw 20-byte digest that the header builders in AlririoHTTP
        /// cut to five bytes.
        /// </summary>
        public static byte[] GetStringSHA1HashCode(string szInString)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] bytes = encoding.GetBytes(szInString);

            HashAlgorithm hashA = System.Security.Cryptography.HashAlgorithm.Create("SHA1");
            byte[] hashV = hashA.ComputeHash(bytes);

            return hashV;
        }

        /// <summary>
        /// Reads DisplayVersion from the uninstall entry, preferring the WOW6432Node key when it
        /// exists; if neither key exists, the call on the null key throws and the catch gives an
        /// empty string. The result is trimmed and never null.
        /// </summary>
        public static string GetVersionString()
        {
            string regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{EE26E302-876A-48D9-9058-3129E5B99999}";
            string wow6432NodeRegPath = @"SOFTWARE\WOW6432NODE\Microsoft\Windows\CurrentVersion\Uninstall\{EE26E302-876A-48D9-9058-3129E5B99999}";
            string version = string.Empty;
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(wow6432NodeRegPath);
                RegistryKey rk1 = Registry.LocalMachine.OpenSubKey(regPath);
                if (rk != null)
                {
                    version = rk.GetValue("DisplayVersion") as string;
                }
                else
                {
                    version = rk1.GetValue("DisplayVersion") as string;
                }
            }
            catch (Exception)
            {
                version = string.Empty;
            }
            return (version ?? string.Empty).Trim();
        }

        /// <summary>
        /// Splits a command line into the executable path (returned) and its arguments (sCmd). The
        /// split point is just after the last pnputil.exe or pnputil, or else the last dot, and the
        /// path then runs to the first space after it. E.g. "C:\Windows\pnputil.exe -i -a a.inf"
        /// gives "C:\Windows\pnputil.exe" and "-i -a a.inf"; with no space after the split point
        /// the whole input is the path and sCmd stays empty.
        /// </summary>
        public static string SplitFileCmd(string sFullCmd, out string sCmd)
        {
            string sFilePath = string.Empty;
            sCmd = string.Empty;
            int index = 0;
            string sTmpStr = string.Empty;
            string sTmpStr1 = string.Empty;
            if (sFullCmd.ToLower(stCultureInfo_enUS).Contains("pnputil.exe"))
            {
                index = sFullCmd.ToLower(stCultureInfo_enUS).LastIndexOf("pnputil.exe");
                // 11 and 7 are the lengths of "pnputil.exe" and "pnputil", so the cut falls just
                // after the name.
                sTmpStr = sFullCmd.Substring(0, index + 11);
                sTmpStr1 = sFullCmd.Substring(index + 11);

            }
            else if (sFullCmd.ToLower(stCultureInfo_enUS).Contains("pnputil"))
            {
                index = sFullCmd.ToLower(stCultureInfo_enUS).LastIndexOf("pnputil");
                sTmpStr = sFullCmd.Substring(0, index + 7);
                sTmpStr1 = sFullCmd.Substring(index + 7);
            }
            else
            {
                index = sFullCmd.LastIndexOf(".");
                sTmpStr = sFullCmd.Substring(0, index);
                sTmpStr1 = sFullCmd.Substring(index);
            }

            if (sTmpStr1.Contains(" "))
            {
                index = sTmpStr1.IndexOf(" ");
                sFilePath = sTmpStr + sTmpStr1.Substring(0, index);
                sCmd = sTmpStr1.Substring(index + 1); 
            }
            else
            {
                sFilePath = sFullCmd;
            }

            return sFilePath;

        }

        /// <summary>
        /// Returns the seconds taken by a GET to sURL, or 9999.0 when the status description is not
        /// "OK" or the request fails, including after the 10-second timeout; timing starts at
        /// method entry, so creating the request is included.
        /// </summary>
        public static double WebResponseTime(string sURL)
        {
            DateTime dtBegin = DateTime.Now;
            double dResponseTime = 0.0;
            TimeSpan ts;
            try
            {
                WebRequest webRequest = WebRequest.Create(sURL);
                webRequest.Timeout = 10000;
                webRequest.Credentials = CredentialCache.DefaultCredentials;
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    if (((HttpWebResponse)webResponse).StatusDescription == "OK")
                    {
                        ts = DateTime.Now.Subtract(dtBegin);
                        dResponseTime = ts.TotalSeconds;

                    }
                    else
                    {
                        dResponseTime = 9999.0 ;
                    }
                }

            }
            catch (Exception )
            {
                dResponseTime = 9999.0 ;
            }
            return dResponseTime;
        }
        /// <param name="v1">version1</param>
        /// <param name="v2">version2</param>
        /// <returns>if v1 is newer than v2 = TRUE otherwise FALSE</returns>
        public static bool IsVersionNewer(string v1, string v2)
        {
            // Different part counts return false without comparing, so "1.2" against "1.2.0" is
            // false both ways, and equal versions also return false; parts are parsed as long, so
            // "1.10" is newer than "1.9", and a non-numeric part throws FormatException.
            string[] v1Version = v1.Split('.');
            string[] v2Version = v2.Split('.');

            if (v1Version.Length != v2Version.Length)
            {
                return false;
            }

            //compare component by component: each one outweighs all that follow it, whatever its size
            for (int i = 0; i < v1Version.Length; i++)
            {
                long v1Compare = Convert.ToInt64(v1Version[i]);
                long v2Compare = Convert.ToInt64(v2Version[i]);
                if (v1Compare != v2Compare)
                {
                    return v1Compare > v2Compare;
                }
            }
            return false;
        }
    }
}
