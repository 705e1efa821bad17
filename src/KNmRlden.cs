/*
 * Adapts calls from COM clients, both the Midas.IAppServer provider calls and the custom
 * operations, onto a session-based WCF channel held in com. Each public method converts
 * variant-style arguments (DBNull, boxed arrays) into the object[] shapes that the service
 * contract expects, forwards the call, and turns WCF exceptions into COMException. Set_Appserver
 * must run first, then ProgramLogin. Both store their inputs in g_server, g_service and g_data_in
 * so that InicializaServer can rebuild the channel and replay the login. Some methods then repeat
 * the failed call once on the new channel, while the rest only report the failure.
 */
using KactusDiscovery;
using System;
using System.Runtime.InteropServices;
using KNmRldenBD.ServiceReference;

namespace KNmRldenBD
{
    /// <summary>
    /// AutoDual exposes the public members through a dual interface, so both late-bound and
    /// early-bound COM clients can call them. Clients create the object by the fixed ProgId and
    /// Guid, so changing either breaks existing registrations.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmRldenBD.KNmRlden")]
    [Guid("8D8F3AF9-DBD7-4729-82EA-0F92CD7B9738")]
    [ComVisible(true)]
    
    public class KNmRlden : IKNmRlden, Midas.IAppServer, IDisposable
{
    /// <summary>
    /// Used instead of the exception's own text when a communication failure or timeout is
    /// reported. Some methods append it directly to the exception type's full name, and others
    /// insert two spaces first.
    /// </summary>
    string Message="El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

    /// <summary>
    /// Creates no channel, so com stays null until Set_Appserver runs.
    /// </summary>
    public KNmRlden()
    {
    }

    /// <summary>
    /// Reconnects using only stored state: the last server and service from Set_Appserver and the
    /// last login input from ProgramLogin. Only a login result of 1 raises an error. Because
    /// ProgramLogin returns 0 on a communication failure or timeout, a relogin that cannot reach
    /// the server does not throw here, and the caller goes on to retry on the new channel.
    /// </summary>
    private void InicializaServer()
    {
        Set_Appserver(g_server, g_service);
        // Example: if the service returns 1 with an error text, that text becomes the COMException
        // message. A result of 0, or any other value, lets the reconnect count as done.
        if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
        {
            throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }
    }

    public void Set_Appserver(string server, string service)
    {
        // Stored so that InicializaServer can rebuild an equivalent channel after a failure.
        g_server = server;
        g_service = service;
        // Each call creates a fresh channel and aborts the previous one. Because the service
        // contract requires a session, the login state lives on the new channel until
        // ProgramLogin runs again.
        ((System.ServiceModel.ICommunicationObject)com)?.Abort();
        com = new ServiceWrapper<IKNmRldenWCF>(server, service).Channel;
    }

    /// <summary>
    /// The first communication failure triggers one reconnect, relogin and retry. An exception
    /// thrown by the retry is not caught by the sibling handlers and leaves as a raw .NET
    /// exception, not a COMException. A timeout reconnects and logs in again without a retry.
    /// </summary>
    public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
    {
        object v;
        try
        {
            v = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
            // A null result becomes DBNull.Value, so the COM caller receives a variant Null rather
            // than an empty variant.
            return v == null ? DBNull.Value : v;
        }
        catch (System.ServiceModel.FaultException e)
        {
            // FaultException derives from CommunicationException, so this handler has to come
            // first. Server-side faults are reported with their own message and never trigger a
            // reconnect.
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException)
        {
            InicializaServer();
            v = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
            return v == null ? DBNull.Value : v;
        }
        catch (TimeoutException e)
        {
            // abrir sesión, antes de generar el mensaje, capcho para verificar que mientras abro el timeout no se espere mas
            // The server may already have applied the delta, so it is not sent again.
            InicializaServer();
            // The caller receives the timeout type name followed by the inactivity message, after
            // the session has already been rebuilt.
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
        }
    }

    private void OnChannelFaulted(object sender, EventArgs e)
    {
    }

    

    public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
    {
        // A null command text is sent as an empty string.
        if (CommandText == null)
        {
            CommandText = "";
        }

        // A DBNull Params is replaced by an empty string, which the next step wraps into a
        // one-element array.
        if (Params is DBNull)
        {
            Params = "";
        }

        // The contract takes object[]. Example: DBNull becomes {""}, an object[] {1, 2} passes
        // through unchanged, and a single value 5 becomes {5}.
        object[] param = Params is object[] ? (object[])Params : new object[] { Params };

        object vr;

        try
        {
            // The service may change param through ref, but that array is not handed back to the
            // caller.
            vr = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
            // After a successful call, the caller's ref Params is always set to an empty string.
            Params = "";
            return vr;
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException)
        {
            // abrir sesión, antes de generar el mensaje, capcho para verificar que mientras abro el timeout no se espere mas
            InicializaServer();
            // This repeats the request on the rebuilt channel with the same converted arguments.
            vr = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
            Params = "";
            return vr;
        }
        catch (TimeoutException)
        {
            // abrir sesión, antes de generar el mensaje, capcho para verificar que mientras abro el timeout no se espere mas
            InicializaServer();
            // Unlike AS_ApplyUpdates and EjecutarSQL, a timeout here reconnects and also repeats
            // the request.
            vr = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
            Params = "";
            return vr;
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
        }
    }

    public object AS_DataRequest(string ProviderName, object Data)
    {
        // A DBNull argument becomes a one-element array holding an empty string. Any other value
        // must already be an object[]. This cast runs before the try, so the handlers below do not
        // wrap a failed cast.
        object[] param = !(Data is DBNull) ? (object[])Data : new object[] { "" };

        try
        {
            return com.AS_DataRequest(ProviderName, param);
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException)
        {
            // abrir sesión, antes de generar el mensaje, capcho para verificar que mientras abro el timeout no se espere mas
            InicializaServer();
            // This single retry runs outside the try, so a second communication failure leaves the
            // method unconverted.
            return com.AS_DataRequest(ProviderName, param);
        }
        catch (TimeoutException e)
        {
            // A timeout here neither reconnects nor retries. The current channel is kept for the
            // next call.
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
        }
    }

    public object AS_GetProviderNames()
    {
        try
        {
            // On a communication failure the names are requested again after the reconnect and
            // relogin.
            return com.AS_GetProviderNames();
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException)
        {
            // abrir sesión, antes de generar el mensaje, capcho para verificar que mientras abro el timeout no se espere mas
            InicializaServer();
            return com.AS_GetProviderNames();
        }
        catch (TimeoutException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
        }
    }

    public object AS_GetParams(string ProviderName, ref object OwnerData)
    {
        try
        {
            // OwnerData travels by ref, so any value the service returns replaces the caller's
            // value.
            return com.AS_GetParams(ProviderName, ref OwnerData);
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException)
        {
            // abrir sesión, antes de generar el mensaje, capcho para verificar que mientras abro el timeout no se espere mas
            InicializaServer();
            // This retry passes OwnerData as it stands after the failed attempt.
            return com.AS_GetParams(ProviderName, ref OwnerData);
        }
        catch (TimeoutException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
        }
    }

    public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
    {
        try
        {
            // Row and RequestType go to the service unchanged. Only the exception handling differs
            // from a direct call.
            return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException)
        {
            // abrir sesión, antes de generar el mensaje, capcho para verificar que mientras abro el timeout no se espere mas
            InicializaServer();
            // This repeats the row request once on the rebuilt channel.
            return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
        }
        catch (TimeoutException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
        }
    }

    public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
    {
        try
        {
            // Params and OwnerData are passed by ref directly, with no DBNull or array conversion
            // as in AS_GetRecords.
            com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException e)
        {
            // A communication failure here is reported with its own message, with no reconnect or
            // retry.
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (TimeoutException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
        }
    }

    // Declaración de Variables
    // globales
    private IKNmRldenWCF com;
    /// <summary>
    /// The last login input, kept so InicializaServer can replay the login after a reconnect.
    /// </summary>
    object g_data_in;
    /// <summary>
    /// Receives the output of a replayed login. Nothing in this class reads it afterwards.
    /// </summary>
    object g_data_out;
    /// <summary>
    /// Receives the error text of a replayed login and becomes the COMException message when that
    /// login returns 1.
    /// </summary>
    string g_Txterror;
    /// <summary>
    /// The server and service from the latest Set_Appserver, reused on every reconnect.
    /// </summary>
    string g_server;
    string g_service;

    // Codigo de los métodos
    // CONEXION SERVIDOR -------------------

    // LOGIN INTERNO
    public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
    {
        try{
            // Stored before the call, so even a login that fails sets what later reconnects
            // replay.
            g_data_in = p_data_in;
            // A value that is not an object[] throws InvalidCastException, which the last handler
            // reports as a COMException.
            object[] param = (object[])p_data_in;
            object[] data_out;

            int salida = com.ProgramLogin(param, out data_out , out p_txtError);
            p_data_out = data_out;
            return salida;
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException e)
        {
            // Communication failures and timeouts are returned as 0, with the message in
            // p_txtError and a boxed 0 as output, rather than thrown.
            p_data_out = 0;
            p_txtError = e.Message;
            return 0;
        }
        catch (TimeoutException e)
        {
            p_data_out = 0;
            p_txtError = e.Message;
            return 0;
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
    }

    // METODO GENERICO
    public int Generic(object pDataIN, out object pDataOUT)
    {
        object[] param;
        if (pDataIN is DBNull)
        {
            // A DBNull input becomes a one-element array holding an empty string before the call.
            param = new object[1];
            param[0] = "";
        }
        else
        {
            // This cast is outside the try, so a non-array input is not converted by the handlers
            // below.
            param = (object[])pDataIN;
        }

        try
        {
            object[] data_out;
            // Both the service's return code and its output array are passed through unchanged.
            int codigo = com.Generic(param, out data_out);
            pDataOUT = data_out;

            return codigo;
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException e)
        {
            // Generic never reconnects: communication failures and timeouts both end in the
            // inactivity message.
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
        }
        catch (TimeoutException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
        }
    }

    // BUSCAR FECHA SERVIDOR
    public DateTime BuscarFechaServidor()
    {
        try
        {
            // Returns the date as the service reports it.
            return com.BuscarFechaServidor();
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException e)
        {
            // No reconnect: the type name, two spaces and the inactivity message are reported.
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (TimeoutException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
        }
    }

    // ACTUALIZAR SALIDAS
    public void ActualizarSalidas(string pStCodProg)
    {
        try
        {
            // The program code goes to the service unchanged.
            com.ActualizarSalidas(pStCodProg);
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (TimeoutException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
        }
    }

    // Buscar Path Programa
    public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
    {
        try
        {
            // The cast is inside the try, so a non-array argument is reported as a COMException
            // naming InvalidCastException.
            object[] param = (object[])pArrPrograma;
            
            object[] dataOut;
            // The remaining string arguments are forwarded unchanged, and only the output array is
            // returned to the caller.
            com.BuscarPathProgramaArreglo(param, pStParams, pStTipUsua, pStCodUsua, out dataOut);
            pDataOUT = dataOut;
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (TimeoutException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
        }
    }

    // Generar RMT
    public int GenerarRMT(object pDataIN)
    {
        try
        {
            object[] param = (object[])pDataIN;

            // Returns the service's integer result unchanged.
            return com.GenerarRMT(param);
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (TimeoutException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
        }
    }
    // Asigna Empresa
    public void AsignaEmpresa(object pDataIN)
    {
        try
        {
            object[] param = (object[])pDataIN;
            // Makes no reconnect on failure. Any communication problem is reported to the COM
            // caller.
            com.AsignaEmpresa(param);
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (TimeoutException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
        }
    }

    public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
    {
        try
        {
            object[] param = (object[])pDataIN;
            object[] dataOut;

            // The service's return value and error text reach the caller directly.
            int salida = com.EjecutarSQL(param, out dataOut, out pStError);
            pDataOUT = dataOut;
            return salida;
        }
        catch (System.ServiceModel.FaultException e)
        {
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException)
        {
            // abrir sesión, antes de generar el mensaje, capcho para verificar que mientras abro el timeout no se espere mas
            InicializaServer();
            // The try block's locals are out of scope here, so the input is cast again before the
            // single retry on the rebuilt channel.
            object[] param = (object[])pDataIN;
            object[] dataOut;

            int salida = com.EjecutarSQL(param, out dataOut, out pStError);
            pDataOUT = dataOut;
            return salida;
        }
        catch (TimeoutException e)
        {
            // abrir sesión, antes de generar el mensaje, capcho para verificar que mientras abro el timeout no se espere mas
            // The server may already have run the statement, so it is not sent again.
            InicializaServer();
            // The session is rebuilt first, so the next call uses a fresh channel even though this
            // one reports the timeout.
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (Exception e)
        {
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
        }
    }

    public int DiasTrabajados(object pDataIn, out object pDataOut, out string pStError){
        try{
            // The cast is inside the try, so a wrong input type surfaces as a COMException with
            // the type name.
            object[] param = (object[])pDataIn;
            object[] datosOut;

            // The return value, output array and error text are passed back as the service gives
            // them.
            int salida = com.DiasTrabajados(param, out datosOut, out pStError);
            pDataOut = datosOut;
            return salida;
        }
        catch (System.ServiceModel.FaultException e){
            throw new System.Runtime.InteropServices.COMException(e.Message);
        }
        catch (System.ServiceModel.CommunicationException e){
            // There is no reconnect here; the caller must recover the session itself.
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (TimeoutException e){
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
        }
        catch (Exception e){
            throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
        }
    }


        /// <summary>
        /// Following the WCF rule, a faulted channel must be aborted because Close on it throws.
        /// Only the current channel is released, since Set_Appserver aborts the channels it
        /// replaces.
        /// </summary>
        public void Dispose()
        {
            // com is still null when Set_Appserver was never called, and then there is nothing to
            // release.
            if (com != null)
            {
                if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)com).Abort();
                }
                else
                {
                    ((System.ServiceModel.Channels.IChannel)com).Close();
                }
            }
        }
    }
}
