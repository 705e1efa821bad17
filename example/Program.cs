// The part a COM client plays: dotnet run --project example -- <server:port> <service> <user> <password> <sql>
using System;
using KNmRldenBD;

using var rlden = new KNmRlden();
rlden.Set_Appserver(args[0], args[1]);
if (rlden.ProgramLogin(new object[] { args[2], args[3] }, out _, out string error) == 1)
{
    Console.WriteLine(error);
    return 1;
}
Console.WriteLine(rlden.BuscarFechaServidor());
if (rlden.EjecutarSQL(new object[] { args[4] }, out object rows, out error) == 0)
{
    foreach (object[] row in (object[])rows)
    {
        Console.WriteLine(string.Join(" | ", row));
    }
}
else
{
    Console.WriteLine(error);
}
return 0;
