/*
 * Gives service-client classes a way to open WCF channels to the platform server and to build
 * request payloads tagged with the calling class and method. GetSrv uses the URL it is given, or
 * else GetUrl, which reads the shared LocalCache.PlatformConfig. That config must be filled in
 * before the first call that passes no URL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using static RalviRel.Platform.Server.Common.Models;
using RalviRel.Platform.Server.Common;

namespace RalviRel.Platform.IC.Common
{
    public class ICBase
    {
        public string ErrMsg { get; set; }

        public T GetSrv<T>(string strUrl = "") where T : class
        {
            // new Uri throws on a relative or malformed string, so the passed or configured URL
            // must be absolute.
            EndpointAddress ea = new EndpointAddress(new Uri(string.IsNullOrEmpty(strUrl)? GetUrl():strUrl), EndpointIdentity.CreateDnsIdentity("RalviRel"));
            // Size and reader quotas are raised to int.MaxValue so that large replies are not
            // rejected by the default limits.
            ChannelFactory<T> channelFactory = new ChannelFactory<T>(new WSHttpBinding()
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferPoolSize = int.MaxValue,
                ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas()
                {
                    MaxStringContentLength = int.MaxValue,
                    MaxArrayLength = int.MaxValue
                },
                Security = new WSHttpSecurity()
                {
                    Mode = SecurityMode.None
                }
            }, ea);
            System.ServiceModel.Description.ClientCredentials cc = channelFactory.Endpoint.Behaviors.Find<System.ServiceModel.Description.ClientCredentials>();
            channelFactory.Endpoint.Behaviors.Remove(cc);
            return channelFactory.CreateChannel();

        }

        public RalviRel.Platform.Server.Common.Models.DataSend DataSend
        {
            get
            {
                // Frame 0 is this getter and frame 1 is the method that read the property. If
                // method Save in class Foo reads DataSend, ClassName is Foo's full name and
                // MethodName is "Save".
                StackTrace st = new StackTrace(true);
                MethodBase mb = st.GetFrames()[1].GetMethod();
                // Each read builds a new object with an empty Hashtable, so callers fill HashData
                // on their own copy.
                DataSend ds = new DataSend();
                ds.HashData = new Hashtable();
                ds.ClassName = mb.DeclaringType.FullName;
                ds.MethodName = mb.Name;
                return ds;
            }

        }

        /// <summary>
        /// Virtual so that a derived client can point GetSrv at another server by default.
        /// </summary>
        public virtual string GetUrl() {
            return LocalCache.PlatformConfig.PlatformSrvUrl;
        }
    }
}
