// Stand-in for the market server that the ExcelRTD add-in logs in to: the same /Account/Login and
// SignalR hub /hub/assets, serving the accounts and asset matrices of the JSON file named by --data.
using System.Security.Claims;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
var dataFile = builder.Configuration["data"] ?? throw new ArgumentException("--data FILE is required");
JsonNode ReadData() => JsonNode.Parse(File.ReadAllText(dataFile));

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options => options.Cookie.Name = ".AspNetCore.Identity.Application");
builder.Services.AddAuthorization();
builder.Services.AddSignalR();
var app = builder.Build();

// Answers 200 either way: the add-in tells a refused login by the missing identity cookie
app.MapPost("/Account/Login", async (HttpContext context, LoginAccount account) =>
{
    var accounts = ReadData()["accounts"].AsArray();
    if (accounts.Any(a => (string)a["email"] == account.Email && (string)a["password"] == account.Password))
    {
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, account.Email)], CookieAuthenticationDefaults.AuthenticationScheme);
        await context.SignInAsync(new ClaimsPrincipal(identity));
    }
    return Results.Ok();
});
app.MapHub<AssetsHub>("/hub/assets");

// Sends every asset to every client once a second, reading the file anew so that its edits reach the sheet
var hub = app.Services.GetRequiredService<IHubContext<AssetsHub>>();
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(1000);
        try
        {
            foreach (var asset in ReadData()["assets"].AsArray())
                await hub.Clients.All.SendAsync("GetAssetsInfo", (string)asset["name"], (string)asset["onClickJson"], asset["matrix"], (bool)asset["isDisplay"]);
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException)
        {
            // the file is being written: the next second reads it whole
        }
    }
});
app.Run();

record LoginAccount(string Email, string Password);

[Authorize]
class AssetsHub : Hub
{
}
