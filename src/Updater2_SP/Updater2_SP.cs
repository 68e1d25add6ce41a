/*
 * Runs one update pass. It resolves brand-specific paths under the common application data folder,
 * reads the version from any saved descriptor and writes the embedded public key to disk if it is
 * absent, then asks the server through GetLAndParseXML whether a newer version exists. Only when
 * CheckForUpdate returns 1 is the temp folder recreated and the package fetched and unzipped. The
 * batch file must appear in the descriptor's file list, and the listed files must match the
 * descriptor's DSA signature, checked against the embedded key. Failures after the version check
 * delete the saved descriptor, so the next run starts from version 0; success starts the batch
 * file hidden.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections;
using liveupdater_agent.Properties;
using  updater.misc;
using System.Management;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Globalization;
namespace Updater2_SP
{
    /// <summary>
    /// Main
    /// </summary>
    class Program
    {
        /// <summary>
        /// Shared by Main and every helper here; its paths are empty until GetPathInfo runs, so
        /// that call must come first.
        /// </summary>
        private static localinfo In = new localinfo();

        private static string DriverXML = "http://updates.example/ALU2/fpex_sp.xml";
        private static string PackageXML = "http://updates.example/ALU2/updater2_sp.xml";

        /// <summary>
        /// Each failure simply returns without a report; only ApplicationException is caught, and
        /// only around unzipping and verification.
        /// </summary>
        private static void Main(string[] args)
        {
            //有部分值需在其他值判定完後才能被正確取得。故需分多次取得值。                                         
            In.GetPathInfo();

            // Without a saved descriptor LocalFPVersion stays 0, so any server VERSION above 0
            // counts as newer.
            if (File.Exists(In.FPExXMLPath))
            {
                In.GetFPExInfo();
            }
            
            //產生公鑰XML檔
            GenPubkey();

            Config cconfig = new Config();
            // This serial number goes into both request headers through Config.
            cconfig.sSerialNo = "S2BUH020021092F9681601";


            GetLAndParseXML oGetLAndParseXML = new GetLAndParseXML();

            //判斷下載路徑是否存在，若不存在的話，則在該路徑下創新資料夾
            if (!Directory.Exists(In.SPFolder))
            {
                // The folder must exist before CheckForUpdate writes FPExXMLPath inside it,
                // because File.CreateText does not create directories.
                Directory.CreateDirectory(In.SPFolder);
            }

            //取得並檢查：Driver的XML
            int result = oGetLAndParseXML.CheckForUpdate(DriverXML, In, cconfig);

            // Deleting and recreating the temp folder empties it before the package, whose path
            // lies inside it, is fetched.
            if (result == 1)//如果有更新檔，則建置暫存資料夾
            {
                //如果存在暫存資料夾，則先刪除
                if (Directory.Exists(In.SPTmpFolder))
                {
                    Directory.Delete(In.SPTmpFolder, true);
                }

                Directory.CreateDirectory(In.SPTmpFolder);
            }
            else //(result != 1) 代表無更新檔，則直接返回
            {
                // A result of 0 and the negative error codes all end the run here with nothing
                // deleted.
                return;
            }

            //結束擷取Driver的XML，接下來，開始取得XML裡驅動下載清單以後的驅動下載資訊＆下載檔名
            result = oGetLAndParseXML.GetXMLDataPackage(PackageXML, In, cconfig); 

            // Removing the descriptor that CheckForUpdate just saved makes the next run read local
            // version 0 and fetch again.
            if (result != 0)
            {
                //下載失敗時刪除描述檔，下次執行才會重新下載更新檔
                File.Delete(In.FPExXMLPath);
                return;
            }

            //開始解壓縮檔
            try
            {
                // Unzipping fills SPTmpFolder, which is where the file list, the temp fpex.xml and
                // the batch file are all expected.
                UnZipper.UnZipTo(In.PackagePath, In.SPTmpFolder);

                String[] fpbFileList = GetfpbFileList();
                // The checks short-circuit in order. The key file on disk is only tested for
                // existence, because VerifyFolderDSA loads the key from resources.
                if (!File.Exists(In.PublickeyLocalPath) || !ListContainsFile(fpbFileList, In.ExecutableFilePath) || !VerifyFolderDSA(fpbFileList, GetFpbCypher()))
                {
                    // A rejected package loses both its unpacked files and the saved descriptor,
                    // so nothing from it is launched now or reused next run.
                    Directory.Delete(In.SPTmpFolder, true);
                    File.Delete(In.FPExXMLPath);
                    return;
                }                
            }
            catch (ApplicationException)
            {
                File.Delete(In.FPExXMLPath);
                return;
            }

            // The batch file is started only if it is still present after verification.
            if (File.Exists(In.ExecutableFilePath))
            {
                Launch(In.ExecutableFilePath);
            }
        }

        /// <summary>
        /// Reads the base64 signature from the fpex.xml unpacked into the temp folder; any load or
        /// XPath failure returns an empty string instead of throwing.
        /// </summary>
        static private string GetFpbCypher()
        {
            XmlDocument doc = new XmlDocument();
            String cypher = String.Empty;
            try
            {
                doc.Load(In.FPEXTmpXMLPath);
                cypher = doc.SelectSingleNode("/FixpackExtension/Validation/Pattern").InnerText;
                return cypher;
            }
            catch (Exception)
            {
                //讀取XML中的驗證資料時出現錯誤
                return cypher;
            }
        }

        /// <summary>
        /// Writes the embedded key XML to PublickeyLocalPath once, creating MetaDataFolder first.
        /// Errors are swallowed, in which case Main's existence check on the key file rejects the
        /// package.
        /// </summary>
        static private void GenPubkey()
        {
            if (File.Exists(In.PublickeyLocalPath))
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(In.MetaDataFolder);
            }
            catch (Exception) { }

            try
            {
                XmlDocument doc = new System.Xml.XmlDocument();
                // Loading the resource into XmlDocument before saving means it must be well-formed
                // XML, or nothing is written.
                doc.LoadXml(liveupdater_agent.Properties.Resources.pubke);
                doc.Save(In.PublickeyLocalPath);
            }
            catch (Exception) { }
        }

        //取得FPEX.XML包含的所有檔案
        static private String[] GetfpbFileList()
        {
            // Entries come from the saved descriptor at FPExXMLPath, each joined onto SPTmpFolder;
            // for example, "SP_Setup.bat" becomes SPTmpFolder plus "SP_Setup.bat". Any exception
            // leaves the array empty or holding only the entries added so far.
            List<String> FileList = new List<String>();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(In.FPExXMLPath);
                XmlNodeList nodeList = doc.SelectNodes("/FixpackExtension/Validation/Files/File");
                foreach (XmlNode xn in nodeList)
                {
                    FileList.Add(Path.Combine(In.SPTmpFolder, xn.InnerText));
                }
            }
            catch (Exception)  {  }
            return FileList.ToArray();
        }

        /// <summary>
        /// Compares full paths ordinally, ignoring case; a path that cannot be resolved makes the
        /// method return false.
        /// </summary>
        static private Boolean ListContainsFile(String[] files, String path)
        {
            try
            {
                string fullPath = Path.GetFullPath(path);
                foreach (string f in files)
                {
                    if (string.Equals(Path.GetFullPath(f), fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Hashes each listed file except any named exactly "fpex.xml" with RIPEMD-160 and joins
        /// the 20-byte hashes in sorted order. It then takes SHA-1 of the result and checks it as a
        /// DSA signature. For example, three files give 60 bytes, which become one 20-byte digest.
        /// A missing file or bad base64 throws, and the method returns false.
        /// </summary>
        static private Boolean VerifyFolderDSA(String[] includedFiles, String cypher) //cypher:fpex.xml中的加密資料
        {
            try
            {
                // Sorting happens in place on the caller's array, using the default
                // culture-sensitive string order, and the signer must have hashed the files in
                // this same order.
                Array.Sort(includedFiles);
                RIPEMD160 ripemd160 = RIPEMD160.Create();
                ArrayList hashcode = new ArrayList();
                for (int i = 0; i < includedFiles.Length; i++)
                {
                    //fpex.xml本身不作為驗證的一部份
                    if (Path.GetFileName(includedFiles[i]).Equals("fpex.xml"))
                    {
                        continue;
                    }

                    //取得個別檔案的雜湊碼，加到hashcode清單中
                    using (Stream ifs = new FileStream(includedFiles[i], FileMode.Open, FileAccess.Read))
                    {
                        ifs.Position = 0;
                        byte[] hash = ripemd160.ComputeHash(ifs);
                        for (long lo = 0; lo < hash.LongLength; lo++)
                        {
                            hashcode.Add(hash[lo]);
                        }
                    }
                }

                // The ArrayList holds boxed bytes, so it is converted back to a byte array before
                // hashing.
                byte[] totalhash = (byte[])hashcode.ToArray(typeof(byte));
                SHA1 sha1 = SHA1.Create();
                byte[] totalsha1 = sha1.ComputeHash(totalhash);

                int keySize = 1024;
                DSACryptoServiceProvider dsa = new DSACryptoServiceProvider(keySize);
                DSASignatureFormatter DSAFormatter = new DSASignatureFormatter(dsa);
                DSAFormatter.SetHashAlgorithm("SHA1");

                //使用程式內嵌的公鑰，不信任資料夾中可被他人替換的公鑰檔
                dsa.FromXmlString(liveupdater_agent.Properties.Resources.pubke);

                byte[] signbyte = Convert.FromBase64String(cypher);
                // The decoded bytes are reversed before verification, so Pattern must hold the
                // signature in reverse byte order.
                Array.Reverse(signbyte);                
                return dsa.VerifySignature(totalsha1, signbyte);
            }
            catch (Exception)  { }
            return false;
        }

        /// <summary>
        /// Starts the file without the shell and without a window, with its own folder as the
        /// working directory, so relative paths inside it resolve to the temp folder. It does not
        /// wait for the process to exit.
        /// </summary>
        static private void Launch(string ExecuteCMDPath)
        {
            string batargument = String.Empty;

            ProcessStartInfo Launchprocessor = new ProcessStartInfo(ExecuteCMDPath);
            Launchprocessor.WindowStyle = ProcessWindowStyle.Hidden;
            Launchprocessor.WorkingDirectory = Path.GetDirectoryName(ExecuteCMDPath);

            Launchprocessor.Arguments = batargument;
            Launchprocessor.UseShellExecute = false;
            Launchprocessor.CreateNoWindow = true;

            Process.Start(Launchprocessor);            
        }
    }

    /// <summary>
    /// Carries request settings to GetLAndParseXML; Main sets sSerialNo, while FUBDLRString keeps
    /// its empty default here.
    /// </summary>
    class Config
    {
        public String sDriverXML = string.Empty;
        public String sAppDeployInfo = string.Empty;
        public String sFixPackInfo = string.Empty;
        public String sAlririoHttpServer = string.Empty;
        public String sServerInfo = String.Empty;
        public String sAlririoHttpServer_V2 = String.Empty;
        public String sAppDeployXML = String.Empty;
        public String sSystemModel = String.Empty;
        public String sSerialNo = String.Empty;
        public String FUBDLRString = string.Empty;
    }
    
    /// <summary>
    /// Holds the paths and the local version; the paths stay empty until GetPathInfo, and
    /// LocalFPVersion stays 0 until GetFPExInfo reads a descriptor.
    /// </summary>
    class localinfo
    {
        public String PackagePath;//update Package path
        public String SPFolder;
        public String PublickeyLocalPath;
        public String SPTmpFolder;
        public String FPExXMLPath;
        public String FPEXTmpXMLPath;
        public UInt32 LocalFPVersion;
        public String ExecutableFilePath;
        
        public String MetaDataFolder;

        public localinfo()
        {
            PackagePath =String.Empty;

            SPFolder = String.Empty;
            
            PublickeyLocalPath = string.Empty;
            
            SPTmpFolder =String.Empty;

            FPExXMLPath = String.Empty;

            FPEXTmpXMLPath = String.Empty;

            LocalFPVersion =0;

            ExecutableFilePath = String.Empty;

            MetaDataFolder =String.Empty;
        }

        public void GetPathInfo()
        {
            BrandType brand = GetBrand();
            MetaDataFolder = Path.Combine(
                  Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  brand.NameString, @"updater2\");
            // Later paths are built by string concatenation, so they rely on MetaDataFolder and
            // SPTmpFolder ending in a backslash.
            SPFolder = MetaDataFolder + @"Download";
            FPExXMLPath = SPFolder + @"\fpex_sp.xml";
            SPTmpFolder = SPFolder + @"\tmp\";
            PackagePath = SPTmpFolder + @"updater2_sp.zip";
            PublickeyLocalPath = MetaDataFolder + "pubke.xml";
            ExecutableFilePath = SPTmpFolder + "SP_Setup.bat";
            FPEXTmpXMLPath = SPTmpFolder + "fpex.xml";
        }

        public enum BrandEnum
        {
            Alririo, PackardBell, eMachines, Gateway, Founder, NotAlririoGroup
        }

        public class BrandType
        {
            private const string Alririo = "Alririo";
            private const string PackardBell = "Packard Bell";
            private const string eMachines = "eMachines";
            private const string Gateway = "Gateway";
            private const string Founder = "Founder";
            public BrandEnum Brand;
            public BrandType() 
            {
                Brand = BrandEnum.NotAlririoGroup;
            }
            /// <summary>
            /// Every brand except NotAlririoGroup maps to its display name; NotAlririoGroup falls
            /// through the switch to an empty string.
            /// </summary>
            public string NameString
            {
                get
                {
                    switch (Brand)
                    {
                        case BrandEnum.Alririo:
                            return Alririo;
                        case BrandEnum.eMachines:
                            return eMachines;
                        case BrandEnum.PackardBell:
                            return PackardBell;
                        case BrandEnum.Founder:
                            return Founder;
                        case BrandEnum.Gateway:
                            return Gateway;
                    }
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// 取得本機的品牌
        /// </summary>
        public BrandType GetBrand()
        {
            // Tries the registry value in the default view, then the 32-bit view, then the 64-bit
            // view. WMI is consulted only if the brand is still unresolved.
            BrandType brand = new BrandType();
            //預設為未知品牌
            brand.Brand = BrandEnum.NotAlririoGroup;

            //先用Registry的方式來判定
            object oBrand = null;
            try
            {
                // A missing key makes OpenSubKey return null, and the resulting exception is
                // caught so the next registry view is tried.
                oBrand = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OEM\Metadata").GetValue("Brand");
            }
            catch (Exception) { oBrand = null; }

            if (oBrand == null)
            {
                try
                {
                    oBrand = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(@"SOFTWARE\OEM\Metadata").GetValue("Brand");
                }
                catch (Exception) { oBrand = null; }
            }

            if (oBrand == null)
            {
                try
                {
                    oBrand = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\OEM\Metadata").GetValue("Brand");
                }
                catch (Exception) { oBrand = null; }
            }

            try
            {
                string strBrand = string.Empty;
                if (oBrand != null)
                {
                    strBrand = oBrand.ToString();
                    System.Globalization.CultureInfo CulX = new System.Globalization.CultureInfo("en-US", false);
                    // The substring tests run in order on the value lowercased with en-US rules,
                    // and the first match wins; for example, "Packard Bell" matches "pack".
                    if (strBrand.ToLower(CulX).Contains("gate"))
                    {
                        brand.Brand = BrandEnum.Gateway;
                    }
                    else if (strBrand.ToLower(CulX).Contains("pack"))
                    {
                        brand.Brand = BrandEnum.PackardBell;
                    }
                    else if (strBrand.ToLower(CulX).Contains("emac"))
                    {
                        brand.Brand = BrandEnum.eMachines;
                    }
                    else if (strBrand.ToLower(CulX).Contains("founder"))
                    {
                        brand.Brand = BrandEnum.Founder;
                    }
                    else if (strBrand.ToLower(CulX).Contains("ace"))
                    {
                        brand.Brand = BrandEnum.Alririo;
                    }
                    else
                    {
                        brand.Brand = BrandEnum.NotAlririoGroup;
                    }
                }
            }
            catch (Exception) { }

            //如果Registry無法判定品牌, 再用Bios Vendor來判定
            if (brand.Brand == BrandEnum.NotAlririoGroup)
            {
                try
                {
                    // When several Win32_ComputerSystemProduct instances exist, the Vendor of the
                    // last one is kept.
                    ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct");
                    ManagementObjectCollection moc = mc.GetInstances();

                    ManagementObjectCollection.ManagementObjectEnumerator mocEnumerator = moc.GetEnumerator();
                    string BIOSVender = "";

                    while (mocEnumerator.MoveNext())
                    {
                        ManagementBaseObject InstanceObj = mocEnumerator.Current;
                        BIOSVender = InstanceObj.GetPropertyValue("Vendor").ToString();

                    }
                    if (!BIOSVender.Equals(""))
                    {
                        // Packard Bell is matched only when the vendor starts with "packard",
                        // unlike the other brands, which may match anywhere; for example, "Packard
                        // Bell BV" gives PackardBell.
                        int iPos = BIOSVender.ToLower().IndexOf("packard");
                        if (BIOSVender.ToLower().Contains("alririo"))
                        {
                            brand.Brand = BrandEnum.Alririo;
                        }
                        else if (BIOSVender.ToLower().Contains("gateway"))
                        {
                            brand.Brand = BrandEnum.Gateway;
                        }
                        else if (iPos == 0)
                        {
                            brand.Brand = BrandEnum.PackardBell;
                        }
                        else if (BIOSVender.ToLower().Contains("emachines"))
                        {
                            brand.Brand = BrandEnum.eMachines;
                        }
                        else if (BIOSVender.ToLower().Contains("founder"))
                        {
                            brand.Brand = BrandEnum.Founder;
                        }
                    }
                }
                catch (Exception) { }
            }

            return brand;
        }

        /// <summary>
        /// Any load or parse failure leaves LocalFPVersion at its previous value, which is 0 after
        /// construction.
        /// </summary>
        public void GetFPExInfo()
        {
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(FPExXMLPath);
                LocalFPVersion = Convert.ToUInt32(xmldoc.SelectSingleNode(@"/FixpackExtension/Superprogram/VERSION").InnerText);
            }
            catch
            {
            }
        }
    }
}
