/*
 * Declares the COM-visible contract, under a fixed interface GUID, through which COM clients reach
 * the connection, login and business operations. Set_Appserver and then ProgramLogin set up the
 * session that the other members rely on. Most members pass data as plain object values, which the
 * implementing class casts to object[] before it calls the service.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmRldenBD
{
    [Guid("F11092CC-6E3C-4786-B1D5-A9D23813EEC6")]
    [ComVisible(true)]
    public interface IKNmRlden
    {
        // Conexion Servidor ---------------
        // INICIAR CONEXION
        void Set_Appserver(string server, string service);

        // LOGIN INTERNO
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        // METODO GENERICO
        int Generic(object pDataIN, out object pDataOUT);
        
        // BUSCAR FECHA SERVIDOR
        DateTime BuscarFechaServidor();
        
        // ACTUALIZAR SALIDAS
        void ActualizarSalidas(string pStCodProg);
        
        // Buscar Path Programa
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int DiasTrabajados(object pDataIn, out object pDataOut, out string pStError);
    }
}
