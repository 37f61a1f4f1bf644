using System;
using System.IO;
using melinked_data;

// dotnet run --project examples/Query -- SOURCE QUERY FORMAT
// SOURCE: an RDF file or an http(s) SPARQL endpoint; FORMAT: json, csv, rdfxml, xml, turtle or ntriple.
sparql sp = new sparql();
string source = args[0];
sparql.RESULT_FORMATS format = Enum.Parse<sparql.RESULT_FORMATS>(args[2]);

if (!source.StartsWith("http://") && !source.StartsWith("https://"))
{
    source = Path.GetFullPath(source);
    if (!sp.LoadLocalTripleStore(source))
    {
        Console.WriteLine(sp.LastError);
        return 1;
    }
    Console.WriteLine("Triples: " + sp.TripleCount(source));
}

var t = sp.SqarqlRequest(new Uri(source), args[1], format);
if (t.Item1 != "")
{
    Console.WriteLine(t.Item1);
}
else if (t.Item2)
{
    Console.WriteLine(t.Item4);
    Console.WriteLine(t.Item3);
}
else
{
    Console.WriteLine(sp.LastError);
    return 1;
}
return 0;
