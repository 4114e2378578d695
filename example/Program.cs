// Connects a host and a viewer to the relay whose ws:// address is the one argument, and has the
// viewer send one message to the host.
using System.Security.Cryptography;
using Syrivan.Protocol;

var server=new Uri(args[0]);
using var hostIdentity=ECDsa.Create();
using var viewerIdentity=ECDsa.Create();
using var host=new RemoteConnection();
using var viewer=new RemoteConnection();
var arrived=new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
host.Received+=message=>{if(message.Type!="pong")arrived.TrySetResult(message);};
var hostId=(await host.Connect(server,"host",hostIdentity)).Id;
var viewerId=(await viewer.Connect(server,"viewer",viewerIdentity)).Id;
var running=Task.WhenAll(host.Run(),viewer.Run());
Console.WriteLine($"Host: {hostId}");
Console.WriteLine($"Viewer: {viewerId}");
await viewer.Send(new("text",Target:hostId,Data:"Olá, host."));
var received=await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
Console.WriteLine($"Host recebeu: {received.Type} \"{received.Data}\"");
host.Dispose();
viewer.Dispose();
await running;
