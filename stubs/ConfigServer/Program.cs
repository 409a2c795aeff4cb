// Stand-in for the server that action 3 stops, not the real program: it serves only the stop
// request of SharpTaskUtils' stop.xml. A POST with SOAPAction "Configure" whose Configure element
// carries the command "stop" is printed, answered and ends the program; any other request gets a
// SOAP fault and the server keeps running.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ConfigServer
{
    class Program
    {
        static void Main()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:9005/Services/AdvISE/ConfigServer/");
            listener.Start();
            Console.WriteLine("Listening on port 9005.");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                String body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }

                Boolean stop = false;
                try
                {
                    XElement configure = XDocument.Parse(body).Descendants().SingleOrDefault(e => e.Name.LocalName == "Configure");
                    stop = context.Request.HttpMethod == "POST" && context.Request.Headers["SOAPAction"]?.Trim('"') == "Configure"
                        && configure?.Elements().SingleOrDefault(e => e.Name.LocalName == "command")?.Value == "stop";
                }
                catch (Exception)
                {
                }

                Console.WriteLine("Received " + context.Request.HttpMethod + " " + context.Request.Headers["SOAPAction"] + ": " + body);
                String reply = stop ? "<ConfigureResponse />" : "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Unknown request</faultstring></soap:Fault>";
                Byte[] bytes = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + reply + "</soap:Body></soap:Envelope>");
                context.Response.StatusCode = stop ? 200 : 500;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                if (stop)
                {
                    Console.WriteLine("Stopping.");
                    listener.Close();
                    return;
                }
            }
        }
    }
}
