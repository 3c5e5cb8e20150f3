// Stand-in for the check-in server that the kiosk app talks to (shared/CONTRACT.md), for running
// the app and its tests where the real server cannot be had. It answers the device WebSocket, the
// badge request and the config's assets from checkin-data.json beside it.
// Run: dotnet run --project stubs/CheckinServer --urls http://127.0.0.1:5080
CheckinServer.CheckinServerApp.Create(args).Run();
