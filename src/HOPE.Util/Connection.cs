/*
 * Client plumbing. HOPEClientConfig and HOPEServerConfig read their settings from sections of an
 * ini file through the shared ReadSection. Proxy turns calls on a service interface into
 * synchronous JSON POSTs to one URL and decodes the reply as the method's return type. HOPEClient
 * holds one Context. Assigning a successful AuthenticationReply fills in its session fields, and
 * GetCtx copies them into a new Context for each patient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using HOPE.Types;

namespace HOPE.Util
{
    public class HOPEClientConfig
    {
        public String UrlRoot;
        public String ServiceToken;

        public HOPEClientConfig(String filename)
        {
            Dictionary<String, String> section = ReadSection(filename, "HOPEClient");
            // A key absent from the section, or a missing file, leaves the field null.
            section.TryGetValue("UrlRoot", out UrlRoot);
            section.TryGetValue("ServiceToken", out ServiceToken);
        }

        // One [section] of an ini file; hope.ini when filename is empty.
        internal static Dictionary<String, String> ReadSection(String filename, String name)
        {
            Dictionary<String, String> values = new Dictionary<String, String>();
            if (String.IsNullOrEmpty(filename))
                filename = "hope.ini";
            // A missing file gives an empty dictionary rather than an error.
            if (!File.Exists(filename))
                return values;
            String section = null;
            // Lines are trimmed first. Lines before any header are skipped, because section is
            // still null.
            foreach (String line in File.ReadAllLines(filename).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                // "[HOPEClient]" sets the current section to "HOPEClient". The comparison with
                // name is case-sensitive.
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if ((section == name) && (equals > 0))
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }

    public class HOPEServerConfig
    {
        public List<String> ServiceTokens;

        public HOPEServerConfig(String filename)
        {
            String tokens;
            if (HOPEClientConfig.ReadSection(filename, "HOPEServer").TryGetValue("ServiceTokens", out tokens))
                ServiceTokens = tokens.Split(',').Select(t => t.Trim()).ToList();
        }
    }

    public class ProxyMgr
    {
        public static String ToUrl(String urlRoot, String serverName)
        {
            return urlRoot + "/" + serverName;
        }
    }

    // POSTs {"method": name, "args": [..]}; the reply is the JSON of the return value, or an error message.
    public class Proxy : DispatchProxy
    {
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions() { IncludeFields = true };

        String url;
        HttpClient http;

        public static T CreateProxy<T>(String url, ICredentials credentials, int timeoutSeconds)
        {
            // The result implements interface T and sends every call to Invoke. It is cast through
            // Object because C# has no direct conversion from T to Proxy.
            T proxy = DispatchProxy.Create<T, Proxy>();
            Proxy p = (Proxy)(Object)proxy;
            p.url = url;
            // Each proxy gets its own HttpClient. The timeout applies to each call, and a call
            // that runs longer throws.
            p.http = new HttpClient(new HttpClientHandler() { Credentials = credentials }) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            return proxy;
        }

        protected override Object Invoke(MethodInfo method, Object[] args)
        {
            // The body has the form {"method":"Ping","args":[...]}. Arguments are object-typed, so
            // each one is written with its runtime type.
            String body = JsonSerializer.Serialize(new { method = method.Name, args = args }, JsonOptions);
            // The call blocks the calling thread until the reply has been read in full.
            using (HttpResponseMessage reply = http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult())
            {
                String text = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!reply.IsSuccessStatusCode)
                    throw new Exception(text);
                // Void methods return null. Otherwise the body is read as the declared return
                // type, so JSON null gives null.
                return (method.ReturnType == typeof(void)) ? null : JsonSerializer.Deserialize(text, method.ReturnType, JsonOptions);
            }
        }
    }

    public class HOPEClient
    {
        ProxyMgr mgr;
        String user;
        LanguageCodes language;
        AuthenticationReply authenticationReply;

        /// <summary>
        /// Shared base context for this client. Account and the AuthenticationReply setter write
        /// into it.
        /// </summary>
        public Context Ctx = new Context();

        public HOPEClient(ProxyMgr mgr, String user, LanguageCodes language)
        {
            this.mgr = mgr;
            this.user = user;
            this.language = language;
        }

        public String Account
        {
            get { return Ctx.account; }
            set { Ctx.account = value; }
        }

        public AuthenticationReply AuthenticationReply
        {
            get { return authenticationReply; }
            set
            {
                authenticationReply = value;
                // A null or failed reply is stored, but any earlier session id and key in Ctx are
                // kept.
                if ((value != null) && (value.status == AuthenticationReply.Status.ok))
                {
                    Ctx.sessionId = value.session.sessionId;
                    Ctx.sessionKey = value.sessionKey;
                }
            }
        }

        public Context GetCtx(Patient patient)
        {
            // Returns a new Context for each call, with subject set to the patient's reference, so
            // the shared Ctx never carries a subject. The patient must not be null.
            return new Context() { account = Ctx.account, sessionId = Ctx.sessionId, sessionKey = Ctx.sessionKey, subject = patient.ToRef<PatientRef>() };
        }
    }
}
