// Stand-in for the collection server that web posting reaches, which can't be had here.
// Listens on the loopback URL given as its argument (e.g. http://127.0.0.1:5080/), prints each
// posted body on a line of its own and answers 200.
using System;
using System.IO;
using System.Net;

HttpListener listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine($"Listening on {args[0]}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
    {
        Console.WriteLine(reader.ReadToEnd());
    }
    context.Response.StatusCode = 200;
    context.Response.Close();
}
