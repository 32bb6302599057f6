/*
 * Service contracts for the HOPE servers, grouped by server: login, site control, storing care
 * plans, activities and outcomes, and lookups of observations, patients and practitioners, plus
 * pairing codes. Every method except Ping and GetProviders takes a Context first, which carries
 * the account, session id, session key and subject.
 */
using System;
using HOPE.Types;

namespace HOPE.Interfaces
{
    public interface IProviderServer
    {
        /// <summary>
        /// Same signature as IAuthenticationServer.LoginByToken, so one public method of a class
        /// implementing both interfaces serves both.
        /// </summary>
        AuthenticationReply LoginByToken(Context ctx, String token);
    }

    public interface ISiteServer
    {
        String Ping();
        CodeSystem GetProviders();
        void Start(Context ctx);
        void Stop(Context ctx);
        void ReCycle(Context ctx);
        void BackupProvider(Context ctx, bool incremental);
    }

    public interface IActivityServer
    {
        CarePlanRef SaveCarePlanTemplate(Context ctx, CarePlan plan);
        ActivityRef[] SaveActivityTemplates(Context ctx, CarePlanRef plan, Activity[] activities);
        ActivityRef SaveActivity(Context ctx, CarePlanRef plan, Activity activity);
        ObservationRef SaveOutcome(Context ctx, ActivityRef activity, Observation observation);
    }

    public interface IRepositoryServer
    {
        Observation LookupObservation(Context ctx, ObservationRef observation);
    }

    public interface IPatientRegisterServer
    {
        Patient LookupByIdentifier(Context ctx, Identifier identifier);
    }

    public interface IAuthenticationServer
    {
        AuthenticationReply LoginByToken(Context ctx, String token);
        String CreatePairingCode(Context ctx, PractitionerRef practitioner);
        String VerifyPairingCode(Context ctx, String pairingCode);
    }

    public interface IOrganizationServer
    {
        Practitioner LookupPractitionerByIdentifier(Context ctx, Identifier identifier);
    }
}
