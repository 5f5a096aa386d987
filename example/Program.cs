// A short host for the HubSpot connector: see ExampleHost.
var app = Example.ExampleHost.Build(args);
Example.ExampleHost.UpdateSchemas(app);
app.Run();
