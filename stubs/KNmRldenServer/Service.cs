// Stand-in for the application server: the operations of one session, on the server's in-memory
// SQLite database. Server checks the login before every operation but ProgramLogin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KNmRldenBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KNmRldenServer
{
    class Service : IKNmRldenWCF
    {
        readonly Server server;

        public Service(Server server) => this.server = server;

        public bool LoggedIn { get; private set; }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN == null || pDataIN.Length < 2 || !Equals(pDataIN[0], server.User) || !Equals(pDataIN[1], server.Password))
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave incorrectos";
                return 1;
            }
            LoggedIn = true;
            pDataOUT = new object[] { server.User };
            pStError = "";
            return 0;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = server.Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                pStError = "";
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
        }

        public int DiasTrabajados(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            var from = Convert.ToDateTime(pDataIn[0], CultureInfo.InvariantCulture).Date;
            var to = Convert.ToDateTime(pDataIn[1], CultureInfo.InvariantCulture).Date;
            if (to < from)
            {
                pDataOut = new object[0];
                pStError = "La fecha final es anterior a la inicial";
                return 1;
            }
            pDataOut = new object[] { (to - from).Days + 1 };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor() => DateTime.Now;

        public void ActualizarSalidas(string pStCodProg)
        {
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)(p + ".exe" + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams))).ToArray();
        }

        public int GenerarRMT(object[] pDataIN) => pDataIN.Length;

        public object AS_GetProviderNames() =>
            string.Join(",", server.Query("SELECT name FROM sqlite_master WHERE type = 'table'", new object[0]).Select(row => ((object[])row)[0]));

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var rows = server.Query(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + ProviderName : CommandText, Params ?? new object[0], Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    server.Query("INSERT INTO " + ProviderName + " VALUES (" + string.Join(", ", row.Select((_, i) => "@p" + (i + 1))) + ")", row);
                }
                catch (SqliteException e)
                {
                    errors.Add(e.Message);
                    if (MaxErrors >= 0 && errors.Count > MaxErrors)
                    {
                        break;
                    }
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            server.Query(CommandText, Params as object[] ?? (Params == null ? new object[0] : new[] { Params }));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData) =>
            server.Query("SELECT name FROM pragma_table_info(@p1)", new object[] { ProviderName }).Select(row => ((object[])row)[0]).ToArray();

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData) =>
            server.Query("SELECT * FROM " + ProviderName, new object[0]).FirstOrDefault(row =>
                Convert.ToString(((object[])row)[0], CultureInfo.InvariantCulture) == Convert.ToString(Row, CultureInfo.InvariantCulture));

        public object AS_DataRequest(string ProviderName, object[] Data) => Data;
    }
}
