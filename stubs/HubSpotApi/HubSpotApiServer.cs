/*
 * Stand-in for HubSpot's contacts API (an outside server), with the calls that the connector makes:
 * the contact property definitions, a contact's profile by vid, email or utk (the contact's
 * hubspotutk property), create or update by email, and update by vid. Contacts are kept in memory.
 * Every call needs "Authorization: Bearer <token>" with the token given at start (--token), else
 * 401. It listens on 127.0.0.1 only.
 */
using System.Text.Json;

namespace HubSpotApi
{
    public static class HubSpotApiServer
    {
        private static readonly string[] PropertyNames =
        {
            "firstname", "lastname", "email", "phone", "company", "jobtitle", "city", "country",
            "hubspotutk", "hs_analytics_source", "hs_lead_status", "hs_email_optout"
        };

        private class Contact
        {
            public long Vid { get; set; }
            public Dictionary<string, string> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5001");
            var app = builder.Build();
            var token = app.Configuration["token"] ?? throw new InvalidOperationException("Give the accepted access token with --token.");
            var contacts = new List<Contact>();

            app.Use(async (context, next) =>
            {
                if (context.Request.Headers.Authorization != $"Bearer {token}")
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next();
            });

            // The stub serves a fixed list of twelve properties, each a text string with only five
            // fields. HubSpot returns the portal's whole property set, with many more fields per
            // property.
            app.MapGet("/contacts/v1/properties", () => PropertyNames.Select(name => new
            {
                name,
                label = name,
                groupName = name.StartsWith("hs_") ? "analyticsinformation" : "contactinformation",
                type = "string",
                fieldType = "text"
            }));

            IResult Profile(Func<Contact, bool> match)
            {
                lock (contacts)
                {
                    var contact = contacts.FirstOrDefault(match);
                    return contact == null
                        ? Results.NotFound()
                        : Results.Ok(new { vid = contact.Vid, properties = contact.Properties.ToDictionary(p => p.Key, p => new { value = p.Value }) });
                }
            }

            app.MapGet("/contacts/v1/contact/vid/{vid:long}/profile", (long vid) => Profile(c => c.Vid == vid));
            app.MapGet("/contacts/v1/contact/email/{email}/profile", (string email) => Profile(c => Is(c, "email", email)));
            app.MapGet("/contacts/v1/contact/utk/{utk}/profile", (string utk) => Profile(c => Is(c, "hubspotutk", utk)));

            app.MapPost("/contacts/v1/contact/createOrUpdate/email/{email}", async (string email, HttpRequest request) =>
            {
                var properties = await ReadProperties(request);
                lock (contacts)
                {
                    var contact = contacts.FirstOrDefault(c => Is(c, "email", email));
                    if (contact == null)
                    {
                        // New contacts get sequential vids (1, 2, 3…) from the list's count.
                        // HubSpot assigns its own vids, which do not follow this numbering.
                        contact = new Contact { Vid = contacts.Count + 1 };
                        contact.Properties["email"] = email;
                        contacts.Add(contact);
                    }
                    Apply(contact, properties);
                    // The stub answers with vid alone. HubSpot's createOrUpdate also returns
                    // isNew, which tells whether the contact was just created.
                    return Results.Ok(new { vid = contact.Vid });
                }
            });

            app.MapPost("/contacts/v1/contact/vid/{vid:long}/profile", async (long vid, HttpRequest request) =>
            {
                var properties = await ReadProperties(request);
                lock (contacts)
                {
                    var contact = contacts.FirstOrDefault(c => c.Vid == vid);
                    if (contact == null)
                    {
                        return Results.NotFound();
                    }
                    Apply(contact, properties);
                    return Results.NoContent();
                }
            });

            return app;
        }

        private static bool Is(Contact contact, string property, string value)
        {
            return contact.Properties.TryGetValue(property, out var current) && string.Equals(current, value, StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<List<(string Property, string Value)>> ReadProperties(HttpRequest request)
        {
            using var document = await JsonDocument.ParseAsync(request.Body);
            return document.RootElement.GetProperty("properties").EnumerateArray()
                .Select(p => (p.GetProperty("property").GetString(), p.GetProperty("value").GetString()))
                .ToList();
        }

        private static void Apply(Contact contact, List<(string Property, string Value)> properties)
        {
            foreach (var (property, value) in properties)
            {
                contact.Properties[property] = value;
            }
        }
    }
}
