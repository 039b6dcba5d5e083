// Avvio: crea il server e il database di sistema, poi il primo utente se indicato (utente password)
UndbServer server = new UndbServer();
server.CreateSystemDatabase();
// Fewer than two arguments creates no user; any beyond two are ignored.
if (args.Length >= 2)
{
    server.CreateUser(args[0], args[1]);
}
await server.RunAsync();
