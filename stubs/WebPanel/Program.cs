// Stand-in for the gym's web panel, the mail web service and Twilio's messages API, on the
// loopback addresses given with --urls (an https one uses a certificate made at start).
//   dotnet run --project stubs/WebPanel -- --urls "http://127.0.0.1:5080;https://127.0.0.1:5443"

await BridaRia.WebPanel.PanelApp.Build(args).RunAsync();
