// A plain stand-in for the game's event server: one SignalR hub at /events whose Publish method sends
// the data to every connected client as the named event. It listens where --urls says.
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<EventsHub>("/events");
app.Run();

public class EventsHub : Hub
{
    public Task Publish(string eventName, byte[] data) => Clients.All.SendAsync(eventName, data);
}
