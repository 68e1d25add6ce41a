// Stand-in for the update server that Updater2_SP asks (http://updates.example/ALU2/...), not the real
// server: written from what AlririoHTTP and GetLAndParseXML send and expect. The program reaches it as an
// HTTP proxy (http_proxy=http://127.0.0.1:PORT).
// Usage: UpdateServer.exe PORT PACKAGE_FOLDER VERSION
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace UpdateServer
{
    class Program
    {
        private static void Main(string[] args)
        {
            string packageFolder = args[1];
            byte[] description = Encoding.UTF8.GetBytes(BuildDescription(packageFolder, args[2]));
            string descriptionHash = Hex(SHA1.Create().ComputeHash(description), 20);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Update server stand-in listening on port " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath;
                string alririo = request.Headers["Alririo"] ?? String.Empty;
                string resultCode = "500";
                byte[] body = new byte[0];

                if (!Authentic(request.UserAgent ?? String.Empty, alririo, request.Headers["SN"], request.Headers["RT"]))
                {
                    resultCode = "999";
                }
                else if (path.EndsWith("fpex_sp.xml"))
                {
                    //用戶端已有相同的描述檔
                    if (alririo.Substring(1, 40).Equals(descriptionHash, StringComparison.OrdinalIgnoreCase))
                    {
                        resultCode = "1";
                    }
                    else
                    {
                        resultCode = "0";
                        body = Gzip(description);
                    }
                }
                else if (path.EndsWith("updater2_sp.xml"))
                {
                    resultCode = "0";
                    body = Gzip(BuildPackage(packageFolder, description));
                }

                HttpListenerResponse response = context.Response;
                response.StatusCode = 200;
                response.AddHeader("ALURC", resultCode);
                if (body.Length > 0)
                {
                    response.AddHeader("Content-Encoding", "gzip");
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
                Console.WriteLine(path + " ALURC " + resultCode);
            }
        }

        //User-Agent: <Version>_1<ClientHash><HashCode>, HashCode = first 10 hex digits of SHA1(<Version>_1<ClientHash>*ALU)
        //Alririo: 1<XmlFileHash(40)><RandomCode(7)><ACERICHash>, ACERICHash = first 10 hex digits of SHA1(1<XmlFileHash><RandomCode><SN><RT>)
        private static bool Authentic(string userAgent, string alririo, string sn, string rt)
        {
            if (userAgent.Length <= 10 || alririo.Length != 58 || !alririo.StartsWith("1"))
            {
                return false;
            }
            string userAgentBody = userAgent.Substring(0, userAgent.Length - 10);
            return userAgent.Substring(userAgentBody.Length) == Sha1Prefix(userAgentBody + "*ALU")
                && alririo.Substring(48) == Sha1Prefix(alririo.Substring(0, 48) + sn + rt);
        }

        private static string Sha1Prefix(string text)
        {
            return Hex(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(text)), 5);
        }

        private static string Hex(byte[] bytes, int count)
        {
            return BitConverter.ToString(bytes, 0, count).Replace("-", String.Empty);
        }

        //Pattern: DSA signature of SHA1(RIPEMD160 of each listed file, in Array.Sort order), bytes reversed, base64
        private static string BuildDescription(string packageFolder, string version)
        {
            string[] paths = Directory.GetFiles(packageFolder);
            Array.Sort(paths);
            StringBuilder files = new StringBuilder();
            MemoryStream hashes = new MemoryStream();
            foreach (string path in paths)
            {
                files.Append("<File>" + SecurityElement.Escape(Path.GetFileName(path)) + "</File>");
                byte[] hash = RIPEMD160.Create().ComputeHash(File.ReadAllBytes(path));
                hashes.Write(hash, 0, hash.Length);
            }

            DSACryptoServiceProvider dsa = new DSACryptoServiceProvider();
            dsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signing-key.xml")));
            byte[] signature = dsa.CreateSignature(SHA1.Create().ComputeHash(hashes.ToArray()));
            Array.Reverse(signature);

            return "<FixpackExtension><Superprogram><VERSION>" + SecurityElement.Escape(version) + "</VERSION></Superprogram>"
                + "<Validation><Files>" + files + "</Files><Pattern>" + Convert.ToBase64String(signature) + "</Pattern></Validation></FixpackExtension>";
        }

        //The package folder's files as they are now, plus the description as fpex.xml; every entry rwxr-xr-x
        private static byte[] BuildPackage(string packageFolder, byte[] description)
        {
            MemoryStream zipStream = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                foreach (string path in Directory.GetFiles(packageFolder))
                {
                    AddEntry(zip, Path.GetFileName(path), File.ReadAllBytes(path));
                }
                AddEntry(zip, "fpex.xml", description);
            }
            return zipStream.ToArray();
        }

        private static void AddEntry(ZipArchive zip, string name, byte[] content)
        {
            ZipArchiveEntry entry = zip.CreateEntry(name);
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using (Stream stream = entry.Open())
            {
                stream.Write(content, 0, content.Length);
            }
        }

        private static byte[] Gzip(byte[] content)
        {
            MemoryStream compressed = new MemoryStream();
            using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress, true))
            {
                gzip.Write(content, 0, content.Length);
            }
            return compressed.ToArray();
        }
    }
}
