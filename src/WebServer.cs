/*
 * Wraps HttpListener. Run starts an accept loop on a pool thread, and that loop hands each request
 * to its own pool thread. There Respond calls the responder and writes its content type, optional
 * attachment header and bytes. Stop ends the listener, which makes the blocked accept throw and
 * lets the loop exit.
 */
using System;
using System.Net;
using System.Threading;

namespace Syrario.LocalWebServer
{
    //Listens on a prefix and answers each request with the LwsResponse of the responder method
    public class WebServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<HttpListenerRequest, LwsResponse> responderMethod;

        public WebServer(Func<HttpListenerRequest, LwsResponse> method, string prefix)
        {
            // HttpListener requires each prefix to end with a slash.
            this.listener.Prefixes.Add(prefix);
            this.responderMethod = method;
        }

        //Start listening and return at once, requests are answered on background threads
        public void Run()
        {
            this.listener.Start();
            ThreadPool.QueueUserWorkItem(o =>
            {
                while (this.listener.IsListening)
                {
                    try
                    {
                        // GetContext blocks until a request arrives. After Stop it throws and
                        // IsListening turns false, which ends the loop.
                        HttpListenerContext context = this.listener.GetContext();
                        ThreadPool.QueueUserWorkItem(c => Respond((HttpListenerContext)c), context);
                    }
                    catch (Exception)
                    {
                        //Listener was stopped
                    }
                }
            });
        }

        private void Respond(HttpListenerContext context)
        {
            try
            {
                // Exceptions from the responder fall into the same catch, so the client then gets
                // an empty body.
                LwsResponse response = this.responderMethod(context.Request);
                context.Response.ContentType = response.ContentType;
                if (response.FileDownload)
                {
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=" + response.FileName);
                }
                // The length must be set before the first write, because the headers go out with
                // it.
                context.Response.ContentLength64 = response.Contents.Length;
                context.Response.OutputStream.Write(response.Contents, 0, response.Contents.Length);
            }
            catch (Exception)
            {
                //Client went away
            }
            finally
            {
                // Closing the stream completes the response; without it the client would keep
                // waiting for more data.
                context.Response.OutputStream.Close();
            }
        }

        public void Stop()
        {
            this.listener.Stop();
            this.listener.Close();
        }
    }
}
