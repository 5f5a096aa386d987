namespace Episerver.Marketing.Connector.HubSpot
{
    public static class Constants
    {
        /// <summary>
        /// Identifies the HubSpot connector: its saved credentials and its schema version are kept
        /// under this id.
        /// </summary>
        public static readonly Guid HubSpotConnectorId = new Guid("3f1b6c1e-5a0d-4d8e-9c57-2b6f0a9e7d41");
    }
}
