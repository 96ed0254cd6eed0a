// Entry point of the stand-ins for the outside services: the relay replacement, its LLM and the
// Soniox real-time endpoint, all on one local port (see README "Start").
Obvitia.Stubs.StubServer.Build(args).Run();
