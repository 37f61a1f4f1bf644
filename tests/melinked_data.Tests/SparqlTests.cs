/*
 * Tests the sparql class against a Turtle file in a per-test temporary directory and against the
 * SparqlEndpoint stub on a loopback port. xUnit builds a new class instance for each test, so
 * every test gets its own directory and sparql object, and Dispose deletes the directory
 * afterwards. The query tests check SqarqlRequest's tuple: formatted text in Item1, and otherwise
 * a flag, a raw body and its format in Item2 to Item4.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace melinked_data.Tests
{
    public class SparqlTests : IDisposable
    {
        /// <summary>
        /// Two triples, so a loaded copy counts 2 and Select binds ?t to both titles, "Moby Dick"
        /// and "Emma".
        /// </summary>
        private const string Data = "@prefix ex: <http://example.org/> .\nex:book1 ex:title \"Moby Dick\" .\nex:book2 ex:title \"Emma\" .\n";
        private const string Select = "SELECT ?t WHERE { ?s ?p ?t }";
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly sparql sp = new sparql();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Always writes the same data.ttl, so a second call replaces the first file's content,
        /// which the failed-reload test relies on.
        /// </summary>
        private string Write(string text)
        {
            string path = Path.Combine(dir, "data.ttl");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused loopback port; the listener is stopped so the
        /// port can be bound again.
        /// </summary>
        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The tuple expected when nothing came back: empty text, false, empty body and format
        /// none.
        /// </summary>
        private static void AssertEmpty(Tuple<string, bool, string, sparql.RESULT_FORMATS> t)
        {
            Assert.Equal(Tuple.Create("", false, "", sparql.RESULT_FORMATS.none), t);
        }

        [Fact]
        public void LoadedFileCountsItsTriples()
        {
            string path = Write(Data);
            Assert.True(sp.LoadLocalTripleStore(path));
            Assert.Equal(2, sp.TripleCount(path));
            // A path that was never loaded counts 0 rather than throwing.
            Assert.Equal(0, sp.TripleCount(Path.Combine(dir, "never.ttl")));
        }

        [Fact]
        public void FailedLoadsSetLastErrorAndKeepTheEarlierGraph()
        {
            Assert.False(sp.LoadLocalTripleStore(Path.Combine(dir, "missing.ttl")));
            Assert.Contains("missing.ttl", sp.LastError);

            string path = Write(Data);
            Assert.True(sp.LoadLocalTripleStore(path));
            sp.LastError = "";
            // This text has no prefix declaration and no object, so reloading it fails; the check
            // below expects the earlier two-triple graph to stay in place.
            Write("ex:a ex:b");
            Assert.False(sp.LoadLocalTripleStore(path));
            Assert.NotEqual("", sp.LastError);
            Assert.Equal(2, sp.TripleCount(path));
        }

        [Theory]
        [InlineData(sparql.RESULT_FORMATS.json, "\"value\": \"Emma\"")]
        [InlineData(sparql.RESULT_FORMATS.csv, "t\r\nMoby Dick\r\nEmma")]
        [InlineData(sparql.RESULT_FORMATS.xml, "<literal datatype=\"http://www.w3.org/2001/XMLSchema#string\">Emma</literal>")]
        [InlineData(sparql.RESULT_FORMATS.rdfxml, "<rs:value rdf:datatype=\"&xsd;string\">Emma</rs:value>")]
        public void SelectOnALoadedFileIsFormatted(sparql.RESULT_FORMATS f, string expected)
        {
            string path = Write(Data);
            sp.LoadLocalTripleStore(path);
            var t = sp.SqarqlRequest(new Uri(path), Select, f);
            Assert.Contains(expected, t.Item1);
            Assert.Contains("Moby Dick", t.Item1);
            if (f == sparql.RESULT_FORMATS.rdfxml)
            {
                // The rdfxml output must parse as XML whose root element's local name is RDF.
                Assert.Equal("RDF", System.Xml.Linq.XDocument.Parse(t.Item1).Root.Name.LocalName);
            }
        }

        [Fact]
        public void BadQueryOrUnloadedFileGivesNoResult()
        {
            string path = Write(Data);
            sp.LoadLocalTripleStore(path);
            // A malformed query yields empty text and sets LastError.
            Assert.Equal("", sp.SqarqlRequest(new Uri(path), "SELECT WHERE {", sparql.RESULT_FORMATS.json).Item1);
            Assert.NotEqual("", sp.LastError);
            AssertEmpty(sp.SqarqlRequest(new Uri(Path.Combine(dir, "never.ttl")), Select, sparql.RESULT_FORMATS.json));
        }

        [Theory]
        [InlineData(sparql.RESULT_FORMATS.xml, "<literal datatype=\"http://www.w3.org/2001/XMLSchema#string\">Emma</literal>")]
        [InlineData(sparql.RESULT_FORMATS.json, "\"value\": \"Emma\"")]
        public void RemoteEndpointResultsAreFormatted(sparql.RESULT_FORMATS f, string expected)
        {
            int port = FreePort();
            using HttpListener endpoint = SparqlEndpoint.Start(Write(Data), port);
            // The stub's prefix ends at "/", so HttpListener also routes the "/sparql" path to it.
            var t = sp.SqarqlRequest(new Uri("http://127.0.0.1:" + port + "/sparql"), Select, f);
            Assert.Contains(expected, t.Item1);
            Assert.Contains("Moby Dick", t.Item1);
        }

        // turtle can't be formatted; a query over 2048 characters is POSTed by dotNetRDF, which the
        // stand-in doesn't take, so the library query throws.
        [Theory]
        [InlineData(sparql.RESULT_FORMATS.turtle, 0)]
        [InlineData(sparql.RESULT_FORMATS.json, 2100)]
        public void UnformattedOrFailedRemoteResultFallsBackToTheRawBody(sparql.RESULT_FORMATS f, int padding)
        {
            int port = FreePort();
            using HttpListener endpoint = SparqlEndpoint.Start(Write(Data), port);
            // Everything after " #" is a SPARQL comment, so the padding lengthens the query
            // without changing its meaning.
            var t = sp.SqarqlRequest(new Uri("http://127.0.0.1:" + port + "/sparql"), Select + " #" + new string('x', padding), f);
            Assert.Equal("", t.Item1);
            Assert.True(t.Item2);
            // The raw body is expected to be JSON, and Item4 to report json, even when turtle was
            // requested.
            Assert.Contains("\"value\": \"Emma\"", t.Item3);
            Assert.Equal(sparql.RESULT_FORMATS.json, t.Item4);
        }

        [Fact]
        public void UnreachableEndpointGivesNoResult()
        {
            // Nothing listens on the fresh port, so the connection fails and the empty tuple is
            // expected.
            AssertEmpty(sp.SqarqlRequest(new Uri("http://127.0.0.1:" + FreePort() + "/sparql"), Select, sparql.RESULT_FORMATS.xml));
        }

        [Fact]
        public void DoStupid880FindsTheTag()
        {
            // A line tagged =880 must be found, and a =245 line must not.
            Assert.True(StaticClass.DoStupid880("=880  \\$6245-01$aTitle"));
            Assert.False(StaticClass.DoStupid880("=245  10$aTitle"));
        }
    }
}
