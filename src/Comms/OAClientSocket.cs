/*
 * Sends a request message to a server and returns the reply as a BsonDocument, choosing between a
 * raw TCP socket and an HTTP POST based on the login settings. ProcessCall is the entry point: it
 * first clears the active project if the request drops it, then either hands off to
 * ProcessCallWeb, which builds the target URL and calls ExecuteHTTPCall, or talks TCP itself.
 * Requests flagged "aSyncRequest" return a shared canned success reply without waiting for the
 * real answer. Over HTTP their threadId is recorded in GlobalAsyncCalls, whose Wait later polls
 * until none of those ids show up any more. Every list access in ASyncCalls goes through one
 * static mutex.
 */
using System;
using MelvaVex.Proxy;
using GallaRio.Comms;
using BCommon;
using System.Net.Sockets;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;
using MongoDB.Bson;
using System.Collections.Generic;


namespace MelvaVex.Comms
{
    public class OAClientSocket
    {

        /// <summary>
        /// Size in bytes of the receive buffer that ProcessCall allocates afresh on every TCP call.
        /// </summary>
        public static int MAX_BUFFER_SIZE = (int)128000000;
        /// <summary>
        /// Appended to each outgoing TCP message and searched for in the reply to find where the
        /// reply ends.
        /// </summary>
        public static char SOCKET_TERMINATOR = (char)27;

        /// <summary>
        /// Both canned replies are built once in the static constructor, and the same instances are
        /// returned to every caller.
        /// </summary>
        static BsonDocument socketError = null;
        static BsonDocument asyncReturn = null;

        static System.Threading.Mutex ASyncCallMutex = new System.Threading.Mutex();

        /// <summary>
        /// Tracks the thread ids of asynchronous calls still in progress so that Wait can block
        /// until the server no longer lists them.
        /// </summary>
        public class ASyncCalls
        {
            List<string> threadsIds = new List<string>();
            string url;

            public void Add(BsonDocument doc, string _url)
            {
                // Only documents carrying a non-empty threadId are recorded; others are ignored.
                string ? id = doc.GetString("threadId");
                if (id != null && id != "")
                {
                    ASyncCallMutex.WaitOne();
                    threadsIds.Add(id);
                    // Only the first URL seen is kept; later calls do not overwrite it.
                    if (url == null)
                    {
                        url = _url;
                    }
                    ASyncCallMutex.ReleaseMutex();
                }
            }
            /// <summary>
            /// A copy of the ids now held.
            /// </summary>
            public List<string> GetAll()
            {
                ASyncCallMutex.WaitOne();
                List<string> all = new List<string>(threadsIds);
                ASyncCallMutex.ReleaseMutex();
                return all;
            }

            /// <summary>
            /// Holds a name (a script task's) among the ids until Deregister.
            /// </summary>
            public void Register(string name)
            {
                ASyncCallMutex.WaitOne();
                threadsIds.Add(name);
                ASyncCallMutex.ReleaseMutex();
            }

            public void Deregister(string name)
            {
                ASyncCallMutex.WaitOne();
                threadsIds.Remove(name);
                ASyncCallMutex.ReleaseMutex();
            }

            /// <summary>
            /// Blocks the caller until no id from a snapshot taken at the start appears in the
            /// server's thread list, then removes those ids. Ids added after the snapshot are
            /// neither waited for nor removed.
            /// </summary>
            public void Wait() {
                System.Threading.Tasks.Task.Factory.StartNew(delegate (Object obj)
                {
                    List<string> ? localIds = new List<string>();
                    ASyncCallMutex.WaitOne();
                    localIds.AddRange(threadsIds);
                    ASyncCallMutex.ReleaseMutex();

                    while (true)
                    {
                        bool found = false;
                        // A fresh query is built and run on every pass, so each check sees the
                        // current thread list.
                        AThreads threads = new AThreads();
                        threads.Execute();
                        if (threads.Succeeded())
                        {
                            int id_column = threads.headers.IndexOf("threadId");
                            if (id_column == -1)
                            {
                                // Without a threadId column the ids cannot be matched, so waiting
                                // stops.
                                break;
                            }

                            for (int ix = 0; ix < threads.rows && !found; ix++)
                            {
                                // The data is a flat row-major table: with 3 columns and threadId
                                // in column 1, row 2's id is at data[2*3+1], which is data[7].
                                string? threadId = threads.data[ix * threads.columns + id_column];
                                found |= localIds.Contains(threadId);
                            }
                        }

                        // Stops as soon as a poll finds no tracked id, including when the query
                        // did not succeed.
                        if(!found)
                        {
                            break;
                        }

                        // Polls once a second while any tracked id is still listed.
                        System.Threading.Thread.Sleep(1000);
                    }

                    ASyncCallMutex.WaitOne();
                    foreach (string threadId in localIds)
                    {
                        threadsIds.Remove(threadId);
                    }
                    ASyncCallMutex.ReleaseMutex();

                }, null).Wait();
            }
        };

        public static ASyncCalls GlobalAsyncCalls = new ASyncCalls();

        static OAClientSocket()
        {
            socketError = new BsonDocument("executed", false).Add("errors", new BsonArray().Add("Connection to Server Failed"));
            asyncReturn = new BsonDocument("executed", true).Add("errors", new BsonArray());
        }

        public static BsonDocument ? ProcessCall(ref BsonDocument request, string message, ref string err)
        {

            // Dropping the project that is currently open must also close it in the UI, so that
            // state is cleared before the request is sent.
            string ? method = request.GetAsString("method");

            if (method == "DropProject" || method == "DropTargetProject")
            {
                string ? project = request.GetAsString("name");
                if (UISystem.activeproject == project)
                {
                    UISystem.activeproject = null;
                    UISystem.lastDroppedProject = project;
                    UIStructure.Reset();
                    // The window reset is queued on the UI dispatcher because this method may run
                    // off the UI thread.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MainWindow.ResetUIForClosedProject();
                    }));


                }
            }

            // HTTP is used when a port is set, an engine URL has been acquired, or the URL already
            // starts with "http"; otherwise the URL must be a bare IP address for the TCP path.
            if (Login.GetPort() != 0 || Login.acquired_lorritor_engine_url != "" || (Login.GetURL()!=null && Login.GetURL().StartsWith("http")))
            {
                return ProcessCallWeb(ref request, message, ref err);
            }

            byte[] bytes = new byte[MAX_BUFFER_SIZE];
            try
            {
                IPAddress p_ip = IPAddress.Parse(Login.GetURL());
                SocketType st = SocketType.Stream;
                ProtocolType pt = ProtocolType.Tcp;
                int port = 5555;
                // Port 5555 unless the request carries its own "PORT" value.
                port = request.GetIntegerOrDefault("PORT", port);

                IPEndPoint remoteEP = new IPEndPoint(p_ip, port);
                IPEndPoint localEP = new IPEndPoint(p_ip, 0);

                Socket sender = new Socket(p_ip.AddressFamily,
                           st, pt);
                // The connection label is set only once, on the first TCP call.
                if (Login.Connection == null)
                {
                    Login.Connection = "W:" + Login.GetURL() + ":" + port.ToString();
                    UserProfile.discoveryURL = "https://discovery.example";
                }
                try
                {
                    sender.Connect(remoteEP);

                    string output_string = "";

                    sender.Send(BSCon.StringToBytes(message + "\r\n" + SOCKET_TERMINATOR));

                    if (request.GetBooleanOrFalse("aSyncRequest"))
                    {
                        // For asynchronous requests no reply is read; the finally block still
                        // closes the socket.
                        return asyncReturn;
                    }

                    while (true)
                    {
                        int bytesRec = sender.Receive(bytes);


                        // Zero bytes means the peer closed the connection before a full reply
                        // arrived, so the call fails.
                        if (bytesRec == 0)
                        {
                            //broken pipe
                            return socketError;
                        }

                        if (bytesRec == -1)
                        {
                            break;
                        }
                        if (bytesRec > 0)
                        {
                            // Replies may arrive in several chunks, so the text is accumulated
                            // until the terminator appears.
                            output_string += BSCon.BytesToString(bytes, bytesRec);

                            int offset = output_string.IndexOf(OAClientSocket.SOCKET_TERMINATOR);

                            if (offset > 1)
                            {
                                output_string = output_string.Substring(0, offset);
                                break;
                            }

                            // A NUL in the text so far is treated as the end of the data, and
                            // everything after it is dropped.
                            offset = output_string.IndexOf((char)0);
                            if (offset > 0)
                            {
                                output_string = output_string.Substring(0, offset);
                            }

                        }

                    }

                    sender.Shutdown(SocketShutdown.Both);
                    sender.Close();

                    /* filtering out everything from the buffer after the terminator character at the end since the client wrongly
                     * believes the buffer has finished
                     */
                    if (output_string != "")
                    {
                        int offset = output_string.IndexOf((char)0);
                        if (offset > 0)
                        {
                            output_string = output_string.Substring(0, offset);
                        }
                        // The reply text is parsed into a BsonDocument; an empty reply counts as a
                        // failed connection.
                        return MongoTools.Serialize(output_string);
                    }
                    else
                    {
                        return socketError;
                    }

                }
                catch (Exception ex)
                {
                    // Errors are written to the console only; the caller just receives
                    // socketError.
                    System.Console.WriteLine(ex.ToString());
                }
                finally
                {
                    sender.Close();
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
            }

            return socketError;
        }

        static BsonDocument? ProcessCallWeb(ref BsonDocument request, string message, ref string err)
        {
            string iErr = "";
            try
            {
                // An acquired engine URL takes precedence over the login URL and is used exactly
                // as given.
                if (Login.acquired_lorritor_engine_url != "")
                {
                    if (Login.Connection == null)
                    {
                        Login.Connection = UserProfile.companyName;
                    }
                    if (UserProfile.connectingString == null)
                    {
                        UserProfile.connectingString = Login.acquired_lorritor_engine_url;
                    }
                    return (ExecuteHTTPCall(Login.acquired_lorritor_engine_url, message, ref request, ref err)).Serialize(ref err);
                }
                else
                {
                    string url = Login.GetURL();
                    UriBuilder? ub = null;
                    if (!url.ToLower().StartsWith("htt"))
                    {
                        ub = new UriBuilder("http://" + url);

                        if (Login.GetPort() == 443 || UserProfile.isUsingHTTPS)
                        {
                            ub = new UriBuilder("https://" + url);
                        }
                    }
                    else
                    {
                        ub = new UriBuilder(url);
                    }
                    // The login port is applied only when one is set and the profile is not an
                    // OKTA profile.
                    if (!UserProfile.isOKTA && Login.GetPort() != 0)
                    {
                        ub.Port = Login.GetPort();
                    }

                    Uri rawUri = ub.Uri;
                    string path = ub.ToString();

                    if (Login.Connection == null)
                    {
                        if (path.ToLower().StartsWith("https"))
                            Login.Connection = "S://" + url + ":" + Login.GetPort().ToString();
                        else
                            Login.Connection = "O://" + url + ":" + Login.GetPort().ToString();
                    }

                    if (UserProfile.connectingString == null)
                    {
                        UserProfile.connectingString = path;
                    }

                    string send_it = ExecuteHTTPCall(path, message, ref request, ref iErr);
                    err += iErr;
                    // A null result means the response body was not a parsable document. The raw
                    // body is then added to err so the caller can see what the server sent.
                    BsonDocument? result = send_it.Serialize();
                    if (result==null && request.GetString("method")=="SystemLogin")
                    {
                        try
                        {
                            LoginSimple.Log("Failed");
                            LoginSimple.Log(send_it);
                            if (send_it != null)
                            {
                                err += send_it;
                            }
                        }
                        catch
                        {

                        }
                    }

                    if(result ==null && send_it!=null)
                    {
                        err += send_it;
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                // Here err is replaced, not appended to, and the method returns null.
                err = ex.Message;
            }

            return null;
        }
        /// <summary>
        /// Posts msg as UTF-8 JSON to url and returns the response body as text, or null on any
        /// exception. A non-success HTTP status is not an exception, so its body is returned like
        /// any other.
        /// </summary>
        public static string? ExecuteHTTPCall(string url, string msg, ref BsonDocument bmsg, ref string err)
        {
            try
            {
                var handler = new HttpClientHandler();

                // Asynchronous requests are recorded in GlobalAsyncCalls before sending, so a
                // later Wait can track them by their threadId.
                if (bmsg != null && bmsg.GetBooleanOrFalse("aSyncRequest"))
                {
                    var httpClient = new HttpClient(handler);
                    var request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(msg, Encoding.UTF8, "application/json")
                    };

                    httpClient.Timeout = TimeSpan.FromDays(5);
                    GlobalAsyncCalls.Add(bmsg, url);
                    // Start the task but don't await it
                    httpClient.SendAsync(request);
                    // The caller gets the canned success reply in text form, not the server's
                    // eventual answer.
                    return asyncReturn.ToString();
                }
                else
                {

                    using (var httpClient = new HttpClient(handler))
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                        {
                            request.Content = new StringContent(msg, Encoding.UTF8, "application/json");
                            httpClient.Timeout = TimeSpan.FromDays(5);

                            if (msg.Contains("SystemLogin"))
                            {
                                LoginSimple.Log("HttpClient");
                                LoginSimple.Log(request.ToString());
                            }
                            // Both steps block the calling thread until the whole response body
                            // has been read.
                            var response = System.Threading.Tasks.Task.Run(() => httpClient.SendAsync(request)).Result;
                            return System.Threading.Tasks.Task.Run(() => response.Content.ReadAsStringAsync()).Result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here is also reported through the login status.
                LoginSimple.logInError = "No Core";
                LoginSimple.Log("ExecuteHTTPCall Exception '" + ex.Message + "'");
                LoginSimple.Log("URL: " + url);
                err += ex.Message;
            }
            return null;
        }

        public static bool IsPortOpen(string host, int port, TimeSpan timeout)
        {
            return true;
        }

        public static bool TestServer()
        {
            return true;
        }

        public static bool ValidateServerCertificate(
              object sender,
              X509Certificate? certificate,
              X509Chain? chain,
              SslPolicyErrors sslPolicyErrors)
        {
            // A certificate is accepted only when the TLS handshake reported no policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
