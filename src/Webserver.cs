using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using Gurock.SmartInspect;

namespace PriviTro
{
    /// <summary>
    /// Serves the Html folder beside the program on port 81 (ERR:00010 sends users to
    /// http://localhost:81/License.html). A .html file is a template that HtmlParser fills, any
    /// other file goes out as it is. GET and POST are answered alike: the pages' buttons post
    /// "?Action=..." to the page itself.
    /// </summary>
    public static class Webserver
    {
        public const int Port = 81;
        private static readonly string HtmlPath = Path.Combine(Application.StartupPath, "Html");
        private static HttpListener Listener;

        public static void Init()
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::Webserver:Init");
            string Prefix = "http://+:" + Port + "/";

            ReserveUrl(Prefix);

            try
            {
                Listener = new HttpListener();
                Listener.Prefixes.Add(Prefix);
                Listener.Start();
                Listener.BeginGetContext(Request, null);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::Webserver:Init:Listening", Prefix);
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::Webserver:Init", ex);
            }

            Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::Webserver:Init");
        }

        public static void Dispose()
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::Webserver:Dispose");

            if (Listener != null)
            {
                Listener.Close();
            }

            Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::Webserver:Dispose");
        }

        /// <summary>
        /// Reserves the URL for everyone with the HTTP Server API, so that the listener may use it.
        /// Without httpapi.dll (outside Windows) the failure is logged and the listener goes on.
        /// </summary>
        private static void ReserveUrl(string Prefix)
        {
            IntPtr ConfigInformation = IntPtr.Zero;

            try
            {
                HTTPAPI_VERSION Version = new HTTPAPI_VERSION { HttpApiMajorVersion = 1, HttpApiMinorVersion = 0 };
                // HTTP_INITIALIZE_CONFIG
                const uint Flags = 2;
                uint Result = NativeMethods.HttpInitialize(Version, Flags, IntPtr.Zero);

                if (Result == 0)
                {
                    HTTP_SERVICE_CONFIG_URLACL_SET UrlAcl = new HTTP_SERVICE_CONFIG_URLACL_SET();
                    UrlAcl.KeyDesc.UrlPrefix = Prefix;
                    UrlAcl.ParamDesc.StringSecurityDescriptor = "D:(A;;GX;;;WD)";

                    ConfigInformation = Marshal.AllocHGlobal(Marshal.SizeOf(UrlAcl));
                    Marshal.StructureToPtr(UrlAcl, ConfigInformation, false);

                    // 183 (ERROR_ALREADY_EXISTS) means an earlier start made the reservation.
                    Result = NativeMethods.HttpSetServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, ConfigInformation, Marshal.SizeOf(UrlAcl), IntPtr.Zero);

                    NativeMethods.HttpTerminate(Flags, IntPtr.Zero);
                }

                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::Webserver:ReserveUrl:Result", Result.ToString());
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::Webserver:ReserveUrl", ex);
            }
            finally
            {
                if (ConfigInformation != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(ConfigInformation, typeof(HTTP_SERVICE_CONFIG_URLACL_SET));
                    Marshal.FreeHGlobal(ConfigInformation);
                }
            }
        }

        private static void Request(IAsyncResult AsyncResult)
        {
            HttpListenerContext Context;

            try
            {
                Context = Listener.EndGetContext(AsyncResult);
                Listener.BeginGetContext(Request, null);
            }
            catch (Exception ex)
            {
                // Closing the listener ends the last wait with an exception.
                if (Listener.IsListening)
                    Tracing.Webserver.LogException("QueueWebserver::Webserver:Request", ex);
                return;
            }

            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::Webserver:Request");
            Tracing.Webserver.LogString(Level.Message, "QueueWebserver::Webserver:Request:URL", Context.Request.HttpMethod + " " + Context.Request.RawUrl);

            HttpListenerResponse Response = Context.Response;

            try
            {
                string URL = Context.Request.Url.AbsolutePath;
                string FileName = Path.GetFullPath(Path.Combine(HtmlPath, URL == "/" ? "Index.html" : Uri.UnescapeDataString(URL).TrimStart('/')));

                // The remote state check asks for /UserOrGroupState, the template UserOrGroupState.html.
                if (Path.GetExtension(FileName) == string.Empty)
                    FileName += ".html";

                if (!FileName.StartsWith(Path.GetFullPath(HtmlPath) + Path.DirectorySeparatorChar) || !File.Exists(FileName))
                {
                    Tracing.Webserver.LogString(Level.Message, "QueueWebserver::Webserver:Request:File not found", FileName);
                    Response.StatusCode = (int)HttpStatusCode.NotFound;
                    return;
                }

                byte[] Content;

                if (Path.GetExtension(FileName).Equals(".html", StringComparison.OrdinalIgnoreCase))
                {
                    Content = Encoding.UTF8.GetBytes(GetPage(URL, File.ReadAllText(FileName), Context.Request.Url.Query));
                    Response.ContentType = "text/html; charset=utf-8";
                }
                else
                {
                    Content = File.ReadAllBytes(FileName);
                    Response.ContentType = MimeMapping.GetMimeMapping(FileName);
                }

                Response.ContentLength64 = Content.Length;
                Response.OutputStream.Write(Content, 0, Content.Length);
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::Webserver:Request", ex);
                Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                Response.Close();
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::Webserver:Request");
            }
        }

        /// <summary>
        /// Expands the includes, takes the Set values out of the page into the query and lets
        /// HtmlParser run the action and fill the tags. The query keeps its values as they came
        /// (not decoded); ParametersQuery is its own copy without the Set values.
        /// </summary>
        private static string GetPage(string URL, string Page, string RawQuery)
        {
            Dictionary<string, string> Query = new Dictionary<string, string>();

            foreach (string Pair in RawQuery.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int Equal = Pair.IndexOf('=');
                Query[Equal < 0 ? Pair : Pair.Substring(0, Equal)] = Equal < 0 ? string.Empty : Pair.Substring(Equal + 1);
            }

            Dictionary<string, string> ParametersQuery = new Dictionary<string, string>(Query);

            Page = new Regex(Constants.Pattern_Include).Replace(Page, Include => File.ReadAllText(Path.Combine(HtmlPath, Include.Groups["file"].Value)));

            Regex SetPattern = new Regex(Constants.Pattern_Set);

            foreach (Match Set in SetPattern.Matches(Page))
                Query[Set.Groups["key"].Value] = Set.Groups["value"].Value;

            Page = SetPattern.Replace(Page, string.Empty);

            MatchCollection Matches = new Regex(Constants.Pattern_General).Matches(Page);

            return new HtmlParser().GetPage(URL, Page, Matches, ref Query, ref ParametersQuery);
        }
    }
}
