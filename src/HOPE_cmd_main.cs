using HOPE.Util;
using HOPE.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using BUTIL;
using HOPE.Types;

namespace HOPE_cmd
{
    class HOPE_cmd_main
    {
        static CommandHandler CommandHandler = new CommandHandler();

        static ArgumentDescriptor provider_arg = new ArgumentDescriptor("provider", "The provider to operate on.", false);
        static ArgumentDescriptor careplan_arg = new ArgumentDescriptor("care-plan", "Filename (incl. path) of care plan.", false);
        static ArgumentDescriptor observationData_arg = new ArgumentDescriptor("data-file", "Filename (incl. path) of .tab-file.", false);
        static SwitchDescriptor incremental_switch = new SwitchDescriptor("inc", "Incremental backup");

        static String UrlRoot = null;
        static String ServiceToken = "";
        static IProviderServer ProviderServer = null;
        static ISiteServer SiteServer = null;
        static IActivityServer ActivityServer = null;
        static IRepositoryServer RepositoryServer = null;
        static IPatientRegisterServer PatientRegisterServer = null;

        /// <summary>
        /// Per-provider clients, shared by all commands in this process.
        /// </summary>
        static Dictionary<String, HOPEClient> ServiceClients = new Dictionary<string, HOPEClient>();

        /// <summary>
        /// Resolves the server root and service token only once, on the first call, and creates the
        /// shared ProviderServer and SiteServer proxies. Every command calls this before touching
        /// SiteServer, since those proxies stay null until then. With an empty provider_id the
        /// result is always null; otherwise the provider's logged-in client is returned.
        /// </summary>
        static private HOPEClient TryServiceConnect(String provider_id = "")
        {
            HOPEClient client = null;
            if (UrlRoot == null)
            {
                HOPEClientConfig config = new HOPEClientConfig("");
                UrlRoot = config.UrlRoot;
                if (String.IsNullOrEmpty(UrlRoot))
                    UrlRoot = "https://dev.service.example";
                Console.WriteLine("INFO: Trying to connect to " + UrlRoot + ".");
                ServiceToken = config.ServiceToken;
                // Token precedence: the client config, then the first entry of the server config's
                // token list, then the fixed fallback below.
                if (String.IsNullOrEmpty(ServiceToken))
                {
                    HOPEServerConfig server_config = new HOPEServerConfig("");
                    List<String> tokens = server_config.ServiceTokens;
                    if ((tokens != null) && (tokens.Count > 0))
                        ServiceToken = tokens[0];
                }
                if (String.IsNullOrEmpty(ServiceToken))
                {
                    ServiceToken = "<service-token>";
                }
                if (String.IsNullOrEmpty(ServiceToken))
                {
                    Console.WriteLine("ERROR: Unable to locate ServiceToken. ");
                    Console.WriteLine("Make sure this is defined in hope.ini or that the server accepts this programs predfined value");
                }
                ProviderServer = Proxy.CreateProxy<IProviderServer>(ProxyMgr.ToUrl(UrlRoot, "ProviderServer"), null, 600);
                SiteServer = Proxy.CreateProxy<ISiteServer>(ProxyMgr.ToUrl(UrlRoot, "SiteServer"), null, 600);
            }
            if (!String.IsNullOrEmpty(provider_id))
            {
                // Each provider logs in by token once per process. Later commands, including those
                // typed in the interactive loop, reuse the cached client. Keys use the default
                // ordinal comparer, so provider ids that differ only in case get separate logins.
                if (!ServiceClients.TryGetValue(provider_id, out client))
                {
                    ProxyMgr mgr = new ProxyMgr();
                    client = new HOPEClient(mgr, "", LanguageCodes.en);
                    client.Account = provider_id;
                    client.AuthenticationReply = ProviderServer.LoginByToken(client.Ctx, ServiceToken);
                    ServiceClients[provider_id] = client;
                }
            }
            return client;
        }

        /// <summary>
        /// These helpers build their proxies from UrlRoot. They must run after TryServiceConnect,
        /// and each proxy is created only once per process.
        /// </summary>
        static private void TryInitActivityServer()
        {
            if (ActivityServer == null)
                ActivityServer = Proxy.CreateProxy<IActivityServer>(ProxyMgr.ToUrl(UrlRoot, "ActivityServer"), null, 600);
        }

        static private void TryInitRepositoryServer()
        {
            if (RepositoryServer == null)
                RepositoryServer = Proxy.CreateProxy<IRepositoryServer>(ProxyMgr.ToUrl(UrlRoot, "RepositoryServer"), null, 600);
        }

        static private void TryInitPatientRegisterServer()
        {
            if (PatientRegisterServer == null)
                PatientRegisterServer = Proxy.CreateProxy<IPatientRegisterServer>(ProxyMgr.ToUrl(UrlRoot, "PatientRegisterServer"), null, 600);
        }

        static private void Main(string[] args)
        {
            try
            {
                CommandHandler.AddCommand(new PingCommand());
                CommandHandler.AddCommand(new ProvidersCommand());
                CommandHandler.AddCommand(new StartCommand());
                CommandHandler.AddCommand(new StopCommand());
                CommandHandler.AddCommand(new ReCycleCommand());
                CommandHandler.AddCommand(new BackupCommand());
                CommandHandler.AddCommand(new ImportTemplateCommand());
                CommandHandler.AddCommand(new EnterObservationDataCommand());
                CommandHandler.AddCommand(new HelpCommand("?", "Show help"));

                // These commands are registered but not visible.
                CommandHandler.AddCommand(new SwitchTestCommand(false));
                CommandHandler.AddCommand(new GetTokenCommand(false));

                // Sets up the shared proxies before any command runs. An empty provider id means
                // no login happens here.
                TryServiceConnect(""); // connects to shared services (like ProviderServer)

                Console.WriteLine();
                // When the arguments run no command, help is shown and the interactive prompt
                // takes over.
                bool executed = CommandHandler.Execute(args, null);
                if (!executed)
                {
                    CommandHandler.ShowHelp();
                    CommandHandler.RunCommandLoop("HOPE>", null);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        static SwitchDescriptor x1_switch = new SwitchDescriptor("x", "count", "For test", "10");

        internal class SwitchTestCommand : CommandDescriptor
        {
            public SwitchTestCommand(bool visible)
                : base("x1", "Just for test of switches")
            {
                Arguments.Add(x1_switch);
                Visible = visible;
            }

            public override void Action(string[] commandline)
            {
                bool has = x1_switch.hasSwitch(commandline);
                String s1 = x1_switch.getSwitch(commandline);
                // Shows the different fallbacks: the descriptor's own default "10", an explicit
                // "20", and an integer 30.
                String s2 = x1_switch.getSwitch(commandline, "20");
                int i1 = x1_switch.getSwitchInt(commandline, 30);
                Console.WriteLine(string.Format("has:{0}  s1:{1} s1:{2} i1:{3}",
                    has, s1, s2, i1));
            }
        }

        internal class PingCommand : CommandDescriptor
        {
            public PingCommand()
                : base("ping", "Ping server (independant of provider)")
            {
            }

            public override void Action(string[] commandline)
            {
                TryServiceConnect();
                // Only the second ping is timed, which keeps the cost of the first call out of the
                // reported response time.
                SiteServer.Ping();
                BTimer timer = BTimer.Start;
                String result = SiteServer.Ping();
                timer.stop();
                Console.WriteLine(String.Format("Reply:{0} Response time (ms) : {1}", result, timer.longms()));
            }
        }

        internal class ProvidersCommand : CommandDescriptor
        {
            public ProvidersCommand()
                : base("pro", "Show providers")
            {
            }

            public override void Action(string[] commandline)
            {
                TryServiceConnect();
                CodeSystem providers = SiteServer.GetProviders();
                if ((providers != null) && (providers.concepts != null))
                {
                    foreach (CodeableConcept cc in providers.concepts)
                        Console.WriteLine(cc.coding.code + " (" + cc.text + ")");
                }
            }
        }

        internal class ImportTemplateCommand : CommandDescriptor
        {
            public ImportTemplateCommand() : base("impPlan", "Import activity plan template")
            {
                Arguments.Add(provider_arg);
                Arguments.Add(careplan_arg);
            }
            public override void Action(string[] commandline)
            {
                // Position 0 holds the command name. Missing arguments come back as empty strings.
                String providerID = getSafe(1, commandline, "");
                String filename = getSafe(2, commandline, "");

                var client = TryServiceConnect(providerID);
                TryInitActivityServer();
                ActivityRef[] imported = null;

                if (filename != null)
                {
                    var plan = XMLUtil.ReadXMLFile(filename, typeof(CarePlan)) as CarePlan;
                    if (plan != null)
                    {
                        Activity[] acts = plan.activities;
                        // The plan template is saved first so that its reference can link the
                        // activity templates. A failure at either step leaves imported null and
                        // reports the file as failed.
                        var plan_ref = ActivityServer.SaveCarePlanTemplate(client.Ctx, plan);
                        if (plan_ref != null)
                        {
                            imported = ActivityServer.SaveActivityTemplates(client.Ctx, plan_ref, acts);
                        }
                    }
                }
                if (imported == null)
                    Console.WriteLine("Import failed for file: " + filename);
                else
                    Console.WriteLine("Import completed");
            }
        }

        internal class StartCommand : CommandDescriptor
        {
            public StartCommand()
                : base("start", "Start all services for one provider")
            {
                Arguments.Add(provider_arg);
            }

            public override void Action(string[] commandline)
            {
                String providerID = getSafe(1, commandline, "");
                HOPEClient client = TryServiceConnect(providerID);
                // The provider is selected by the client's context, not by a separate argument.
                SiteServer.Start(client.Ctx);
            }
        }

        internal class StopCommand : CommandDescriptor
        {
            public StopCommand()
                : base("stop", "Stop all services for one provider")
            {
                Arguments.Add(provider_arg);
            }

            public override void Action(string[] commandline)
            {
                String providerID = getSafe(1, commandline, "");
                HOPEClient client = TryServiceConnect(providerID);
                SiteServer.Stop(client.Ctx);
            }
        }

        internal class ReCycleCommand : CommandDescriptor
        {
            public ReCycleCommand()
                : base("recycle", "Restart provider")
            {
                Arguments.Add(provider_arg);
            }

            public override void Action(string[] commandline)
            {
                String providerID = getSafe(1, commandline, "");
                HOPEClient client = TryServiceConnect(providerID);
                SiteServer.ReCycle(client.Ctx);
            }
        }

        internal class BackupCommand : CommandDescriptor
        {
            public BackupCommand()
                : base("backup", "Backup all services for one provider")
            {
                Arguments.Add(provider_arg);
                Arguments.Add(incremental_switch);
            }

            public override void Action(string[] commandline)
            {
                String providerID = getSafe(1, commandline, "");
                // Without the inc switch, a non-incremental backup is requested.
                bool incremental = incremental_switch.hasSwitch(commandline);

                HOPEClient client = TryServiceConnect(providerID);
                SiteServer.BackupProvider(client.Ctx, incremental);
            }
        }

        internal class EnterObservationDataCommand : CommandDescriptor
        {
            public EnterObservationDataCommand()
                : base("obs", "Enter observation data into the repository")
            {
                Arguments.Add(provider_arg);
                Arguments.Add(observationData_arg);
            }

            public override void Action(string[] commandline)
            {
                String providerID = getSafe(1, commandline, "");
                String filename = getSafe(2, commandline, "");

                HOPEClient client = TryServiceConnect(providerID);
                TryInitActivityServer();
                TryInitRepositoryServer();
                TryInitPatientRegisterServer();

                int nSaved = 0;

                if (client != null)
                {
                    if (!String.IsNullOrEmpty(filename))
                    {
                        if (File.Exists(filename))
                        {
                            PropertyMatrix pm = new PropertyMatrix(filename);
                            for (int i = 0; i < pm.rowCount; i++)
                            {
                                // Expected tab-file columns are id, guid, code and effective, plus
                                // the numbered value groups read below.
                                String subject_id = pm["id", i];
                                String observation_guid = pm["guid", i];
                                String observation_code = pm["code", i];
                                String effective = pm["effective", i];
                                DateTime d;
                                // A row is skipped when it has no id, no code, or an effective
                                // date that does not parse. It is also skipped when no patient
                                // matches the id, so nSaved counts only rows that were actually
                                // stored.
                                if ((!String.IsNullOrEmpty(subject_id)) && (!String.IsNullOrEmpty(observation_code)) && (DateUtil.TryParseDate(effective, out d)))
                                {
                                    Patient patient = PatientRegisterServer.LookupByIdentifier(client.Ctx, new Identifier(subject_id, ""));
                                    if (patient != null)
                                    {
                                        Observation obs = null;
                                        // A non-empty guid that matches an observation already in
                                        // the repository adds these values to it. Otherwise a new
                                        // exam observation is built, dated at the effective date.
                                        if (!string.IsNullOrEmpty(observation_guid))
                                            obs = RepositoryServer.LookupObservation(client.GetCtx(patient), new ObservationRef() { guid = observation_guid });
                                        if (obs == null)
                                        {
                                            obs = new Observation()
                                            {
                                                category = ObservationCategory.exam,
                                                guid = observation_guid,
                                                code = new Code(observation_code),
                                                effective = d,
                                                status = Observation.Status.final,
                                                subject = patient.ToRef<PatientRef>(),
                                                values = new ObservationValue[] { },
                                            };
                                        }
                                        ObservationQuantity v = null;
                                        // Each row may carry up to ten value groups, suffixed .0
                                        // to .9. For example, columns code.2, unit.2 and value.2
                                        // make up group 2. The unit may be empty.
                                        for (int jj = 0; jj < 10; jj++)
                                        {
                                            String suffix = "." + jj;
                                            String value_code = pm["code"+suffix, i];
                                            String unit_code = pm["unit" + suffix, i];
                                            Decimal d1;
                                            // A value group is added only when code.N is non-empty
                                            // and value.N parses as a decimal. A bad group is
                                            // skipped and the loop carries on with the next index.
                                            // Parsing follows the current culture, so "1,5" and
                                            // "1.5" may be read differently depending on the
                                            // machine's settings.
                                            if ((!String.IsNullOrEmpty(value_code)) && (Decimal.TryParse(pm["value"+suffix, i], out d1)))
                                            {
                                                v = new ObservationQuantity()
                                                {
                                                    code = new Code(value_code),
                                                    value = new Quantity()
                                                    {
                                                        code = new Code(unit_code),
                                                        value = d1
                                                    }
                                                };
                                                ArrayExtensions.Set<ObservationValue>(ref obs.values, v);
                                            }
                                        }
                                        // Every saved row gets a new single activity started at
                                        // the effective date, and the observation is stored as
                                        // that activity's outcome.
                                        Activity measureWeight = new Activity
                                        {
                                            type = Activity.Type.single,
                                            code = HOPEActivityType.HT_Weight,
                                            start = new Time() { value = d },
                                        };
                                        var actRef = ActivityServer.SaveActivity(client.GetCtx(patient), null, measureWeight);
                                        ActivityServer.SaveOutcome(client.GetCtx(patient), actRef, obs);
                                        nSaved++;
                                        Console.WriteLine(String.Format("Saved for {0} {1} {2}", subject_id, obs.code, obs));
                                    }
                                }
                            }
                        }
                    }
                }
                Console.WriteLine(String.Format("Number of observations saved: {0}", nSaved));
            }
        }
        static ArgumentDescriptor userId_arg = new ArgumentDescriptor("user-id", "The user id (HSA-id or similar).", false);

        internal class GetTokenCommand : CommandDescriptor
        {
            public GetTokenCommand(bool visible)
                : base("token", "Get token for service personnel")
            {
                Arguments.Add(provider_arg);
                Arguments.Add(userId_arg);
                Visible = visible;
            }

            public override void Action(string[] commandline)
            {
                // Called only to make sure UrlRoot and ServiceToken are set. Its client is not
                // used, and the proxies below are created fresh on each run.
                TryServiceConnect();

                String providerID = getSafe(1, commandline, "");
                String userID = getSafe(2, commandline, "");
                Console.WriteLine("Getting token for user:" + userID + " at server:" + UrlRoot + " at provider:" + providerID + ".");
                Context ctx = new Context() { account = providerID };
                var iAuthenticationServer = Proxy.CreateProxy<IAuthenticationServer>(ProxyMgr.ToUrl(UrlRoot, "AuthenticationServer"), null, 600);
                var iOrganizationServer = Proxy.CreateProxy<IOrganizationServer>(ProxyMgr.ToUrl(UrlRoot, "OrganizationServer"), null, 600);
                Console.WriteLine("Attempting service LoginByToken");
                AuthenticationReply r = iAuthenticationServer.LoginByToken(ctx, ServiceToken);
                if (r.status != AuthenticationReply.Status.ok)
                {
                    Console.WriteLine(".. failed");
                    return;
                }
                // The pairing-code calls below run on the session opened by this login. Without
                // the session id and key they would go out with only the account set.
                ctx.sessionId = r.session.sessionId;
                ctx.sessionKey = r.sessionKey;
                Console.WriteLine("Attempting LookupPractitionerByIdentifier " + userID);
                var practitioner = iOrganizationServer.LookupPractitionerByIdentifier(ctx, new Identifier(userID,""));
                if (practitioner != null)
                {
                    Console.WriteLine("Attempting CreatePairingCode");
                    // The pairing code is verified straight away to exchange it for a token. If
                    // any step returns nothing, ".. failed" is printed and the command ends.
                    String pc = iAuthenticationServer.CreatePairingCode(ctx, practitioner.ToRef<PractitionerRef>());
                    if (!String.IsNullOrEmpty(pc))
                    {
                        Console.WriteLine("Attempting VerifyPairingCode");
                        String result_token = iAuthenticationServer.VerifyPairingCode(ctx, pc);
                        if (!String.IsNullOrEmpty(result_token))
                        {
                            Console.WriteLine("Token created successfully");
                            Console.WriteLine(result_token);
                        }
                        else
                            Console.WriteLine(".. failed");
                    }
                    else
                        Console.WriteLine(".. failed");
                }
                else
                    Console.WriteLine(".. failed");
            }
        }
    }
}
