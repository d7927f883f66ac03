// Stand-in for the program's Price API server, which is not in the repo. It answers the paths that
// TeldaRex.Infrastructure's PriceApiClient calls from data/prices.json (or the file named by --data).
// The client's PriceApiCredentialHandler may send the signed-in user's ID token as a Bearer header:
// this local stand-in accepts every request without checking it.
TeldaRex.PriceApi.PriceApiServer.Build(args).Run();
