// Starts the relay stand-in on the prefix given as its one argument, for example http://127.0.0.1:5080/.
using var relay=new Syrivan.Relay.RelayServer(args[0]);
relay.Start();
Console.WriteLine($"Relay de teste em {args[0]}. Ctrl+C encerra.");
await Task.Delay(Timeout.Infinite);
