/*
 * Each test starts a server in this process through Connect and reads KNmRlden's results the way a
 * COM client sees them: return codes and out values, server faults as COMException, and
 * data-provider calls through the Midas.IAppServer cast of the same object. The server's log goes
 * to a StringWriter, so operations with no result can still be checked. The session tests use a
 * one-second idle limit and TimeOut to pin down which calls recover from a dropped session.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using KNmRldenBD;
using KNmRldenServer;
using Xunit;

namespace KNmRldenBD.Tests
{
    /// <summary>
    /// Each test drives KNmRlden as a COM client does, against the stand-in server started in this
    /// process on a free port.
    /// </summary>
    public class KNmRldenTests : IDisposable
    {
        /// <summary>
        /// Part of the message expected when a call meets a dropped session or a late reply; it is
        /// matched with Contains.
        /// </summary>
        const string Inactivity = "El tiempo de inactividad ha sido superado";
        /// <summary>
        /// Receives the server's lines, one per operation, as its name and inputs in the form Show
        /// gives, such as AsignaEmpresa({E01}).
        /// </summary>
        readonly StringWriter log = new StringWriter();
        /// <summary>
        /// The current server; Connect stops the previous one, so each Connect or Login starts with
        /// an empty in-memory database.
        /// </summary>
        Server server;

        KNmRlden Connect(int idleSeconds = 600)
        {
            server?.Dispose();
            // Port 0 lets the system pick a free port, read back through Port; the server skips
            // the via record, so the service name is not checked.
            server = new Server(0, "ADMIN", "secreto", idleSeconds, log);
            var rlden = new KNmRlden();
            rlden.Set_Appserver("127.0.0.1:" + server.Port, "KNmRldenWCF");
            return rlden;
        }

        KNmRlden Login(int idleSeconds = 600)
        {
            var rlden = Connect(idleSeconds);
            Assert.Equal(0, rlden.ProgramLogin(new object[] { "ADMIN", "secreto" }, out _, out _));
            return rlden;
        }

        public void Dispose() => server?.Dispose();

        [Fact]
        public void ProgramLogin_ChecksTheCredentials_AndServerFaultsReachTheCaller()
        {
            var rlden = Connect();
            // Before ProgramLogin the server faults every other operation, and its reason is
            // expected unchanged as the COMException message.
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => rlden.Generic(new object[] { 1 }, out _)).Message);

            // Wrong credentials are not a fault: Service returns 1 with the message in pStError.
            Assert.Equal(1, rlden.ProgramLogin(new object[] { "ADMIN", "mala" }, out _, out string error));
            Assert.Equal("Usuario o clave incorrectos", error);

            Assert.Equal(0, rlden.ProgramLogin(new object[] { "ADMIN", "secreto" }, out object data, out error));
            Assert.Equal(new object[] { "ADMIN" }, data);
            Assert.Equal("", error);
        }

        [Fact]
        public void EjecutarSQL_RunsStatementsWithParameters()
        {
            var rlden = Login();
            Assert.Equal(0, rlden.EjecutarSQL(new object[] { "CREATE TABLE t (id INTEGER, name TEXT)" }, out _, out _));
            Assert.Equal(0, rlden.EjecutarSQL(new object[] { "INSERT INTO t VALUES (@p1, @p2)", 1, "uno" }, out _, out _));
            Assert.Equal(0, rlden.EjecutarSQL(new object[] { "SELECT name, id FROM t WHERE id = @p1", 1 }, out object rows, out string error));
            // SQLite gives INTEGER columns back as long, hence 1L, in the order of the SELECT
            // list.
            Assert.Equal(new object[] { new object[] { "uno", 1L } }, rows);
            Assert.Equal("", error);

            // A SQLite error in EjecutarSQL comes back as 1 with its message, not as an exception.
            Assert.Equal(1, rlden.EjecutarSQL(new object[] { "SELEC 1" }, out _, out error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void DataProviderCalls_GoThroughIAppServer()
        {
            Midas.IAppServer app = Login();
            object none = null, owner = "propietario";
            app.AS_Execute("t", "CREATE TABLE t (id INTEGER, name TEXT)", ref none, ref owner);
            // With no insert failing, Service returns null, which the caller is expected to get as
            // DBNull.Value; MaxErrors 0 would stop at the first failure.
            Assert.Equal(DBNull.Value, app.AS_ApplyUpdates("t", new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } }, 0, out int errors, ref owner));
            Assert.Equal(0, errors);

            object parameters = DBNull.Value;
            // DBNull.Value as Params is expected to act as no parameters, Count -1 sets no row
            // limit, and a null CommandText selects the whole table.
            Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 2L, "dos" } }, app.AS_GetRecords("t", -1, out int recsOut, 0, null, ref parameters, ref owner));
            Assert.Equal(2, recsOut);
            parameters = 2;
            Assert.Equal(new object[] { new object[] { 2L, "dos" } }, app.AS_GetRecords("t", -1, out recsOut, 0, "SELECT * FROM t WHERE id = @p1", ref parameters, ref owner));
            Assert.Equal("", parameters);

            Assert.Equal("t", app.AS_GetProviderNames());
            Assert.Equal(new object[] { "id", "name" }, app.AS_GetParams("t", ref owner));
            // Finds the row whose first column has the same invariant string form as Row, so 2
            // matches 2L.
            Assert.Equal(new object[] { 2L, "dos" }, app.AS_RowRequest("t", 2, 0, ref owner));

            parameters = new object[] { "DOS", 2 };
            app.AS_Execute("t", "UPDATE t SET name = @p1 WHERE id = @p2", ref parameters, ref owner);
            parameters = 2;
            Assert.Equal(new object[] { new object[] { 2L, "DOS" } }, app.AS_GetRecords("t", -1, out recsOut, 0, "SELECT * FROM t WHERE id = @p1", ref parameters, ref owner));
            // Unlike EjecutarSQL, AS_Execute lets the SQLite error escape, so it arrives as a
            // COMException.
            Assert.Contains("syntax error", Assert.Throws<COMException>(() => app.AS_Execute("t", "UPDAT t", ref none, ref owner)).Message);

            // DBNull.Value sent as Data is expected back as a one-element array holding an empty
            // string.
            Assert.Equal(new object[] { "" }, app.AS_DataRequest("t", DBNull.Value));
        }

        [Fact]
        public void OtherCalls_ReachTheServer()
        {
            var rlden = Login();
            Assert.Equal(2, rlden.Generic(new object[] { "a", new object[] { 1 } }, out object data));
            Assert.Equal(new object[] { "a", new object[] { 1 } }, data);
            // The same happens to DBNull.Value here: one element, so the count is 1.
            Assert.Equal(1, rlden.Generic(DBNull.Value, out data));
            Assert.Equal(new object[] { "" }, data);

            Assert.InRange(rlden.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            rlden.BuscarPathProgramaArreglo(new object[] { "KNm1", "KNm2" }, "/p", "A", "ADMIN", out data);
            Assert.Equal(new object[] { "KNm1.exe /p", "KNm2.exe /p" }, data);
            Assert.Equal(3, rlden.GenerarRMT(new object[] { 1, 2, 3 }));

            // The count is inclusive: the dates are 30 days apart, and adding 1 gives 31.
            Assert.Equal(0, rlden.DiasTrabajados(new object[] { new DateTime(2026, 1, 1), new DateTime(2026, 1, 31) }, out data, out string error));
            Assert.Equal(new object[] { 31 }, data);
            Assert.Equal(1, rlden.DiasTrabajados(new object[] { new DateTime(2026, 1, 31), new DateTime(2026, 1, 1) }, out _, out error));
            Assert.NotEmpty(error);

            // These operations do nothing on the server, so only the log shows they arrived, with
            // the array shown as {E01}.
            rlden.ActualizarSalidas("KNm1");
            rlden.AsignaEmpresa(new object[] { "E01" });
            Assert.Contains("ActualizarSalidas(KNm1)", log.ToString());
            Assert.Contains("AsignaEmpresa({E01})", log.ToString());
        }

        [Fact]
        public void DroppedSession_IsRecoveredOnlyByTheCallsThatReconnect()
        {
            // With idleSeconds 1, each 1500 ms sleep lets the server end the connection. Each
            // connection gets a new Service that is not logged in, so any call that succeeds after
            // a drop has logged in again on the new connection.
            var rlden = Login(idleSeconds: 1);
            Midas.IAppServer app = rlden;
            Assert.Equal(0, rlden.EjecutarSQL(new object[] { "CREATE TABLE t (id INTEGER)" }, out _, out _));
            object parameters = DBNull.Value, owner = null;

            Thread.Sleep(1500);
            // Generic reports the drop instead of recovering, yet right after it AS_ApplyUpdates
            // succeeds and inserts 1.
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => rlden.Generic(new object[] { 1 }, out _)).Message);
            Assert.Equal(DBNull.Value, app.AS_ApplyUpdates("t", new object[] { new object[] { 1 } }, 0, out _, ref owner));

            Thread.Sleep(1500);
            // BuscarFechaServidor fails while AS_GetRecords recovers and sees row 1, since the
            // database is shared by every connection.
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => rlden.BuscarFechaServidor()).Message);
            Assert.Equal(new object[] { new object[] { 1L } }, app.AS_GetRecords("t", -1, out _, 0, null, ref parameters, ref owner));

            Thread.Sleep(1500);
            Assert.Equal(0, rlden.EjecutarSQL(new object[] { "SELECT count(*) FROM t" }, out object rows, out _));
            Assert.Equal(new object[] { new object[] { 1L } }, rows);

            // A timeout can come after the server has applied a change, so the change is not sent again.
            TimeOut(rlden);
            // The server inserts 2 before the delayed reply, and the call is expected to report
            // inactivity.
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => app.AS_ApplyUpdates("t", new object[] { new object[] { 2 } }, 0, out _, ref owner)).Message);
            TimeOut(rlden);
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => rlden.EjecutarSQL(new object[] { "INSERT INTO t VALUES (3)" }, out _, out _)).Message);
            // Rows 1, 2 and 3 inserted once each give a count of 3; sending either change again
            // would give more.
            Assert.Equal(0, rlden.EjecutarSQL(new object[] { "SELECT count(*) FROM t" }, out rows, out _));
            Assert.Equal(new object[] { new object[] { 3L } }, rows);
        }

        /// <summary>Makes the next reply come after the client's operation timeout.</summary>
        void TimeOut(KNmRlden rlden)
        {
            ((IContextChannel)typeof(KNmRlden).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rlden)).OperationTimeout = TimeSpan.FromMilliseconds(500);
            // The server sleeps this long after running the operation, which is past the 500 ms
            // timeout set on the channel above, and resets the delay to 0 after that one reply.
            server.DelayNextReply = 1000;
        }

        [Fact]
        public void ProgramLogin_WithNoServer_ReturnsTheConnectionError()
        {
            var rlden = Connect();
            server.Dispose();
            // With the server stopped, ProgramLogin is expected to return 0 with data 0 and the
            // connection error as text rather than throw.
            Assert.Equal(0, rlden.ProgramLogin(new object[] { "ADMIN", "secreto" }, out object data, out string error));
            Assert.Equal(0, data);
            Assert.Contains("Could not connect", error);

            // The channel that failed to open is faulted: Dispose aborts it.
            rlden.Dispose();
        }

        [Fact]
        public void Dispose_ReleasesTheChannel()
        {
            var rlden = Login();
            rlden.Dispose();
            // After Dispose, a call is expected to fail with COMException rather than reconnect.
            Assert.Throws<COMException>(() => rlden.BuscarFechaServidor());

            var dropped = Login(idleSeconds: 1);
            Thread.Sleep(1500);
            // Disposing a client whose session the server has already dropped is expected not to
            // throw.
            dropped.Dispose();
        }
    }
}
