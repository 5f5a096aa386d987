/*
 * Plain property-bag types shaped like a HubSpot contact record. A Contact carries its vid, a
 * Properties object, form submissions, list memberships and identity profiles. Each contact field
 * is a prop that holds its current string value plus a list of Version entries, so a field's
 * history travels with it. The lowercase, underscored names mirror the JSON keys, so name-based
 * deserialization binds them directly and renaming one changes which key it reads.
 */
namespace Episerver.Marketing.Connector.HubSpot.DataClasses
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class Version
    {
        public string value { get; set; }
        public string source_type { get; set; }
        /// <summary>
        /// Typed as object so that a JSON null, number or string all deserialize here without a
        /// fixed type.
        /// </summary>
        public object source_id { get; set; }
        public object source_label { get; set; }
        public long timestamp { get; set; }
        public bool selected { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class prop
    {
        public string value { get; set; }
        /// <summary>
        /// Earlier values of the same field, each with its source and timestamp; the current value
        /// is also kept separately in value above.
        /// </summary>
        public List<Version> versions { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class Properties
    {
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
        /// <summary>
        /// Numeric and timestamp fields like this one still arrive as prop strings, so callers must
        /// parse value themselves.
        /// </summary>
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

    [ExcludeFromCodeCoverage]
    public class FormSubmission
    {
        public string conversion_id { get; set; }
        public long timestamp { get; set; }
        public string form_id { get; set; }
        public int portal_id { get; set; }
        public string page_title { get; set; }
        public string title { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class Identity
    {
        public string type { get; set; }
        public string value { get; set; }
        /// <summary>
        /// Left as object, unlike FormSubmission's long timestamp, so it accepts whatever JSON type
        /// arrives.
        /// </summary>
        public object timestamp { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class IdentityProfile
    {
        public int vid { get; set; }
        public List<Identity> identities { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class Contact
    {
        public int vid { get; set; }
        public Properties properties { get; set; }
        public List<FormSubmission> form_submissions { get; set; }
        /// <summary>
        /// Items stay untyped objects because no membership class is defined here.
        /// </summary>
        public List<object> list_memberships { get; set; }
        public List<IdentityProfile> identity_profiles { get; set; }
    }
}
