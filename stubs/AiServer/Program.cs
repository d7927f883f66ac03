// Stand-in for the OpenAI-compatible AI server that Settings -> AI's Local server and Cloud modes
// point at (a language model, which no registry serves). It answers POST /v1/chat/completions
// from the request alone; see AiServer and Replies.
TeldaRex.AiServer.AiServer.Build(args).Run();
