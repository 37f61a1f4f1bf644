// Stand-in for a public SPARQL endpoint, which can't be reached from here: it loads an RDF file into
// a dotNetRDF graph and answers each GET ?query=... on http://127.0.0.1:PORT/ with that query's
// results, SPARQL Results JSON when the Accept header names application/sparql-results+json, else
// SPARQL Results XML.
// A failed query gets status 400 with the error text.
// dotnet run --project stubs/SparqlEndpoint -- FILE PORT
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using VDS.RDF;
using VDS.RDF.Query;
using VDS.RDF.Writing;

SparqlEndpoint.Start(args[0], int.Parse(args[1]));
Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/");
Thread.Sleep(Timeout.Infinite);

public static class SparqlEndpoint
{
    /// <summary>
    /// Serves on a background thread until the returned listener is stopped.
    /// </summary>
    public static HttpListener Start(string file, int port)
    {
        IGraph g = new Graph();
        g.LoadFromFile(file);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                Answer(g, ctx);
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Answer(IGraph g, HttpListenerContext ctx)
    {
        HttpListenerResponse response = ctx.Response;
        StreamWriter output = new StreamWriter(response.OutputStream, new UTF8Encoding(false));
        try
        {
            SparqlResultSet results = (SparqlResultSet)g.ExecuteQuery(ctx.Request.QueryString["query"]);
            if ((ctx.Request.Headers["Accept"] ?? "").Contains("application/sparql-results+json"))
            {
                response.ContentType = "application/sparql-results+json";
                new SparqlJsonWriter().Save(results, output);
            }
            else
            {
                response.ContentType = "application/sparql-results+xml";
                new SparqlXmlWriter().Save(results, output);
            }
        }
        catch (Exception ex)
        {
            response.StatusCode = 400;
            output.Write(ex.Message);
        }
        output.Dispose();
        response.Close();
    }
}
