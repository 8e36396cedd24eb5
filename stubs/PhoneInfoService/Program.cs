// Stand-in for the vendor's phone-info web service, which can't be had here. Usage: PhoneInfoService.exe PORT
// At start it zips the stand-in installers that lie beside it into the iPhone driver package, in a subfolder for
// each OS version (Win7, Win10 and this machine's platform name, e.g. Unix); then, on
// http://127.0.0.1:PORT/, "phoneinfo?model=iPhone" answers that package's driver info as XML (any other
// model: no driver info, i.e. not supported) and "Resource/iPhoneDriver.zip" serves the package.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;

class Program
{
    const string PackagePath = "/Resource/iPhoneDriver.zip";
    const string MobileDeviceInstaller = "AppleMobileDeviceSupport.exe";
    static byte[] package;
    static string prefix;

    static void Main(string[] args)
    {
        using (MemoryStream zip = new MemoryStream())
        {
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (string os in new[] { "Win7", "Win10", Environment.OSVersion.Platform.ToString() })
                {
                    foreach (string name in new[] { "AppleApplicationSupport.exe", MobileDeviceInstaller })
                    {
                        archive.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), os + "/" + name);
                    }
                }
            }
            package = zip.ToArray();
        }
        prefix = "http://127.0.0.1:" + args[0];
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix + "/");
        listener.Start();
        Console.WriteLine("phone-info stand-in listening on " + prefix);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    static void Answer(HttpListenerContext context)
    {
        try
        {
            HttpListenerResponse response = context.Response;
            string path = context.Request.Url.AbsolutePath;
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
            if (path == "/phoneinfo")
            {
                XElement info = new XElement("PhoneInfo");
                if (context.Request.QueryString["model"] == "iPhone")
                {
                    string md5 = BitConverter.ToString(MD5.Create().ComputeHash(package)).Replace("-", "");
                    info.Add(new XElement("driverInfo",
                        new XElement("DRIVER_RELATIVE_PATH", PackagePath),
                        new XElement("DRIVER_MD5_VALUE", md5),
                        new XElement("DRIVER_DL_ADDR", prefix + PackagePath),
                        new XElement("DRIVER_EXE_NAME", MobileDeviceInstaller)));
                }
                byte[] body = System.Text.Encoding.UTF8.GetBytes(info.ToString());
                response.ContentType = "text/xml";
                response.OutputStream.Write(body, 0, body.Length);
            }
            else if (path == PackagePath)
            {
                // in ten pieces, a tenth of a second apart, so that a client sees the progress
                response.ContentLength64 = package.Length;
                int piece = package.Length / 10 + 1;
                for (int offset = 0; offset < package.Length; offset += piece)
                {
                    response.OutputStream.Write(package, offset, Math.Min(piece, package.Length - offset));
                    response.OutputStream.Flush();
                    Thread.Sleep(100);
                }
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }
}
