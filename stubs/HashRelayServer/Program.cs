// Stand-in for the HashRelay server: starts the in-memory replacement (see StandInServer).
HashRelay.StandIn.StandInServer.Build(args).Run();
