// Stand-in for the image generation service (OpenAI Images API), for local runs and tests; not the
// real service. Usage: dotnet run --project stubs/ImageService -- <port>
// It listens on 127.0.0.1:<port> and serves under /v1, so point the library at it with
// OPENAI_BASE_URL=http://127.0.0.1:<port>/v1 (see ImageServiceStub.cs for what it answers).
if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: ImageService <port>");
    return 2;
}

var (app, baseUrl) = await ImageService.ImageServiceStub.StartAsync(port);
Console.WriteLine($"Image service stand-in on {baseUrl} (Ctrl+C stops it)");
await app.WaitForShutdownAsync();
return 0;
