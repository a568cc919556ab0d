/*
 * Opens a TCP connection to a literal IP address and port, runs a TLS 1.2 client handshake over
 * it, reports the negotiated parameters and writes data to the encrypted stream. Callers either
 * call ClientConnect and then ClientAuthenticate, or call Setup_Tls, which does both steps in one
 * call. Both paths first tear down any earlier connection with DestroyStream and build the socket
 * with SetupClient. One timeout in seconds covers both the connect and the handshake, and the
 * handshake gets only the milliseconds left after connecting. Certificate checks go through the
 * static ValidateServerCertificate, which stores failure details in the static reason field that
 * handshake error messages append.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Text;

class TLS : IDisposable
{
    /// <summary>
    /// Static and shared by all instances; when true, ValidateServerCertificate accepts any
    /// certificate without looking at the policy errors.
    /// </summary>
    public static bool m_SkipCertValidation;

    /// <summary>
    /// Set by ClientConnect and read by ClientAuthenticate to work out the handshake's remaining
    /// time; m_CreateTimeout holds milliseconds.
    /// </summary>
    public DateTime m_StartConnect;
    public int m_CreateTimeout;

    /// <summary>
    /// Static, so a validation on any instance replaces the text left by another.
    /// </summary>
    public static string reason;

    public TcpClient client;
    public SslStream sslStream;
    /// <summary>
    /// Set only by ClientAuthenticate; Setup_Tls keeps its wrapper in a local instead.
    /// </summary>
    public SocketTimeoutSuppressedStream lSuppressedStream;

    public TLS()
    {

    }



    private void ReleaseResources()
    {
        DestroyStream();
    }



    /// <summary>
    /// Validate the Certificate
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool ValidateServerCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {

        // Cleared first so that a later successful validation leaves no stale failure text.
        reason = "";

        if (m_SkipCertValidation)
            return true;

        if (sslPolicyErrors == SslPolicyErrors.None)
            return true;

        // Chain entries are joined with no separator between them, e.g.
        // RemoteCertificateChainErrors plus one UntrustedRoot status gives
        // "RemoteCertificateChainErrors UntrustedRoot <info>".
        string reasons = " ";

        if (chain != null)
        {
            for (int index = 0; index < chain.ChainStatus.Length; index++)
            {
                X509ChainStatus certError = chain.ChainStatus[index];
                reasons += certError.Status + " " + certError.StatusInformation;
            }
        }

        reason = sslPolicyErrors + reasons;

        // Returning false makes the handshake fail with an AuthenticationException, and the catch
        // blocks then add this reason to their message.
        return false;
    }



    /// <summary>
    /// Each Get_ accessor casts an SslStream enum to Int32 and needs a completed handshake, because
    /// sslStream is null before one.
    /// </summary>
    public Int32 Get_TlsProtocol()
    {
        SslProtocols result = sslStream.SslProtocol;
        GC.KeepAlive(this);
        return (Int32)result;

    }


    public Int32 Get_Cipher()
    {
        CipherAlgorithmType result = sslStream.CipherAlgorithm;
        GC.KeepAlive(this);
        return (Int32)result;

    }


    public Int32 Get_HashAlgorithm()
    {
        HashAlgorithmType result = sslStream.HashAlgorithm;
        GC.KeepAlive(this);
        return (Int32)result;

    }


    public Int32 Get_KeyExchangeAlgorithm()
    {
        ExchangeAlgorithmType result = sslStream.KeyExchangeAlgorithm;
        GC.KeepAlive(this);
        return (Int32)result;

    }


    public String Get_AuthenticationAlgorithm()
    {
        X509Certificate2 cert;

        string authenticationAlgorithm;

        // The result is the friendly name of the server key's algorithm OID, such as "RSA".
        cert = new X509Certificate2(sslStream.RemoteCertificate);

        if (cert != null)
            authenticationAlgorithm = cert.PublicKey.Oid.FriendlyName;
        else
            authenticationAlgorithm = "";

        GC.KeepAlive(this);
        return authenticationAlgorithm;

    }


    [return: MarshalAs(UnmanagedType.U1)]
    public System.Boolean CanWrite()
    {
        bool result = sslStream.CanWrite;
        GC.KeepAlive(this);
        return result;
    }


    [return: MarshalAs(UnmanagedType.U1)]
    public System.Boolean CanRead()
    {
        bool result = sslStream.CanRead;
        GC.KeepAlive(this);
        return result;
    }


    /// <summary>
    /// Returns the operating-system handle of the socket under the TcpClient.
    /// </summary>
    public IntPtr GetLocalSocket()
    {
        IntPtr result = client.Client.Handle;
        GC.KeepAlive(this);
        return result;
    }


    // Establishes a new connection to the specified server:port
    public void ClientConnect(string ip, Int32 port, [MarshalAs(UnmanagedType.U1)] Boolean keepalive_enabled, Int32 tcp_keepalive_idle_time, Int32 tcp_keepalive_interval, Int32 create_timeout)
    {

        IPAddress ipAddress = null;

        // Closes and drops any earlier connection before a new socket is made.
        DestroyStream();

        // Only literal addresses parse, so host names fail here; the parsed family chooses an IPv4
        // or IPv6 socket.
        if (!IPAddress.TryParse(ip, out ipAddress))
        {
            throw new System.Exception("Failed to parse IP address " + ip);
        }

        SetupClient(ipAddress.AddressFamily, keepalive_enabled, tcp_keepalive_idle_time, tcp_keepalive_interval);

        m_StartConnect = DateTime.Now;
        // Seconds become milliseconds, e.g. 10 becomes 10000.
        m_CreateTimeout = create_timeout * 1000;
        try
        {
            // Wait returns false on timeout; that exception is thrown inside the try, so the catch
            // below rethrows it as "Failed to connect a socket Failed to connect a socket at
            // time".
            if (!client.ConnectAsync(ip, port).Wait(m_CreateTimeout))
            {
                throw new System.Exception("Failed to connect a socket at time");
            }
        }
        catch (System.Exception exc)
        {
            string extraInfo = "";

            // Wait wraps task failures in an AggregateException, so the SocketException is the
            // inner one; only that exact type matches, and its ErrorCode is appended.
            if (exc.InnerException != null && exc.InnerException.GetType() == typeof(SocketException))
            {
                SocketException sockExc = (SocketException)exc.InnerException;
                extraInfo = " Error code: ";

                throw new System.Exception("Failed to connect a socket! " + exc.Message + extraInfo + sockExc.ErrorCode);
            }

            // unknown failure
            throw new System.Exception("Failed to connect a socket " + exc.Message);
        }

        GC.KeepAlive(this);
    }
    // Authenticate as a client over an established socket
    public void ClientAuthenticate(string sni, [MarshalAs(UnmanagedType.U1)] Boolean checkCertRevocation)
    {
        // Needs the client from a successful ClientConnect.
        NetworkStream streamToServer = client.GetStream();

        lSuppressedStream = new SocketTimeoutSuppressedStream(streamToServer);

        try
        {
            sslStream = new SslStream(lSuppressedStream, false, new RemoteCertificateValidationCallback(ValidateServerCertificate));
        }
        catch (Exception exc)
        {
            throw new System.Exception("Failed to create SslStream " + exc.Message);
        }

        // Time is measured from the start of the connect, so any gap between the two calls also
        // uses up the budget.
        TimeSpan elapsed = DateTime.Now - m_StartConnect;
        double left = m_CreateTimeout;
        // E.g. a 10000 ms budget with a 2300 ms connect leaves 7700; once the budget is spent this
        // clamps to 0, and Wait(0) then succeeds only if the handshake has already finished.
        int authTimeout = Math.Max(0, (Int32)(left - elapsed.TotalMilliseconds));

        bool ssl_timedout = false;
        try
        {
            // No client certificates, TLS 1.2 only; sni is passed as the target host and
            // revocation checking follows the argument.
            if (!sslStream.AuthenticateAsClientAsync(sni, null, SslProtocols.Tls12, checkCertRevocation).Wait(authTimeout))
            {
                // The timeout is only flagged here so the catch below does not wrap it; it is
                // thrown after the try with the budget that was used.
                ssl_timedout = true;
            }
        }
        catch (Exception exc)
        {
            string extraInfo = "";

            if (exc.InnerException != null && exc.InnerException.GetType() == typeof(SocketException))
            {
                SocketException sockExc = (SocketException)exc.InnerException;
                extraInfo = " Error code: ";

                throw new System.Exception("Failed to Authenticate! " + exc.Message + extraInfo + sockExc.ErrorCode);
            }

            // A rejected certificate lands here, and the message ends with the reason text left by
            // ValidateServerCertificate.
            if (exc.InnerException != null && exc.InnerException.GetType() == typeof(AuthenticationException))
            {
                AuthenticationException authExc = (AuthenticationException)exc.InnerException;
                string msg;
                if (authExc.InnerException == null)
                {
                    msg = "Failed to Authenticate! " + authExc.Message + " reason: " + reason;
                }
                else
                {
                    msg = "Failed to Authenticate! " + authExc.Message + authExc.InnerException.Message + " reason: " + reason;
                }

                throw new System.Exception(msg);
            }


            // Any other failure keeps its own message plus the inner message, if there is one.
            string innerEx = "";
            if (exc.InnerException != null)
            {
                innerEx = exc.InnerException.Message;
            }

            throw new System.Exception("Failed to Authenticate! " + exc.Message + innerEx);
        }

        if (ssl_timedout)
            throw new System.Exception("Failed to Authenticate at time: " + authTimeout);

        GC.KeepAlive(this);
    }
    // 
    public void Setup_Tls(string ip, Int32 port, string sni, [MarshalAs(UnmanagedType.U1)]  Boolean keepalive_enabled, Int32 tcp_keepalive_idle_time, Int32 tcp_keepalive_interval, Int32 create_timeout)
    {
        // Does the work of ClientConnect and ClientAuthenticate in one call, but keeps the start
        // time and stream wrapper in locals, leaves m_StartConnect, m_CreateTimeout and
        // lSuppressedStream unchanged, and always checks revocation.
        bool timedout = false;

        IPAddress ipAddress = null;

        DestroyStream();

        if (!IPAddress.TryParse(ip, out ipAddress))
        {
            throw new System.Exception("Failed to parse IP address " + ip);
        }

        SetupClient(ipAddress.AddressFamily, keepalive_enabled, tcp_keepalive_idle_time, tcp_keepalive_interval);

        DateTime start = DateTime.Now;
        // The parameter is reused to hold milliseconds, and that value is the handshake budget
        // below.
        create_timeout = create_timeout * 1000;
        try
        {
            if (!client.ConnectAsync(ip, port).Wait(create_timeout))
            {
                throw new System.Exception("Failed to connect a socket at time");
            }
        }
        catch (System.Exception exc)
        {
            string extraInfo = "";

            if (exc.InnerException != null && exc.InnerException.GetType() == typeof(SocketException))
            {
                SocketException sockExc = (SocketException)exc.InnerException;
                extraInfo = " Error code: ";

                throw new System.Exception("Failed to connect a socket! " + exc.Message + extraInfo + sockExc.ErrorCode);
            }

            // unknown failure
            throw new System.Exception("Failed to connect a socket " + exc.Message);
        }

        SocketTimeoutSuppressedStream suppressedStream = new SocketTimeoutSuppressedStream(client.GetStream());

        try
        {
            sslStream = new SslStream(suppressedStream, false, new RemoteCertificateValidationCallback(ValidateServerCertificate));
        }
        catch (Exception exc)
        {
            throw new System.Exception("Failed to create SslStream " + exc.Message);
        }

        TimeSpan elapsed = DateTime.Now - start;
        double left = create_timeout;
        int authTimeout = Math.Max(0, (Int32)(left - elapsed.TotalMilliseconds));

        try
        {
            // Revocation checking is fixed to true here, unlike in ClientAuthenticate.
            if (!sslStream.AuthenticateAsClientAsync(sni, null, SslProtocols.Tls12, true).Wait(authTimeout))
            {
                timedout = true;
            }
        }
        catch (Exception exc)
        {
            string extraInfo = "";

            if (exc.InnerException != null && exc.InnerException.GetType() == typeof(SocketException))
            {
                SocketException sockExc = (SocketException)exc.InnerException;
                extraInfo = " Error code: ";

                throw new System.Exception("Failed to Authenticate! " + exc.Message + extraInfo + sockExc.ErrorCode);
            }

            if (exc.InnerException != null && exc.InnerException.GetType() == typeof(AuthenticationException))
            {
                AuthenticationException authExc = (AuthenticationException)exc.InnerException;

                string msg;
                if (authExc.InnerException == null)
                {
                    msg = "Failed to Authenticate! " + authExc.Message + " reason: " + reason;
                }
                else
                {
                    msg = "Failed to Authenticate! " + authExc.Message + authExc.InnerException.Message + " reason: " + reason;
                }

                throw new System.Exception(msg);
            }


            string innerEx = "";
            if (exc.InnerException != null)
            {
                innerEx = exc.InnerException.Message;
            }


            throw new System.Exception("Failed to Authenticate! " + exc.Message + innerEx);
        }

        if (timedout)
            throw new System.Exception("Failed to Authenticate at time: " + authTimeout);

        GC.KeepAlive(this);
    }
    // 
    public Int32 Send_Tls(Byte[] dnsReqBytes)
    {
        // Writes the whole array and flushes it, so the data goes out before the method returns;
        // it returns 0 on success and turns any failure into an exception.
        try
        {
            sslStream.Write(dnsReqBytes);
            sslStream.Flush();
        }
        catch (Exception exc)
        {
            throw new System.Exception("Failed to write SSL stream!" + exc.Message);
        }

        GC.KeepAlive(this);
        return 0;
    }


    public void SetupClient(AddressFamily af, [MarshalAs(UnmanagedType.U1)] Boolean keepalive_enabled, Int32 tcp_keepalive_idle_time, Int32 tcp_keepalive_interval)
    {
        client = new TcpClient(af);
        // Sets both socket buffers to 4096 bytes.
        client.SendBufferSize = 4096;
        client.ReceiveBufferSize = 4096;
        if (keepalive_enabled)
        {
            UInt32 dummy = 0;

            int sizeOfUint = Marshal.SizeOf(dummy);

            // Twelve bytes hold three uints: on flag, idle time and probe interval, both in
            // milliseconds, in machine byte order; e.g. idle 30 and interval 5 give 1, 30000 and
            // 5000.
            byte[] keepAlive = new byte[sizeOfUint * 3];

            // On
            Buffer.BlockCopy(BitConverter.GetBytes((uint)1), 0, keepAlive, 0, sizeOfUint);

            // Idle time before the first probe (in milliseconds)
            Buffer.BlockCopy(BitConverter.GetBytes((uint)(tcp_keepalive_idle_time * 1000)), 0, keepAlive, sizeOfUint, sizeOfUint);

            // Then send at intevals of... (in milliseconds)
            Buffer.BlockCopy(BitConverter.GetBytes((uint)(tcp_keepalive_interval * 1000)), 0, keepAlive, sizeOfUint * 2, sizeOfUint);

            // KeepAliveValues passes this buffer to the socket as its keepalive settings.
            client.Client.IOControl(IOControlCode.KeepAliveValues, keepAlive, null);
        }
        GC.KeepAlive(this);
    }



    /// <summary>
    ///  Destroy the Stream
    /// </summary>
    public void DestroyStream()
    {
        // Both references are set to null, so calling this again, or before any connect, does
        // nothing more; lSuppressedStream keeps its reference.
        if (sslStream != null)
        {
            sslStream.Close();
            sslStream = null;
        }

        client?.Close();
        client = null;

        // Forces collections of generations 0, 1 and 2 on every teardown, which includes every
        // ClientConnect and Setup_Tls call.
        GC.Collect(0, GCCollectionMode.Forced);
        GC.Collect(1, GCCollectionMode.Forced);
        GC.Collect(2, GCCollectionMode.Forced);

        GC.KeepAlive(this);
    }

    /// <summary>
    /// With disposing false nothing is released; the class declares no finalizer.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            DestroyStream();
        }
    }

    /// <summary>
    /// Runs the managed cleanup, then tells the runtime not to finalize this object.
    /// </summary>
    public void Dispose() /* Implements System.IDisposable.Dispose */
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
