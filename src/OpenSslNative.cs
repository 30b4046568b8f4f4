/*
 * Wraps the OpenSSL libssl and libcrypto C functions through P/Invoke and builds server-side TLS
 * contexts that are kept in a table keyed by host name. The static constructor initialises the
 * library. CreateServerContext then creates a context from PEM certificate and key files, installs
 * the temporary-RSA and SNI callbacks, sets protocol option bits and records the context for each
 * host in dict_certs, also choosing DefaultContext. During a handshake the SNI callback looks up
 * the client's requested name in that same table and moves the connection onto the matching
 * context. ReadExact and WriteAll loop over SSL_read and SSL_write and turn SSL_get_error results
 * and errno into a byte count or -1.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Mono.Unix.Native;

namespace Hosting
{
    [ComVisible (false)]
    //
    //  SSL_API 
    // 
    //    tip: The link write in the follow annotation for the documention of OpenSSL,website:
    //    https://www.openssl.org/docs/ssl/ssl.h             
    static class OpenSslNative
    {
        /// <summary>
        /// Public exponent passed to RSA_generate_key when OnGenerateKeyCallback has to build a key
        /// for a length it has no stored key for.
        /// </summary>
        private const int RsaExponent = 65537;
        private const string libc = "libc";
        private const string libssl = "libssl";
        /// <summary>
        /// Name type passed to SSL_get_servername so that GetSSLHostName asks for the host-name
        /// entry of the SNI extension.
        /// </summary>
        private const int SSL_TLSEXT_NAMETYPE_host_name = 0;
        /// <summary>
        /// Bit that ssl_locking_function tests, as the literal 1, to decide between locking and
        /// unlocking a mutex.
        /// </summary>
        private const int CRYPTO_LOCK = 1;
        private const int CRYPTO_READ = 2;
        private const int CRYPTO_WRITE = 4;

        /// SSL_CTX_set_cipher_list: define ciphers in the context
        [DllImport (libssl, EntryPoint = "SSL_CTX_set_cipher_list", SetLastError=true)]
        public static extern int 
            SslCtxSetCipherList (IntPtr handle, [MarshalAs (UnmanagedType.LPStr)]string cipherString);
        /// SSL_set_cipher_list: define ciphers in the handle
        [DllImport (libssl, EntryPoint = "SSL_set_cipher_list", SetLastError=true)]
        public static extern int
            SslSetCipherList (IntPtr handle, [MarshalAs (UnmanagedType.LPStr)]string cipherString);
        
        /* ctx, ssl need this callback for generating a temporary RSA key when performing
         * RSA based operations.  The RSA 'exp' value can be 512 or 1024.
         * Use SSL_CTX_set_tmp_rsa_callback to set this in a handle.
         */
        [DllImport (libssl, SetLastError=true)]
        public static extern void
            SSL_CTX_set_tmp_rsa_callback (IntPtr handle, [MarshalAs (UnmanagedType.FunctionPtr)]Func<IntPtr, int, int, IntPtr> rsa_callback);

        /// <summary>
        /// OnGenerateKeyCallback calls this with null progress callback and argument, and the
        /// exponent value cast to a pointer as e.
        /// </summary>
        [DllImport ("libcrypto", EntryPoint = "RSA_generate_key", SetLastError=true)]
        public static extern unsafe IntPtr
            RsaGenerateKey (int bits, IntPtr e, void* callback, void* cb_arg);
        
        /// SSL_library_init: registers the available SSL/TLS ciphers and digests.
        [DllImport (libssl, EntryPoint = "SSL_library_init", SetLastError=true)]
        public static extern void
            SslLibraryInit ();
        
        /// SSL_load_error_strings: registers all error strings supported by OpenSSL
        [DllImport (libssl, EntryPoint = "SSL_load_error_strings", SetLastError=true)]
        public static extern void 
            SslLoadErrorStrings ();

        /// TLSv1_server_method: a TLS method for servers.
        [DllImport (libssl, EntryPoint = "TLSv1_server_method", SetLastError = true)]
        public static extern IntPtr
            Tlsv1ServerMethod ();

        /// <summary>
        /// CreateServerContext does not use the version-specific methods; it starts from the SSLv23
        /// method and narrows versions through option bits in SetSslProtocols.
        /// </summary>
        [DllImport (libssl, EntryPoint = "TLSv1_1_server_method", SetLastError = true)]
        public static extern IntPtr
            Tlsv11ServerMethod ();

        [DllImport (libssl, EntryPoint = "TLSv1_2_server_method", SetLastError = true)]
        public static extern IntPtr
            Tlsv12ServerMethod ();

        /// SSLv3_server_method: a SSLv3 method for servers.
        [DllImport (libssl, EntryPoint = "SSLv3_server_method", SetLastError=true)]
        public static extern IntPtr 
            Sslv3ServerMethod ();
        
        /// SSLv23_server_method: a SSLv2/SSLv3 compatible method for servers.
        [DllImport (libssl, EntryPoint = "SSLv23_server_method", SetLastError=true)]
        public static extern IntPtr 
            Sslv23ServerMethod ();
        
        /// SSL_CTX_new: creating a new SSL_CTX object as a framework to establish TLS/SSL.
        [DllImport (libssl, EntryPoint = "SSL_CTX_new", SetLastError=true)]
        public static extern IntPtr 
            SslCtxNew (IntPtr method);
        
        /// SSL_CTX_free: free a SSL_CTX object
        [DllImport (libssl, EntryPoint = "SSL_CTX_free", SetLastError=true)]
        public static extern void 
            SslCtxFree (IntPtr handle);

        /// SSL_CTX_use_certificate_file: loads the first certificate stored in file into ctx
        [DllImport (libssl, EntryPoint = "SSL_CTX_use_certificate_file", SetLastError=true)]
        public static extern unsafe int 
            SslCtxUseCertificateFile (IntPtr handle, void* file, SslFileType type);
        
        /// SSL_CTX_use_certificate_file: loads the first certificate stored in file into ctx
        [DllImport (libssl, EntryPoint = "SSL_CTX_use_certificate_file", SetLastError=true)]
        public static extern int 
            SslCtxUseCertificateFile (IntPtr handle, [MarshalAs (UnmanagedType.LPStr)]string file, SslFileType type);

        /// SSL_CTX_use_PrivateKey_file: loads the first certificate private key into ctx
        [DllImport (libssl, EntryPoint = "SSL_CTX_use_PrivateKey_file", SetLastError=true)]
        public static extern unsafe int  
            SslCtxUsePrivateKeyFile (IntPtr handle, void* file, SslFileType type);
        
        /// SSL_CTX_use_PrivateKey_file: loads the first certificate private key into ctx
        [DllImport (libssl, EntryPoint = "SSL_CTX_use_PrivateKey_file", SetLastError=true)]
        public static extern int 
            SslCtxUsePrivateKeyFile (IntPtr handle, [MarshalAs (UnmanagedType.LPStr)]string file, SslFileType type);
 
        /// SSL_CTX_load_verify_locations: function specifies the locations for ctx, at which CA certificates
        //  for verification purpose are located
        [DllImport (libssl, EntryPoint = "SSL_CTX_load_verify_locations", SetLastError=true)]
        public static extern unsafe int 
            SslCtxLoadVerifyLocations (IntPtr handle, void* CAfile, void* CApath);
        
        /// SSL_CTX_load_verify_locations: function specifies the locations for ctx, at which CA certificates
        //  for verification purpose are located
         [DllImport (libssl, EntryPoint = "SSL_CTX_load_verify_locations", SetLastError=true)]
        public static extern int 
            SslCtxLoadVerifyLocations (IntPtr handle, [MarshalAs (UnmanagedType.LPStr)]string CAfile, [MarshalAs (UnmanagedType.LPStr)]string CApath);

        /// SSL_CTX_set_verify_depth: sets the maximum depth for the certificate chain verification that shall be allowed for ctx.
        [DllImport (libssl, EntryPoint = "SSL_CTX_set_verify_depth", SetLastError=true)]
        public static extern void 
            SslCtxSetVerifyDepth (IntPtr handle, int depth);

        /// SSL_CTX_set_verify: set passing client certificate file
        //  mode: SSL_VERIFY_PEER, SSL_VERIFY_FAIL_IF_NO_PEER_CERT, SSL_VERIFY_CLIENT_ONCE
        //  callback: just ignore it, default callbak is using.
        [DllImport (libssl, EntryPoint = "SSL_CTX_set_verify", SetLastError=true)]
        public static extern void 
            SslCtxSetVerify (IntPtr handle, int mode, [MarshalAs (UnmanagedType.FunctionPtr)]Func<int, IntPtr, int> callback);


        /// SSL_CTX_check_private_key: return 1 or 0
        [DllImport (libssl, EntryPoint = "SSL_CTX_check_private_key", SetLastError=true)]
        public static extern int 
            SslCtxCheckPrivateKey (IntPtr ctx);

        /// SSL_CTX_set_session_id_context: id must be identical around re-starting
        //  the process, This function needed together with openssl_ctx_set_verify().
        [DllImport (libssl, EntryPoint = "SSL_CTX_set_session_id_context", SetLastError=true)]
        public static extern unsafe int 
            SslCtxSetSessionIdContext (IntPtr handle, char* id, int len);

        /// SSL_new: creates a new SSL structure for each sockets if enable SSL/TLS
        [DllImport (libssl, EntryPoint = "SSL_new", SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr 
            SslNew (IntPtr ctx);

        /// SSL_set_fd: connect the SSL object with a file descriptor
        [DllImport (libssl, EntryPoint = "SSL_set_fd", SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int 
            SslSetFd (IntPtr handle, int sockfd);

        /// SSL_get_fd: return the file description which is linked to the SSL object.
        [DllImport (libssl, EntryPoint = "SSL_get_fd", SetLastError=true)]
        public static extern int
            SslGetFd (IntPtr handle);
        
        /// SSL_accept: waiting for a TLS/SSL client to initiate the TLS/SSL handshake 
        [DllImport (libssl, EntryPoint = "SSL_accept", SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int 
            SslAccept (IntPtr handle);
        
        /// SSL_connect: initiate the TLS/SSL handshake with an TLS/SSL server
        [DllImport (libssl, EntryPoint = "SSL_connect", SetLastError=true)]
        public static extern int 
            SslConnect (IntPtr handle);
        
        /// SSL_shutdown: Shuts down an active TLS/SSL connection, It already send "close_notify" to ssl client.
        [DllImport (libssl, EntryPoint = "SSL_shutdown", SetLastError=true)]
        public static extern int 
            SslShutdown (IntPtr handle);
        
        /// SSL_free: free a SSL object
        [DllImport (libssl, EntryPoint = "SSL_free", SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void 
            SslFree (IntPtr handle);
        
        /// SSL_peek: Looks at bytes from an active TLS/SSL connection
        [DllImport (libssl, EntryPoint = "SSL_peek", SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern unsafe int  
            SslPeek (IntPtr handle, byte *buf, int len);
        
        /// SSL_read: Reads bytes from an active TLS/SSL connection.
        [DllImport (libssl, EntryPoint = "SSL_read", SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern unsafe int  
            SslRead (IntPtr handle, byte *buf, int len);
        
        /// SSL_write: Writes bytes from an active TLS/SSL connection.
        [DllImport (libssl, EntryPoint = "SSL_write", SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern unsafe int  
            SslWrite (IntPtr handle, byte *buf, int len);

        /// SSL_want: returns the SSL or BIO for which I/O is needed when setting SSL_ERROR_WANT_READ or SSL_ERROR_WANT_WRITE.
        [DllImport (libssl, EntryPoint = "SSL_want", SetLastError=true)]
        public static extern SslWantState
            SslWant (IntPtr handle);

        /// SSL_get_error: returns the SSL_ERROR_WANT_READ> SSL_ERROR_WANT_WRITE,or other
        // the returned value is according to the enum of SslErrorCode.
        [DllImport (libssl, EntryPoint = "SSL_get_error", SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern SslErrorCode 
            SslGetError (IntPtr handle, int error);
                   
        /// ERR_print_errors_fp: print all of errors from openssl in the stderr pipe.
        [DllImport (libssl, EntryPoint = "ERR_print_errors_fp", SetLastError=true)]
        public static extern void 
            ErrPrintErrorsFp (int pipeHandle);

        /// ERR_get_error: return the error code
        [DllImport (libssl, EntryPoint = "ERR_get_error", SetLastError=true)]
        public static extern UInt64
            ErrGetError ();

        /// ERR_error_string: get the details of error code
        [DllImport (libssl, EntryPoint = "ERR_error_string", SetLastError=true)]
        public static extern unsafe void*
            ErrErrorString (UInt64 err, byte* buf);

        /// ERR_error_string_n: get the details of error code
        [DllImport (libssl, EntryPoint = "ERR_error_string_n", SetLastError=true)]
        public static extern unsafe void
            ErrErrorStringN (UInt64 err, byte* buf, int n);

        /// CRYPTO_set_locking_callback:
        [DllImport (libssl, SetLastError=true)]
        private static extern void 
            CRYPTO_set_locking_callback([MarshalAs (UnmanagedType.FunctionPtr)]Action<int, int, IntPtr, int> callback);
        /// <summary>
        /// Receives threadIdCallback, so OpenSSL identifies threads by pthread_self; it is
        /// installed together with the locking callback.
        /// </summary>
        [DllImport (libssl, SetLastError=true)]
        private static extern void 
            CRYPTO_set_id_callback([MarshalAs (UnmanagedType.FunctionPtr)]Func<UIntPtr> callback);

        /// CRYPTO_num_lock:
        [DllImport (libssl, SetLastError=true)]
        private static extern int 
            CRYPTO_num_locks();

        /// SSL_CTX_callback_ctrl:
        [DllImport (libssl, SetLastError=true)]
        private static extern int 
            SSL_CTX_callback_ctrl (IntPtr handle, int cmd, IntPtr fp);
        
        /// SSL_CTX_ctrl:
        [DllImport (libssl, SetLastError=true)]
        private static extern int 
            SSL_CTX_ctrl (IntPtr handle, int cmd, int larg, IntPtr parg);

        /// SSL_set_SSL_CTX:
        [DllImport (libssl, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern IntPtr
            SSL_set_SSL_CTX (IntPtr handle, IntPtr ctx);

        /// SSL_get_SSL_CTX:
        [DllImport (libssl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern IntPtr
            SSL_get_SSL_CTX (IntPtr handle);
        
        /// SSL_get_servername:
        [DllImport (libssl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static unsafe extern sbyte*
            SSL_get_servername (IntPtr handle, int type);
        
        /// SSL_state:
        [DllImport (libssl, SetLastError = true)]
        private static extern int
            SSL_state (IntPtr handle);
        
        /// SSL_get_version:
        [DllImport (libssl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern IntPtr
            SSL_get_version (IntPtr handle);

        /// pthread_self:
        [DllImport (libc, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern UIntPtr
            pthread_self ();

        /// pthread_mutex_init:
        [DllImport (libc, SetLastError=true)]
        private static extern int
            pthread_mutex_init (IntPtr mutex, IntPtr attr);

        /// pthread_mutex_lock:
        [DllImport (libc, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int
            pthread_mutex_lock (IntPtr mutex);

        /// pthread_mutex_unlock:
        [DllImport (libc, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int
            pthread_mutex_unlock (IntPtr mutex);

        /// pthread_mutex_destroy:
        [DllImport (libc, SetLastError=true)]
        private static extern int
            pthread_mutex_destroy (IntPtr mutex);

        /// <summary>
        /// Maps each registered host name to the SSL_CTX that serves it; CreateServerContext writes
        /// it and OpenSSL's SNI callback reads it during handshakes, and one context may appear
        /// under several hosts.
        /// </summary>
        private static ConcurrentDictionary<string, IntPtr> dict_certs;
        /// <summary>
        /// Stored temporary RSA keys that OnGenerateKeyCallback returns for 512, 1024 and 2048-bit
        /// requests; each starts as IntPtr.Zero.
        /// </summary>
        private static IntPtr DefCtx_512 = IntPtr.Zero;
        private static IntPtr DefCtx_1024 = IntPtr.Zero;
        private static IntPtr DefCtx_2048 = IntPtr.Zero;
        /// <summary>
        /// Fallback context chosen by CreateServerContext: set by a "*" host, by the first
        /// registered host while it is still zero, or moved to the replacement when the context it
        /// points at is replaced.
        /// </summary>
        internal static IntPtr DefaultContext = IntPtr.Zero;
        // Native code keeps these callbacks for the life of the process, so their delegates must live as long.
        private static readonly Func<IntPtr, int, int, IntPtr> generateKeyCallback = OnGenerateKeyCallback;
        private static readonly Func<IntPtr, IntPtr, IntPtr, SniCallbackResult> serverNameCallback = OnServerNameCallback;
        /// <summary>
        /// pthread_self itself serves as OpenSSL's thread-id callback.
        /// </summary>
        private static readonly Func<UIntPtr> threadIdCallback = pthread_self;
        private static readonly Action<int, int, IntPtr, int> lockingCallback = ssl_locking_function;
        /// <summary>
        /// Runs once before the first use of any static member, so the library and its error
        /// strings are initialised before any context is created or any error text is read.
        /// </summary>
        static OpenSslNative ()
        {
            dict_certs = new ConcurrentDictionary<string, IntPtr> ();
            SslLibraryInit ();
            SslLoadErrorStrings ();
        }

        /// <summary>
        /// Builds a server SSL_CTX from PEM certificate and key files and registers it for each
        /// given host. It throws on empty arguments, on missing files and when the certificate, the
        /// key or the cipher list is rejected.
        /// </summary>
        public static unsafe IntPtr CreateServerContext (string certFile, string keyFile, string sslProtocols, string[] hosts, string ciphers = null)
        {
            // A null or empty path for either file throws ArgumentNullException before any native
            // call is made.
            if(string.IsNullOrEmpty (certFile) || string.IsNullOrEmpty (keyFile))
            {
                throw new ArgumentNullException ();
            }
            
            if(!File.Exists (certFile) || !File.Exists (keyFile) )
            {
                throw new Exception ("Can't find certificate file or private key file.");
            }
            
            // Starts from the version-flexible SSLv23 server method; SetSslProtocols later decides
            // which versions stay enabled.
            IntPtr ctx = SslCtxNew (Sslv23ServerMethod ());
            if(ctx == IntPtr.Zero)
            {
                throw new Exception ("Create ssl ctx failure. error:" + GetErrorString (ErrGetError ()));
            }
            
            // The certificate file also serves as the CA file for peer verification, with no CA
            // directory, and chains are verified to a depth of 10.
            SslCtxLoadVerifyLocations (ctx, certFile, (string)null);
            SslCtxSetVerifyDepth (ctx, 10);

            // The session id context is the ASCII tag "JSS-" followed by the hex hash code of the
            // hosts array, or "JSS-00000" when there are no hosts.
            IntPtr sessionIdContextPtr = Marshal.AllocHGlobal (31);
            Encoding coding = Encoding.ASCII;
            string word = "JSS-" + ((hosts != null && hosts.Length >= 1) ? hosts.GetHashCode ().ToString ("x") : "00000");
            byte[] sessionIdContext = coding.GetBytes (word); 
            // Copies at most 30 bytes. "JSS-" plus at most 8 hex digits is at most 12 bytes, and
            // "JSS-00000" is 9 bytes, so the whole tag is copied.
            int sessionIdContextLen = sessionIdContext.Length < 30 ? sessionIdContext.Length : 30;
            Marshal.Copy (sessionIdContext, 0, sessionIdContextPtr, sessionIdContextLen);
            SslCtxSetSessionIdContext (ctx, (char*)sessionIdContextPtr.ToPointer (), sessionIdContextLen);
            // Certificate, then key, then the check must run in this order, because
            // SSL_CTX_check_private_key compares the loaded key against the loaded certificate.
            if(SslCtxUseCertificateFile (ctx, certFile, SslFileType.Pem) != 1)
            {
                throw new Exception ("Use certificate failure.");
            }
            
            if(SslCtxUsePrivateKeyFile (ctx, keyFile, SslFileType.Pem) != 1)
            {
                throw new Exception ("Use privateKey failure.");
            }
            
             if(SslCtxCheckPrivateKey (ctx) != 1)
            {
                throw new Exception ("Check private key failure.");
            }
            
            // Passes the static delegate field, not a new delegate, as the temporary RSA key
            // callback.
            SSL_CTX_set_tmp_rsa_callback (ctx, generateKeyCallback);
            
            // servername callback 
            SetServerNameCallback (ctx, serverNameCallback);
            
            // Protocol options are set before the ciphers. If the cipher list is rejected,
            // SetSslCiphers frees ctx and throws, so no host registration below takes place.
            SetSslProtocols (ctx, sslProtocols);
            SetSslCiphers (ctx, ciphers);

            // set some field 
            // Certificate 
            if(hosts != null)
            {
              // Empty host names are skipped, so dict_certs never gets an empty key; the SNI
              // lookup depends on that.
              foreach(string host in hosts)
                {
                    if(string.IsNullOrEmpty (host))
                        continue;
                    
                    if(!dict_certs.ContainsKey (host))
                    {
                        // A host seen for the first time simply maps to the new context.
                        dict_certs [host] = ctx;
                    }else
                    {
                        // A host registered again drops its old context. The old SSL_CTX is freed
                        // only if no other host still maps to it, and DefaultContext follows the
                        // replacement if it pointed at the old context.
                        IntPtr oldctx = dict_certs [host];
                        bool isLast = oldctx == DefaultContext;
                        dict_certs [host] = ctx;
                        if(!dict_certs.Values.Contains (oldctx))
                            SslCtxFree (oldctx);
                        if(isLast)
                            DefaultContext = ctx;
                    }
                    // Example: hosts {"a.com", "*"} on an empty table map both to ctx. The first
                    // sets DefaultContext because it was zero, the second because it is the
                    // wildcard.
                    if(host == "*" || DefaultContext == IntPtr.Zero)
                    {
                        DefaultContext = ctx;
                    }
                }
            }
                        
            return ctx;
        }
        /// <summary>
        /// Turns a protocol list into option bits on ctx. An empty value means "sslv23", which
        /// enables TLS 1.0, 1.1 and 1.2 but not SSLv3.
        /// </summary>
        private static void SetSslProtocols (IntPtr ctx, string sslProtocols)
        {
            if(string.IsNullOrEmpty (sslProtocols))
                sslProtocols = "sslv23";
            
            string[] protocols;
            // Spaces are checked before commas. A mixed list such as "tls1.1, tls1.2" is split on
            // spaces, which leaves the token "tls1.1," with its comma, and that token falls to the
            // default case.
            if(sslProtocols.IndexOf (" ") != -1)
            {
                protocols = sslProtocols.Split (new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            }else if(sslProtocols.IndexOf (",") != -1)
            {
                protocols = sslProtocols.Split (new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
            }else
            {
                protocols = new string[]{ sslProtocols };
            }
            
            bool v3 = false, v1_0 = false, v1_1 = false, v1_2 = false;
            foreach(string p in protocols)
            {
                switch(p.ToLower ())
                {
                    case "ssl3" :
                    case "sslv3" :
                        v3 = true;
                        break;
                    case "sslv23" :                
                        v1_0 = true;
                        v1_1 = true;
                        v1_2 = true;
                        break;
                    case "tls1" :
                    case "tls1.0" :
                    case "tls1_0" :
                    case "tlsv1" :
                    case "tlsv1.0" :
                    case "tlsv1_0" :
                        v1_0 = true;
                        break;
                    case "tls1.1" :
                    case "tls1_1" :
                    case "tlsv1_1" :
                    case "tlsv1.1" :
                        v1_1 = true;
                        break;
                    case "tls1.2" :
                    case "tls1_2" :
                    case "tlsv1_2" :
                    case "tlsv1.2" :
                        v1_2 = true;
                        break;
                    // Any token that is not recognised enables all three TLS versions, the same as
                    // "sslv23"; only an explicit ssl3 or sslv3 token enables SSLv3.
                    default:
                        {
                            v1_0 = true;
                            v1_1 = true;
                            v1_2 = true;
                            break;
                        }
                }
            }
            
            
             // One bit is added for each version that was not requested. Example: "tls1.2" alone
             // leaves only v1_2 true, so options is 0x02000000 | 0x04000000 | 0x10000000 =
             // 0x16000000.
             int options = 0;
            if (!v3)
                options |= 0x02000000;

            if (!v1_0)
                options |= 0x04000000;

            if (!v1_1)
                options |= 0x10000000;

            if (!v1_2)
                options |= 0x08000000;
            
            if(ctx != IntPtr.Zero)
            {
                // These two option values are applied to every context, whatever the list says,
                // each in its own ctrl call before the version bits.
                SetOptions (ctx, 0x00100000);
                SetOptions (ctx, 0x01000000);
                if (options != 0)
                    SetOptions (ctx, options);
            }
        }
        
        /// <summary>
        /// A null or empty list leaves the cipher setup untouched. On rejection it reads the
        /// OpenSSL error text, frees the context and throws, so the caller must neither use nor
        /// free ctx after that exception.
        /// </summary>
        private static void SetSslCiphers (IntPtr ctx, string ciphers)
        {
            if(string.IsNullOrEmpty (ciphers))
                return;
            
            if(SslCtxSetCipherList (ctx, ciphers) != 1)
            {
                string errs = GetErrorString (ErrGetError ());
                SslCtxFree (ctx);
                ctx = IntPtr.Zero;
                throw new Exception ("*** Set Ssl Ciphers Failed: " + errs);
            }
        }
        
        //
        // The temp RSA key generation callback.
        // this callback is requested when RSA-EXPORT based cipher-suites are negotiated.
        // please refer to the follow link about RSA-EXPORT based cipher-suites in the RFC.
        // https://tools.ietf.org/html/rfc3268#section-4
        // 
        private static unsafe IntPtr  OnGenerateKeyCallback (IntPtr ssl, int isExport, int keyLength)
        {
            // Requests of 512, 1024 and 2048 bits get the matching stored key. Any other length
            // gets a new key with exponent 65537, built on each call.
            switch (keyLength)
            {
                case 512:
                    return DefCtx_512;
                case 1024:
                    return DefCtx_1024;
                case 2048:
                    return DefCtx_2048;
                default:
                    return RsaGenerateKey (keyLength, (IntPtr)RsaExponent, null, null);
            }
        }
        
       
        /// <summary>
        /// One unmanaged pthread mutex per OpenSSL lock id, indexed by the lockid that
        /// ssl_locking_function receives.
        /// </summary>
        private static IntPtr[] lockobjs;
        
        //
        // Initializes locks, needed for correct multi threading.
        //
        private static void CRYPTO_set_locking_callback ()
        {
            // If OpenSSL reports fewer than one lock, neither callback is installed and lockobjs
            // stays null.
            int nlocks = CRYPTO_num_locks();
            if(nlocks < 1)
                return;
            lockobjs = new IntPtr[nlocks];

            for (int i = 0 ; i < nlocks ; i++)
            {
                // Each lock id gets its own unmanaged block, which is initialised as a pthread
                // mutex with default attributes.
                lockobjs [i] = Marshal.AllocHGlobal (40);
                pthread_mutex_init (lockobjs[i], IntPtr.Zero);
            }
            // The mutex array is filled before the callbacks are installed, so every lockid
            // OpenSSL can pass, from 0 to nlocks-1, already has an initialised mutex.
            CRYPTO_set_id_callback (threadIdCallback);
            CRYPTO_set_locking_callback (lockingCallback);
        }
        
        // the locking thread callback:
        private static void ssl_locking_function(int mode, int lockid, IntPtr file, int line)
        {
            // Only the lock bit of mode is used: when it is set, lockobjs[lockid] is locked,
            // otherwise it is unlocked; file and line are ignored.
            if ((mode & 1) == 1) {
                // CRYPTO_LOCK is set, acquire the lock
                pthread_mutex_lock(lockobjs[lockid]); 
            } else {
                pthread_mutex_unlock(lockobjs[lockid]);
            }
        }
        
       
        // SNI callback: 
        private static SniCallbackResult OnServerNameCallback (IntPtr ssl, IntPtr ad, IntPtr arg)
        {
            // NoAck lets the handshake go on with the context already attached to the connection.
            if(ssl == IntPtr.Zero)
            {
                return SniCallbackResult.NoAck;
            }

            // If the client sent no name, GetSSLHostName returns an empty string.
            // CreateServerContext never stores empty hosts, so the lookup fails and NoAck is
            // returned.
            string hostname = GetSSLHostName (ssl);
            IntPtr newCtx;
            if(!dict_certs.TryGetValue (hostname, out newCtx))
            {
                newCtx = IntPtr.Zero;
            }
            
            if(newCtx == IntPtr.Zero)
            {
                return SniCallbackResult.NoAck;
            }
            
            // The connection moves to the host's context only when that context differs from its
            // current one; a client naming a host of the current context keeps it.
            if(newCtx != SSL_get_SSL_CTX (ssl))
            {
                SSL_set_SSL_CTX (ssl, newCtx);
            }
            return SniCallbackResult.Ok;
        }
        
        private static unsafe string GetSSLHostName (IntPtr ssl)
        {
            // new string(sbyte*) copies the NUL-terminated name and returns an empty string for a
            // null pointer.
            return new string (SSL_get_servername (ssl, SSL_TLSEXT_NAMETYPE_host_name));
        }
        
        /// <summary>
        /// Zero handles are ignored. Entries in dict_certs and DefaultContext are not changed here.
        /// </summary>
        public static void FreeContext (IntPtr ctx)
        {
            if(ctx == IntPtr.Zero)
                return;
            SslCtxFree (ctx);
        }
        
        // To stop the SSL connection,then relase the SSL object.
        public static void FreeSession (IntPtr ssl)
        {
            if(ssl == IntPtr.Zero)
                return;
            // Shutdown runs before SSL_free, because the handle cannot be used after it is freed.
            SslShutdown (ssl);
            SslFree (ssl);
        }
        
        //
        // To solve the breaking offline while a file was sendfile-ing.
        private static bool IsNotErrorCode (Errno errno)
        {
            // EWOULDBLOCK, EINTR and EAGAIN count as transient, so ReadExact and WriteAll return
            // the bytes moved so far instead of -1.
            if(errno == Errno.EWOULDBLOCK ||  errno == Errno.EINTR || errno == Errno.EAGAIN)
                return true;
            return false;
        }

        internal static string GetErrorString (UInt64 err)
        {
            unsafe 
            {
                // ERR_error_string_n writes at most 1024 bytes including the terminating NUL, so
                // PtrToStringAnsi finds the end inside the buffer.
                byte[] buf = new byte[1024];
                fixed (byte* code = buf) 
                {
                    ErrErrorStringN (err, code, 1024);
                    return Marshal.PtrToStringAnsi ((IntPtr)code);
                }
            }
        }

        /// <summary>
        /// Pins the array while the pointer overload runs; index is an offset into the array.
        /// </summary>
        public static int ReadExact (IntPtr ssl, byte[] buffer, int index, int len)
        {
            unsafe 
            {
                fixed (byte *p = buffer)
                {
                    return ReadExact (ssl, p, index, len);
                }
            }
        }

        /// <summary>
        /// Reads up to len bytes into buffer+index by calling SSL_read in a loop. It returns the
        /// count read, which can be less than len when OpenSSL wants more input, or -1 when the
        /// peer closed or a real error occurred. Example: len 100, a first read of 60 and then
        /// WANT_READ returns 60, so callers must compare the result with len.
        /// </summary>
        public static unsafe int ReadExact (IntPtr ssl, byte *buffer, int index, int len)
        {
            int total = 0;
            byte *pstart = buffer + index;
            while(total < len)
            {
                
                int rLen = SslRead (ssl, pstart + total, len - total);
                if(rLen > 0)
                {
                    total += rLen;
                    continue;
                }
                else if(rLen == 0)
                {
                    // closed:
                    return -1;
                }
                SslErrorCode ret = OpenSslNative.SslGetError (ssl, rLen);
                // errno is read right after SSL_get_error, so the Ssl and default cases can tell a
                // transient interruption from a real failure.
                Errno errno = Stdlib.GetLastError ();
                switch (ret)
                {
                    // WANT_READ returns what has been read so far, which may be 0.
                    case SslErrorCode.WantRead:
                            return total;
                    case SslErrorCode.None:
                    case SslErrorCode.WantWrite:
                    case SslErrorCode.WantX509Lookup:
                        {
                            // While nothing has been read it waits 10 ms and reads again; once
                            // some bytes have arrived they are returned at once.
                            if(total > 0) 
                                return total;
                            Thread.Sleep (10);
                            break;
                        }
                    case SslErrorCode.Syscall:
                            return -1;
                    case SslErrorCode.Ssl:
                        {
                            // An SSL error with a transient or zero errno still returns the
                            // partial count instead of -1.
                            if(IsNotErrorCode (errno) || errno == (Errno)0)
                            {
                                return total;
                            }
                            else 
                            {
                                return -1;
                            }
                        }
                    default:
                    {
                        // Other codes, ZeroReturn among them, are decided by errno alone.
                        if(IsNotErrorCode (errno))
                        {
                            return total;
                        }
                        else 
                        {
                            return -1;
                        }
                        
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Pins the array while the pointer overload runs; offset is a position in the array.
        /// </summary>
        public static int WriteAll (IntPtr ssl, byte[] buffer, int offset, int count)
        {
            unsafe 
            {
                fixed (byte *p = buffer)
                {
                    return WriteAll (ssl, p, offset, count);
                }
            }
        }

        /// overload 
        public static unsafe int WriteAll (IntPtr ssl, byte *buffer, int offset, int count)
        {
            // Data is written in pieces of at most 16384 bytes. Example: count 40000 gives writes
            // of 16384, 16384 and 7232 when each is taken whole; a shorter accepted write just
            // advances sum.
            const int minBufferSize = 16 * 1024;
            int remain = count;
            int sum = 0;
            // offset is added once to the local pointer, so buffer + sum always points at the next
            // unsent byte.
            buffer += offset;
            while (remain > 0)
            {
                int wb = Math.Min (minBufferSize, remain);
                int ret = SslWrite (ssl, buffer + sum, wb);
                if (ret > 0)
                {
                    remain -= ret;
                    sum += ret;
                }
                else if (ret == 0)
                {
                    // unwritable
                    return -1;
                }
                else
                {
                    // get error:
                    SslErrorCode ssle = OpenSslNative.SslGetError (ssl, ret);
                    // errno is read right after SSL_get_error so that the Ssl case can test it.
                    Errno ern = Stdlib.GetLastError ();
                    switch (ssle)
                    {
                        case SslErrorCode.Syscall:
                            return -1;
                        case SslErrorCode.Ssl:
                            {
                                if (IsNotErrorCode (ern) || ern == (Errno)0)
                                {
                                    return sum;
                                }
                                return -1;
                            }
                        // WANT_WRITE returns the bytes sent so far, so a result below count is a
                        // partial write that the caller has to handle.
                        case SslErrorCode.WantWrite:
                            return sum;
                        case SslErrorCode.None:
                        case SslErrorCode.WantRead:
                        case SslErrorCode.WantX509Lookup:
                            {
                                // As in ReadExact: a 10 ms pause and a retry happen only while
                                // nothing has been written yet.
                                if (sum > 0)
                                    return sum;
                                Thread.Sleep (10);
                                break;
                            }
                        // Other codes, ZeroReturn among them, return -1 without looking at errno.
                        default:
                            return -1;
                    }
                }
            }
            return sum;
        }
        
        
        /// <summary>
        /// Maps each SslErrorCode to the name of its OpenSSL constant; a value outside the enum
        /// falls through to its number, e.g. 9 gives "9".
        /// </summary>
        public static string DescribeSslError (SslErrorCode ret)
        {
            switch (ret)
            {
                case SslErrorCode.Ssl:
                    return "SSL_ERROR_SSL";
                case SslErrorCode.ZeroReturn:
                    return "SSL_ERROR_ZERO_RETURN";
                case SslErrorCode.WantWrite:
                    return "SSL_ERROR_WANT_WRITE";
                case SslErrorCode.WantRead:
                    return "SSL_ERROR_WANT_READ";
                case SslErrorCode.WantX509Lookup:
                    return "SSL_ERROR_WANT_x509_LOOKUP";
                case SslErrorCode.Syscall:
                    return "SSL_ERROR_SYSCALL";
                case SslErrorCode.WantConnect:
                    return "SSL_ERROR_WANT_CONNECT";
                case SslErrorCode.WantAccept:
                    return "SSL_ERROR_WANT_ACCEPT";
                case SslErrorCode.None:
                    return "SSL_ERROR_NONE";
            }
            return ((int)ret).ToString ();
        }
        
        /// <summary>
        /// Passes mode as the larg of SSL_CTX_ctrl command 32 and returns what that call returns.
        /// SetSslProtocols uses it for its option bits, and SetOptionsValue makes the identical
        /// call.
        /// </summary>
        public static int SetOptions (IntPtr ctx, int mode)
        {
            return SSL_CTX_ctrl (ctx, 32, mode, IntPtr.Zero);
        }
        
        public static int SetOptionsValue (IntPtr ctx, int mode)
        {
            return SSL_CTX_ctrl (ctx, 32, mode, IntPtr.Zero);
        }
        
        /// <summary>
        /// Registers callback through SSL_CTX_callback_ctrl command 53 as a raw function pointer
        /// taken from the delegate; CreateServerContext passes the static serverNameCallback field.
        /// </summary>
        private static int SetServerNameCallback (IntPtr ctx, Func<IntPtr, IntPtr, IntPtr, SniCallbackResult> callback)
        {
            return SSL_CTX_callback_ctrl (ctx, 53, Marshal.GetFunctionPointerForDelegate (callback));
        }
        
        /// <summary>
        /// Command 54 with larg 0 hands arg to OpenSSL as parg.
        /// </summary>
        private static int SetServerNameArg (IntPtr ctx, IntPtr arg)
        {
            return SSL_CTX_ctrl (ctx, 54, 0, arg);
        }
        
        /// <summary>
        /// True only when SSL_state returns exactly 3; any other state value gives false.
        /// </summary>
        internal static bool IsStateOk (IntPtr ssl)
        {
            return SSL_state (ssl) == 3;
        }


        /// <summary>
        /// File format codes passed to the certificate and key loaders; CreateServerContext uses
        /// Pem for both.
        /// </summary>
        public enum SslFileType
        {
            Pem = 1,
            Asn1 = 2,
            Other = 4
        }
        
        /// <summary>
        /// Mirrors the values that SSL_get_error returns; ReadExact, WriteAll and DescribeSslError
        /// switch on them.
        /// </summary>
        public enum SslErrorCode
        {
            None = 0,
            Ssl = 1,
            WantRead = 2,
            WantWrite = 3,
            WantX509Lookup = 4,
            Syscall = 5,
            ZeroReturn = 6,
            WantConnect = 7,
            WantAccept = 8
        }
        
        //  RESULT_CODES = 
        //   define SSL_TLSEXT_ERR_OK 0
        //   define SSL_TLSEXT_ERR_ALERT_WARNING 1
        //   define SSL_TLSEXT_ERR_ALERT_FATAL 2
        //   define SSL_TLSEXT_ERR_NOACK 3
        private enum SniCallbackResult
        {
            Ok = 0,
            AlertWarning = 1,
            AlertFatal = 2,
            NoAck = 3
        }
        
        /// <summary>
        /// Return values of SSL_want, which tell what kind of I/O OpenSSL is waiting on.
        /// </summary>
        public enum SslWantState
        {
            Nothing = 1,
            Writing = 2,
            Reading = 3,
            X509Lookup = 4
        }
    }
}
