/*
 * Plain classes that mirror the JSON of a single contact profile so it can be serialized and
 * deserialized. A Contact carries its numeric vid, a Properties object, form submissions, list
 * memberships and identity profiles. Every named field in Properties is a prop, which holds a
 * value plus a list of Version entries, each with its own value, source fields, timestamp and
 * selected flag. Member names are spelled exactly as the JSON keys, because default
 * System.Text.Json name matching is case-sensitive and binds by those names; renaming a member
 * changes which key it reads and writes.
 */
using System.Diagnostics.CodeAnalysis;

namespace Episerver.Marketing.Connector.HubSpot.DataClasses
{
    /// <summary>
    /// This class was created by the data migration tool.  This CS file is only used to 
    /// * Deserialize and Serialize Contacts.
    /// It is not intended to be modified.
    /// </summary>
    /// <remarks>These classes are generated.</remarks>
    [ExcludeFromCodeCoverage]
    public class Version
    {
        public string value { get; set; }
        public string source_type { get; set; }
        /// <summary>
        /// Typed object so the key accepts any JSON kind, including null; System.Text.Json
        /// materializes a non-null value as a JsonElement rather than a string or number.
        /// </summary>
        public object source_id { get; set; }
        public object source_label { get; set; }
        /// <summary>
        /// A long, so numbers beyond Int32 range still bind; a non-numeric JSON value here makes
        /// deserialization throw.
        /// </summary>
        public long timestamp { get; set; }
        public bool selected { get; set; }
    }

    /// <summary>
    /// This class was created by the data migration tool.  This CS file is only used to 
    /// * Deserialize and Serialize Contacts.
    /// It is not intended to be modified.
    /// </summary>
    /// <remarks>These classes are generated.</remarks>
    [ExcludeFromCodeCoverage]
    public class prop
    {
        public string value { get; set; }
        /// <summary>
        /// Null when the JSON has no versions key; otherwise one entry per element of the array.
        /// </summary>
        public List<Version> versions { get; set; }
    }

    /// <summary>
    /// This class was created by the data migration tool.  This CS file is only used to 
    /// * Deserialize and Serialize Contacts.
    /// It is not intended to be modified.
    /// </summary>
    /// <remarks>These classes are generated.</remarks>
    [ExcludeFromCodeCoverage]
    public class Properties
    {
        /// <summary>
        /// Only these keys are bound. Any other contact property in the JSON is ignored on
        /// deserialization, and a key that is absent leaves its member null.
        /// </summary>
        public prop twitterhandle { get; set; }
        public prop phone { get; set; }
        public prop createdate { get; set; }
        public prop state { get; set; }
        public prop lastname { get; set; }
        public prop hs_analytics_first_url { get; set; }
        public prop city { get; set; }
        public prop jobtitle { get; set; }
        public prop hs_analytics_first_referrer { get; set; }
        public prop hs_analytics_source { get; set; }
        public prop hs_analytics_last_timestamp { get; set; }
        public prop hs_analytics_num_page_views { get; set; }
        public prop hs_analytics_first_timestamp { get; set; }
        public prop hs_analytics_source_data_2 { get; set; }
        public prop hs_analytics_source_data_1 { get; set; }
        public prop industry { get; set; }
        public prop numemployees { get; set; }
        public prop hs_analytics_num_visits { get; set; }
        public prop hs_analytics_last_referrer { get; set; }
        public prop hs_analytics_last_url { get; set; }
        public prop website { get; set; }
        public prop firstname { get; set; }
        public prop country { get; set; }
        public prop email { get; set; }
        public prop address { get; set; }
        public prop company { get; set; }
        public prop salutation { get; set; }
    }

    /// <summary>
    /// This class was created by the data migration tool.  This CS file is only used to 
    /// * Deserialize and Serialize Contacts.
    /// It is not intended to be modified.
    /// </summary>
    /// <remarks>These classes are generated.</remarks>
    [ExcludeFromCodeCoverage]
    public class FormSubmission
    {
        public string conversion_id { get; set; }
        public long timestamp { get; set; }
        public string form_id { get; set; }
        /// <summary>
        /// An int, so a portal number outside Int32 range makes deserialization throw.
        /// </summary>
        public int portal_id { get; set; }
        public string page_title { get; set; }
        public string title { get; set; }
    }

    /// <summary>
    /// This class was created by the data migration tool.  This CS file is only used to 
    /// * Deserialize and Serialize Contacts.
    /// It is not intended to be modified.
    /// </summary>
    /// <remarks>These classes are generated.</remarks>
    [ExcludeFromCodeCoverage]
    public class Identity
    {
        public string type { get; set; }
        public string value { get; set; }
        /// <summary>
        /// Typed object like Version.source_id, so a string, a number or null all bind.
        /// </summary>
        public object timestamp { get; set; }
    }

    /// <summary>
    /// This class was created by the data migration tool.  This CS file is only used to 
    /// * Deserialize and Serialize Contacts.
    /// It is not intended to be modified.
    /// </summary>
    /// <remarks>These classes are generated.</remarks>
    [ExcludeFromCodeCoverage]
    public class IdentityProfile
    {
        /// <summary>
        /// An int, so a vid outside Int32 range makes deserialization throw.
        /// </summary>
        public int vid { get; set; }
        public List<Identity> identities { get; set; }
    }

    /// <summary>
    /// This class was created by the data migration tool.  This CS file is only used to 
    /// * Deserialize and Serialize Contacts.
    /// It is not intended to be modified.
    /// </summary>
    /// <remarks>These classes are generated.</remarks>
    [ExcludeFromCodeCoverage]
    public class Contact
    {
        /// <summary>
        /// An int; deserialization throws for a vid outside Int32 range, while a missing vid leaves
        /// 0.
        /// </summary>
        public int vid { get; set; }
        public Properties properties { get; set; }
        public List<FormSubmission> form_submissions { get; set; }
        /// <summary>
        /// Elements are typed object, so each membership stays an untyped JsonElement with no fixed
        /// shape.
        /// </summary>
        public List<object> list_memberships { get; set; }
        public List<IdentityProfile> identity_profiles { get; set; }
    }
}
