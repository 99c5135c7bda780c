// Stands in for the update server at updates.example: serves the files of FOLDER over HTTP GET on 127.0.0.1.
// Usage: dotnet run --project stubs/UpdateServer -- FOLDER [PORT]   (PORT is 80 by default)
using Microsoft.Extensions.FileProviders;

var app = WebApplication.Create();
app.Urls.Add("http://127.0.0.1:" + (args.Length > 1 ? args[1] : "80"));
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.GetFullPath(args[0])),
    ServeUnknownFileTypes = true
});
app.Run();
