// Stand-in for HubSpot's contacts API: see HubSpotApiServer.
HubSpotApi.HubSpotApiServer.Build(args).Run();
