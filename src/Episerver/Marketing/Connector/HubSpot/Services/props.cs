namespace Episerver.Marketing.Connector.HubSpot.Services
{
    using System;

    /// <summary>
    /// A helper class that holds values for the propToJSON method for creating profiles.
    /// The propToJSON method will go through this class and parse out the user profiles.
    /// Property will contain the user field name. Value will contain the user field value.
    /// </summary>
    public class props
    {
        /// <summary>
        /// v is written out through ToString() by PropToJSON, so any object type is sent as a JSON
        /// string.
        /// </summary>
        public props(string p, Object v)
        {
            property = p;
            value = v;
        }
        public string property { get; set; }
        public Object value { get; set; }
    }
}
