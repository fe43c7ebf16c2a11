// Stand-in for the fleet's servers, for runs and tests on this machine (listens on 127.0.0.1 only).
// It plays the account server (browser sign-in, code exchange, session restore, code redemption,
// points), the catalogue and model downloads, and the relay that hands a client's chat request to
// a polling node and returns the node's answer. State lives in memory.
Fleet.FleetStandIn.Create(Environment.GetEnvironmentVariable("FLEET_URL") ?? "http://127.0.0.1:5080").Run();
