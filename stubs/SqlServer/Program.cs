// Stand-in for SQL Server. Arguments: port, data folder, then SQL files run on each database when
// its file is first made; NAME=FILE runs FILE on database NAME only, in place of the others.
var server = new SqlServerStandIn.TdsServer(int.Parse(args[0]), args[1], args[2..]);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}; databases in {Path.GetFullPath(args[1])}");
await Task.Delay(Timeout.Infinite);
