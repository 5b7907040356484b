// Stand-in for the m1member backend: starts its connect API on the loopback address.
M1MemberStandIn.StandIn.Build(args).Run();
