// Stands in for the CALTANO API (CaltanoApi.BaseUrl), which can't be reached from here: see Stub.cs.
CaltanoApiStub.Stub.Build(args).Run();
