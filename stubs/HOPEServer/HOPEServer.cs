// Stand-in for the HOPE servers, which can't be had here: serves the HOPE services over the wire format
// of HOPE.Util.Proxy from a register file, keeping what it is sent in memory. It commands no real machines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using BUTIL;
using HOPE.Interfaces;
using HOPE.Types;
using HOPE.Util;

namespace HOPEServer
{
    public class HOPEService : IProviderServer, ISiteServer, IActivityServer, IRepositoryServer, IPatientRegisterServer, IAuthenticationServer, IOrganizationServer
    {
        public Dictionary<String, String> Providers = new Dictionary<String, String>();
        public Dictionary<String, Patient> Patients = new Dictionary<String, Patient>();
        public Dictionary<String, Practitioner> Practitioners = new Dictionary<String, Practitioner>();
        public Dictionary<String, String> ProviderStates = new Dictionary<String, String>();
        public Dictionary<String, String> Backups = new Dictionary<String, String>();
        public Dictionary<String, CarePlan> CarePlans = new Dictionary<String, CarePlan>();
        public Dictionary<String, Activity> Activities = new Dictionary<String, Activity>();
        public Dictionary<String, Observation> Observations = new Dictionary<String, Observation>();
        public Dictionary<String, String> Outcomes = new Dictionary<String, String>(); // activity guid: observation guid
        Dictionary<String, Context> Sessions = new Dictionary<String, Context>();
        Dictionary<String, String> PairingCodes = new Dictionary<String, String>(); // code: practitioner guid
        List<String> ServiceTokens;

        public HOPEService(String registerFile)
        {
            ServiceTokens = new HOPEServerConfig("").ServiceTokens ?? new List<String>();
            PropertyMatrix register = new PropertyMatrix(registerFile);
            for (int i = 0; i < register.rowCount; i++)
            {
                String type = register["type", i];
                String id = register["id", i];
                if (type == "provider")
                    Providers[id] = register["name", i];
                else if (type == "patient")
                    Patients[id] = new Patient() { guid = NewGuid(), identifier = new Identifier(id, "") };
                else if (type == "practitioner")
                    Practitioners[id] = new Practitioner() { guid = NewGuid(), identifier = new Identifier(id, "") };
            }
        }

        static String NewGuid()
        {
            return Guid.NewGuid().ToString();
        }

        static T Find<T>(Dictionary<String, T> items, String key) where T : class
        {
            T item;
            items.TryGetValue(key ?? "", out item);
            return item;
        }

        String LoggedIn(Context ctx)
        {
            Context session = Find(Sessions, ctx.sessionId);
            if ((session == null) || (session.sessionKey != ctx.sessionKey))
                throw new Exception("Not logged in");
            return session.account;
        }

        void SetState(Context ctx, Dictionary<String, String> states, String state)
        {
            String provider = LoggedIn(ctx);
            states[provider] = state;
            Console.WriteLine("Provider " + provider + ": " + state);
        }

        public AuthenticationReply LoginByToken(Context ctx, String token)
        {
            if (!ServiceTokens.Contains(token) || !Providers.ContainsKey(ctx.account ?? ""))
                return new AuthenticationReply() { status = AuthenticationReply.Status.failed };
            Context session = new Context() { account = ctx.account, sessionId = NewGuid(), sessionKey = NewGuid() };
            Sessions[session.sessionId] = session;
            return new AuthenticationReply() { status = AuthenticationReply.Status.ok, session = new Session() { sessionId = session.sessionId }, sessionKey = session.sessionKey };
        }

        public String Ping()
        {
            return "pong";
        }

        public CodeSystem GetProviders()
        {
            return new CodeSystem() { concepts = Providers.Select(p => new CodeableConcept() { coding = new Code(p.Key), text = p.Value }).ToArray() };
        }

        public void Start(Context ctx)
        {
            SetState(ctx, ProviderStates, "running");
        }

        public void Stop(Context ctx)
        {
            SetState(ctx, ProviderStates, "stopped");
        }

        public void ReCycle(Context ctx)
        {
            Stop(ctx);
            Start(ctx);
        }

        public void BackupProvider(Context ctx, bool incremental)
        {
            SetState(ctx, Backups, incremental ? "incremental backup" : "full backup");
        }

        public Patient LookupByIdentifier(Context ctx, Identifier identifier)
        {
            LoggedIn(ctx);
            return Find(Patients, identifier.value);
        }

        public Practitioner LookupPractitionerByIdentifier(Context ctx, Identifier identifier)
        {
            LoggedIn(ctx);
            return Find(Practitioners, identifier.value);
        }

        public CarePlanRef SaveCarePlanTemplate(Context ctx, CarePlan plan)
        {
            LoggedIn(ctx);
            plan.guid = NewGuid();
            CarePlans[plan.guid] = plan;
            return plan.ToRef<CarePlanRef>();
        }

        public ActivityRef[] SaveActivityTemplates(Context ctx, CarePlanRef plan, Activity[] activities)
        {
            LoggedIn(ctx);
            CarePlan template = Find(CarePlans, plan?.guid);
            if (template == null)
                throw new Exception("Unknown care plan");
            template.activities = activities;
            Console.WriteLine("Care plan " + template.guid + ": " + template.activities.Length + " activities");
            return template.activities.Select(a => SaveActivity(ctx, plan, a)).ToArray();
        }

        public ActivityRef SaveActivity(Context ctx, CarePlanRef plan, Activity activity)
        {
            LoggedIn(ctx);
            activity.guid = NewGuid();
            Activities[activity.guid] = activity;
            return activity.ToRef<ActivityRef>();
        }

        public ObservationRef SaveOutcome(Context ctx, ActivityRef activity, Observation observation)
        {
            LoggedIn(ctx);
            if (String.IsNullOrEmpty(observation.guid))
                observation.guid = NewGuid();
            Observations[observation.guid] = observation;
            Outcomes[activity.guid] = observation.guid;
            Console.WriteLine("Outcome of activity " + activity.guid + ": " + observation);
            return observation.ToRef<ObservationRef>();
        }

        public Observation LookupObservation(Context ctx, ObservationRef observation)
        {
            LoggedIn(ctx);
            return Find(Observations, observation.guid);
        }

        public String CreatePairingCode(Context ctx, PractitionerRef practitioner)
        {
            LoggedIn(ctx);
            String code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
            PairingCodes[code] = practitioner.guid;
            return code;
        }

        public String VerifyPairingCode(Context ctx, String pairingCode)
        {
            LoggedIn(ctx);
            String practitioner = Find(PairingCodes, pairingCode);
            if (practitioner == null)
                return null;
            PairingCodes.Remove(pairingCode);
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        }
    }

    public static class Program
    {
        static void Main(string[] args)
        {
            HOPEClientConfig config = new HOPEClientConfig("");
            Start(config.UrlRoot, args[0]);
            Console.WriteLine("HOPE stand-in service listening on " + config.UrlRoot);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HOPEService Start(String urlRoot, String registerFile)
        {
            HOPEService service = new HOPEService(registerFile);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(urlRoot + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                    Serve(service, listener.GetContext());
            }) { IsBackground = true }.Start();
            return service;
        }

        static void Serve(HOPEService service, HttpListenerContext http)
        {
            String reply;
            try
            {
                String name = http.Request.Url.Segments.Last();
                Type server = typeof(ISiteServer).Assembly.GetType("HOPE.Interfaces.I" + name);
                JsonElement call = JsonDocument.Parse(http.Request.InputStream).RootElement;
                MethodInfo method = server.GetMethod(call.GetProperty("method").GetString());
                Console.WriteLine(name + "." + method.Name);
                ParameterInfo[] parameters = method.GetParameters();
                Object[] args = call.GetProperty("args").EnumerateArray().Select((a, i) => a.Deserialize(parameters[i].ParameterType, Proxy.JsonOptions)).ToArray();
                Object result = method.Invoke(service, args);
                reply = (method.ReturnType == typeof(void)) ? "" : JsonSerializer.Serialize(result, method.ReturnType, Proxy.JsonOptions);
            }
            catch (Exception e)
            {
                http.Response.StatusCode = 500;
                reply = (e is TargetInvocationException) ? e.InnerException.Message : e.Message;
            }
            http.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
            http.Response.Close();
        }
    }
}
