/*
 * Fetches a phone model's driver information from a web service as a PhoneInfo. getPhoneInfo
 * builds a query URL from the configured base address, deserializes the XML reply with
 * XmlSerializer, and maps its two failure cases to shared sentinel objects that callers compare by
 * reference. One shared instance comes from GetInstance.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml.Serialization;

namespace AssistantDataProvider
{
    /// <summary>
    /// 苹果驱动包的信息
    /// </summary>
    public class DriverInfo
    {
        /// <summary>
        /// The field names are the XML element names that XmlSerializer matches, so renaming a
        /// field changes which element it reads.
        /// </summary>
        public string DRIVER_RELATIVE_PATH;
        public string DRIVER_MD5_VALUE;
        public string DRIVER_DL_ADDR;
        public string DRIVER_EXE_NAME;
    }

    public class PhoneInfo
    {
        /// <summary>
        /// Compared by reference: NOT_SUPPORTED when the service replies without driverInfo, and
        /// EXCEPTION when the request or the parsing fails; both have a null driverInfo.
        /// </summary>
        public static readonly PhoneInfo NOT_SUPPORTED_PHONEINFO = new PhoneInfo();
        public static readonly PhoneInfo EXCEPTION_PHONEINFO = new PhoneInfo();

        public DriverInfo driverInfo;
    }

    /// <summary>
    /// 网络服务的客户端，服务地址取自调用程序 App.config 的 appSettings["WebServiceUrl"]
    /// </summary>
    public class WebDataProvider
    {
        private static object mLock = new object();
        private static WebDataProvider instance = null;

        private WebDataProvider()
        {
        }

        public static WebDataProvider GetInstance()
        {
            if (WebDataProvider.instance == null)
            {
                lock (WebDataProvider.mLock)
                {
                    if (WebDataProvider.instance == null)
                    {
                        WebDataProvider.instance = new WebDataProvider();
                    }
                }
            }
            return WebDataProvider.instance;
        }

        /// <summary>
        /// 读取机型的驱动信息
        /// </summary>
        public PhoneInfo getPhoneInfo(string phoneId, string modelName)
        {
            try
            {
                // Both values are escaped, so spaces or ampersands in a model name stay inside
                // their own query parameter.
                string url = ConfigurationManager.AppSettings["WebServiceUrl"] + "/phoneinfo?id=" + Uri.EscapeDataString(phoneId)
                             + "&model=" + Uri.EscapeDataString(modelName);
                using (WebClient client = new WebClient())
                {
                    PhoneInfo info = (PhoneInfo)new XmlSerializer(typeof(PhoneInfo)).Deserialize(new StringReader(client.DownloadString(url)));
                    // A reply with no driverInfo element, such as the one for an unknown model, is
                    // reported as not supported.
                    return info.driverInfo == null ? PhoneInfo.NOT_SUPPORTED_PHONEINFO : info;
                }
            }
            catch (Exception e)
            {
                // Network and XML failures alike are logged and returned as EXCEPTION_PHONEINFO,
                // never thrown.
                Logger.Logger.GetLogger(this).Error("读取机型信息出错 modelName = " + modelName, e);
                return PhoneInfo.EXCEPTION_PHONEINFO;
            }
        }
    }
}
