/*
 * Data classes exchanged with the services. They use public fields, so a JSON serializer needs
 * IncludeFields to see them; XmlSerializer reads public fields by default. Each resource carries a
 * guid and can produce a typed reference with the same guid. Observation values are polymorphic,
 * with the quantity subtype registered for JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace HOPE.Types
{
    public enum LanguageCodes { en }

    public enum ObservationCategory { exam }

    public class Context
    {
        public String account;
        public String sessionId;
        public String sessionKey;
        public PatientRef subject;
    }

    public class Session
    {
        public String sessionId;
    }

    public class AuthenticationReply
    {
        /// <summary>
        /// Enum fields default to zero, so a reply with no status field reads as ok.
        /// </summary>
        public enum Status { ok, failed }

        public Status status;
        public Session session;
        public String sessionKey;
    }

    public class ResourceRef
    {
        public String guid;
    }

    public class PatientRef : ResourceRef { }
    public class PractitionerRef : ResourceRef { }
    public class ObservationRef : ResourceRef { }
    public class ActivityRef : ResourceRef { }
    public class CarePlanRef : ResourceRef { }

    public class Resource
    {
        public String guid;

        public T ToRef<T>() where T : ResourceRef, new()
        {
            // Only the guid is copied. A Patient with guid g gives a PatientRef with guid g.
            return new T() { guid = guid };
        }
    }

    public class Identifier
    {
        public String value;
        public String system;

        public Identifier() { }

        public Identifier(String value, String system)
        {
            this.value = value;
            this.system = system;
        }
    }

    public class Code
    {
        public String code;

        public Code() { }

        public Code(String code)
        {
            this.code = code;
        }

        public override String ToString()
        {
            // Returns null when no code is set. String concatenation then shows it as empty.
            return code;
        }
    }

    public class CodeableConcept
    {
        public Code coding;
        public String text;
    }

    public class CodeSystem
    {
        public CodeableConcept[] concepts;
    }

    public class Patient : Resource
    {
        public Identifier identifier;
    }

    public class Practitioner : Resource
    {
        public Identifier identifier;
    }

    public class Time
    {
        public DateTime value;
    }

    public class Activity : Resource
    {
        /// <summary>
        /// An activity read without a type, such as an XML Activity with no type element, gets
        /// single, the zero value.
        /// </summary>
        public enum Type { single }

        public Type type;
        public Code code;
        public Time start;
    }

    public static class HOPEActivityType
    {
        public static readonly Code HT_Weight = new Code("HT_Weight");
    }

    public class CarePlan : Resource
    {
        public Activity[] activities;
    }

    public class Observation : Resource
    {
        public enum Status { final }

        public ObservationCategory category;
        public Code code;
        public DateTime effective;
        public Status status;
        public PatientRef subject;
        public ObservationValue[] values;

        public override String ToString()
        {
            // The cast selects the params Object[] overload of String.Join, so each value's
            // ToString is joined with ", ". For example, two values give "weight=80 kg, fat=21.5
            // %".
            return String.Join(", ", (Object[])values);
        }
    }

    /// <summary>
    /// With System.Text.Json, a value whose runtime type is ObservationQuantity is written with a
    /// "$type":"quantity" discriminator. That discriminator makes it read back as
    /// ObservationQuantity where ObservationValue is declared.
    /// </summary>
    [JsonDerivedType(typeof(ObservationQuantity), "quantity")]
    public class ObservationValue
    {
        public Code code;
    }

    public class ObservationQuantity : ObservationValue
    {
        public Quantity value;

        public override String ToString()
        {
            // Code "weight", value 72.5 and unit code "kg" give "weight=72.5 kg". The decimal is
            // formatted with the current culture.
            return code + "=" + value.value + " " + value.code;
        }
    }

    public class Quantity
    {
        public Decimal value;
        public Code code;
    }
}
