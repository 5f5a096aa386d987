/*
 * Holds a property name paired with a value of any type, both set through the constructor and
 * still writable afterwards.
 */
using System;
using System.Dynamic;

namespace EPiServer.MarketingAutomation.HubSpotService
{
    public class props
    {
        public props(String p, Object v)
        {
            property = p;
            value = v;
        }

        public String property { get; set; }

        public Object value { get; set; }

    }
}
