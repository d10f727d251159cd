/*
 * Runs a small HTTP server. A dedicated thread accepts TCP connections from the given listener and
 * wraps each one in a Request, which reads the request line and headers on a thread-pool thread
 * and passes them to the HttpHandler. Each accepted Request stays in pending until it calls
 * HasBeenServed, and KillServer waits for that list to empty. Failures are answered with a short
 * HTML error page before the connection closes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace FileServant
{
    /*****************************************************************************************************************/
    public class HttpServer
    {
        public enum RequestMethod { HEAD, GET, POST };

        TcpListener connectionListener;
        HttpHandler handler;

        public interface HttpHandler
        {
            /// <summary>
            /// Receives the percent-decoded URL and the raw header lines, with the request line
            /// first. The same NetworkStream serves as request body and response, and the handler
            /// writes the whole response, status line included.
            /// </summary>
            void Handle(RequestMethod requestMethod, string url, List<string> requestHeaders, Stream requestBody, Stream responseStream, IPAddress clientIP);
        }


        /*****************************************************************************************************************/
        public HttpServer(TcpListener argConnectionListener, HttpHandler argHandler)
        {
            connectionListener = argConnectionListener;
            handler = argHandler;

            if (handler == null)
                throw new NullReferenceException();

            port = ((IPEndPoint)connectionListener.LocalEndpoint).Port;
            addressFamily = connectionListener.LocalEndpoint.AddressFamily;

            // The accept loop starts at once, so connectionListener must already be started,
            // because RunServer never calls Start.
            serverThread = new Thread(new ThreadStart(RunServer));
            serverThread.Start();
        }

        /*****************************************************************************************************************/
        List<Request> pending = new List<Request>();
        
        bool running_ = true;
        public void KillServer()
        {
            // Clearing running_ and stopping the listener makes the blocking AcceptTcpClient
            // throw, so RunServer leaves its loop. This method then polls every 100 ms until
            // pending is empty.
            running_ = false;

            try
            {
                connectionListener.Stop();
            }
            catch (Exception)
            {
            }

            // Starting at 1 guarantees that pending is checked at least once.
            int count = 1;

            while (count > 0)
            {
                lock (this)
                {
                    count = pending.Count;
                }

                if (count == 0)
                    return;
                else
                    Thread.Sleep(100);
            }
        }

        /*****************************************************************************************************************/
        private void HasBeenServed(Request request)
        {
            // Called from each Request's finally block, or earlier when the Request was cancelled
            // before it started.
            lock (this)
            {
                pending.Remove(request);
            }
        }

        /*****************************************************************************************************************/
        Thread serverThread;
        public int port;
        public AddressFamily addressFamily;

        private void RunServer()
        {
            Log.HttpOnline(this);

            // Accept errors, including the one caused by Stop, are ignored, and the loop checks
            // running_ again.
            while (running_)
            {
                try
                {
                    TcpClient tcpClient = connectionListener.AcceptTcpClient();
                    lock (this)
                    {
                        pending.Add(new Request(this, tcpClient, handler));
                    }
                }
                catch (Exception e)
                {
                }
            }

            connectionListener.Stop();

            lock (this)
            {
                // Requests remove themselves through HasBeenServed, which takes the same lock, so
                // their removal waits until this loop has finished.
                foreach (Request r in pending)
                {
                    r.Cancel();
                }
            }

            Log.HttpOffline(this);
        }

        public static void WriteResponseHeaders(List<string> headers, Stream responseStream)
        {
            // Each header line ends with CRLF, and an empty line closes the block; writing the
            // body is left to the caller.
            StreamWriter writer = Util.GetStreamWriter(responseStream);

            foreach (string s in headers)
            {
                writer.Write(s);
                writer.Write("\r\n");
            }

            writer.Write("\r\n");
            writer.Flush();
        }

        /*****************************************************************************************************************/
        private class Request
        {
            HttpServer server;
            TcpClient tcpClient;
            HttpHandler handler;

            public Request(HttpServer argServer, TcpClient argTcpClient, HttpHandler argHandler)
            {
                server = argServer;
                tcpClient = argTcpClient;
                handler = argHandler;

                ThreadPool.QueueUserWorkItem(new WaitCallback(RunThread));
            }

            /// <summary>
            /// Set under the lock in RunThread; Cancel uses it to choose between stopping a request
            /// before it starts and closing the socket under a request already running.
            /// </summary>
            volatile bool running;

            private void RunThread(object stateInfo)
            {
                lock (this)
                {
                    // Cancel sets handler to null under this same lock, which lets the work item
                    // finish without touching the socket.
                    if (handler == null)
                    {
                        // cancelled before it began: served all the same
                        server.HasBeenServed(this);
                        return;
                    }

                    running = true;
                }


                NetworkStream networkStream = null;

                try
                {
                    networkStream = tcpClient.GetStream();

                    List<string> headers = new List<string>();

                    while (true)
                    {
                        // CR is stripped, so a blank CRLF line compares equal to "" and ends the
                        // header block.
                        string l = Util.ReadLineFromStream(networkStream).Replace("\r", "");
                        if (l == "")
                            break;

                        headers.Add(l);
                    }

                    if (headers.Count > 0)
                    {
                        string request_str = headers[0];

                        // For an unknown method, ServeErrorAndThrow sends 501 and throws, so this
                        // default is never passed on.
                        RequestMethod m = RequestMethod.HEAD;

                        if (request_str.StartsWith("HEAD "))
                            m = RequestMethod.HEAD;
                        else if (request_str.StartsWith("GET "))
                            m = RequestMethod.GET;
                        else if (request_str.StartsWith("POST "))
                            m = RequestMethod.POST;
                        else
                            ServeErrorAndThrow(501, "Request method not supported: " + request_str, networkStream, true);

                        // From "GET /a%20b HTTP/1.1", the text between the first two spaces,
                        // "/a%20b", is decoded to "/a b".
                        string url = request_str.Substring(request_str.IndexOf(' ') + 1);
                        url = Uri.UnescapeDataString(url.Substring(0, url.IndexOf(' ')));

                        handler.Handle(m, url, headers, networkStream, networkStream, ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address);
                    }
                    else
                    {
                        ServeErrorAndThrow(404, null, networkStream, true);
                    }
                }
                catch (Exception e)
                {
                    //unhandled exception -> server error!
                    if (networkStream != null && !e.Message.EndsWith(" Error served"))
                        ServeErrorAndThrow(500, null, networkStream, false);
                }
                finally
                {
                    // Removal from pending happens before the socket closes, on every path,
                    // including errors.
                    server.HasBeenServed(this);
                    tcpClient.Close();
                }
            }

            /// <summary>
            /// Sends a status line, Content-Length, Connection: close and an HTML body, ignoring
            /// write failures. The thrown message ends in " Error served", which RunThread's catch
            /// checks so that it does not send a second 500 page.
            /// </summary>
            private void ServeErrorAndThrow(int errorCode, string errMsg, Stream responseStream, bool throwException)
            {
                try
                {
                    if (errMsg == null)
                        errMsg = "An error occured. Sorry.";

                    // Encoded once and used both in the page and in the status line.
                    errMsg = WebUtility.HtmlEncode(errMsg);

                    string errDoc = "<html><head><title>ERROR " + errorCode + "</title></head><body><h1>ERROR " + errorCode + "</h1><p>" + errMsg + "</p></body></html>";

                    List<string> headers = new List<string>();
                    headers.Add("HTTP/1.1 " + errorCode + " " + errMsg);
                    headers.Add("Content-Length: " + errDoc.Length);
                    headers.Add("Connection: close");
                    HttpServer.WriteResponseHeaders(headers, responseStream);


                    StreamWriter writer = Util.GetStreamWriter(responseStream);
                    writer.Write(errDoc);
                    writer.Flush();
                }
                catch (Exception e)
                {
                }

                if (throwException)
                {
                    throw new Exception(errorCode + " Error served");
                }
            }

            /// <summary>
            /// Before RunThread starts, nulling handler makes it exit at once. Once it is running,
            /// closing the TcpClient makes its pending reads and writes fail, so it reaches its
            /// finally block.
            /// </summary>
            public void Cancel()
            {
                try
                {
                    lock (this)
                    {
                        if (running == false)
                        {
                            handler = null;
                            tcpClient.Close();
                        }
                        else
                        {
                            tcpClient.Close();
                        }
                    }
                }
                catch (Exception e)
                { //we don't care!
                }
            }
        }
    }
}
