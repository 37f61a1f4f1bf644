/*
 * Runs SPARQL queries against RDF files loaded into in-memory graphs or against remote endpoints,
 * and returns results as a four-part tuple. LoadLocalTripleStore parses a file and caches the
 * graph by its path. SqarqlRequest later looks that same key up through the file URI's local path,
 * so loading must come first. Result sets are serialized by a dotNetRDF writer into a temporary
 * file, read back as text, and the file is deleted. For remote endpoints, an empty or failed
 * result triggers a raw HTTP GET whose body is returned separately. Errors are recorded in
 * LastError rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;


using VDS.RDF;
using VDS.RDF.Writing;
using VDS.RDF.Query;

using System.IO;

namespace melinked_data
{
    public class sparql
    {
        /// <summary>
        /// Holds the text of the most recent caught exception; later calls overwrite it but never
        /// clear it.
        /// </summary>
        public string LastError 
        {
            get { return _pError; }
            set { _pError = value; }
        }
        private string _pError = "";
        /// <summary>
        /// Maps a file path to its parsed IGraph; keys compare with string equality, so differently
        /// spelled paths to one file get separate entries.
        /// </summary>
        private Hashtable _pLoadedTripleStores = new Hashtable();

        public sparql()
        {

        }

        /// <summary>
        /// Returns 0 both for a path never loaded and for a loaded graph with no triples.
        /// </summary>
        public int TripleCount(string sfilename)
        {
            if (_pLoadedTripleStores.ContainsKey(sfilename))
            {
                return ((IGraph)_pLoadedTripleStores[sfilename]).Triples.Count;
            }


            return 0;
        }

        public bool LoadLocalTripleStore(string sfilename)
        {
            try
            {
                // The graph is parsed before the cache is touched, so a failed parse leaves any
                // earlier graph for this path in place.
                IGraph g = new VDS.RDF.Graph();
                g.LoadFromFile(sfilename);

                if (!_pLoadedTripleStores.ContainsKey(sfilename))
                {
                    _pLoadedTripleStores.Add(sfilename, g);
                }
                else
                {
                    _pLoadedTripleStores[sfilename] = g;
                }

                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.ToString();
                return false;
            }

        }

        /// <summary>
        /// Item1 holds text from a dotNetRDF writer, and Item2 is true only when the raw HTTP
        /// fallback succeeded. Item3 holds that fallback's body and Item4 its format (json, xml or
        /// none). File URIs are answered from the cache; others go to a remote endpoint.
        /// </summary>
        public Tuple<string, bool, string, RESULT_FORMATS> SqarqlRequest(Uri uri, string query, RESULT_FORMATS f)
        {
            // GetTempFileName creates an empty file; the paths below delete it before returning.
            string ltemp = Path.GetTempFileName();
            Tuple<string, bool, string, RESULT_FORMATS> t =
                new Tuple<string, bool, string, RESULT_FORMATS>("",false,"",RESULT_FORMATS.none);
            if (uri.IsFile == false)
            {
                SparqlRemoteEndpoint ep = null;

                try
                {
                    ep = new SparqlRemoteEndpoint(uri);
                    t = ResolveEndpoint(ep, query, f, ltemp);
                    DeleteFile(ltemp);
                }
                catch (Exception ex)
                {
                    // On failure the request is retried once with an explicit Accept header; any
                    // format other than xml or json is switched to xml for this retry.
                    if (f == RESULT_FORMATS.xml)
                    {
                        ep.ResultsAcceptHeader = "application/sparql-results+xml";
                    }
                    else if (f == RESULT_FORMATS.json)
                    {
                        ep.ResultsAcceptHeader = "application/sparql-results+json";
                    }
                    else
                    {
                        f = RESULT_FORMATS.xml;
                        ep.ResultsAcceptHeader = "application/sparql-results+xml";
                    }

                    try
                    {
                        t = ResolveEndpoint(ep, query, f, ltemp);
                    }
                    catch
                    {
                        // If the retry also fails, the first exception, not the second, is
                        // recorded.
                        LastError = ex.ToString();
                        DeleteFile(ltemp);
                        return t;
                    }

                    DeleteFile(ltemp);
                    return t;
                }
            }
            else
            {
                try
                {
                    // When uri.LocalPath was never loaded, ResolveLocalFile returns empty text
                    // without recording an error.
                    t = ResolveLocalFile(uri.LocalPath, query, f, ltemp);
                    DeleteFile(ltemp);
                }
                catch
                {
                    DeleteFile(ltemp);
                    return t;
                }
            }

             
            return t;
        }

        /// <summary>
        /// Only Item1 is filled here; the flag stays false and the format none, with no HTTP
        /// fallback. The cast to SparqlResultSet suits SELECT and ASK queries; other query results
        /// fail the cast and land in LastError.
        /// </summary>
        private Tuple<string,bool,string,RESULT_FORMATS> ResolveLocalFile(string sfilename, string query, RESULT_FORMATS f, string _localtmp)
        {
            String s = "";
            String ss = "";
            bool b = false;
            RESULT_FORMATS f2 = RESULT_FORMATS.none;

            if (_pLoadedTripleStores.ContainsKey(sfilename))
            {
                try
                {
                    SparqlResultSet results = (SparqlResultSet)((IGraph)_pLoadedTripleStores[sfilename]).ExecuteQuery(query);
                    // turtle and ntriple have no case, so for those formats the text stays empty.
                    switch (f)
                    {
                        case RESULT_FORMATS.json:

                            SparqlJsonWriter writer = new SparqlJsonWriter();
                            writer.Save(results, _localtmp);

                            s = File.ReadAllText(_localtmp);
                            break;
                        case RESULT_FORMATS.csv:
                            SparqlCsvWriter sc = new SparqlCsvWriter();
                            sc.Save(results, _localtmp);
                            s = File.ReadAllText(_localtmp);
                            break;
                        case RESULT_FORMATS.rdfxml:
                            SparqlRdfWriter rdfw = new SparqlRdfWriter(new RdfXmlWriter());
                            rdfw.Save(results, _localtmp);
                            s = File.ReadAllText(_localtmp);

                            break;
                        case RESULT_FORMATS.xml:
                            SparqlXmlWriter xmlw = new SparqlXmlWriter();
                            xmlw.Save(results, _localtmp);

                            s = File.ReadAllText(_localtmp);
                            break;
                    }
                }
                catch(Exception ex)
                {
                    LastError = ex.ToString();
                }
            }

            return new Tuple<string,bool,string,RESULT_FORMATS>(s,b, ss, f2);
        }

        /// <summary>
        /// Serializes the endpoint's result set with the writer matching f. When that yields empty
        /// text or the query throws, it issues its own GET of the form endpoint?query=escaped-query
        /// and returns that body in Item3.
        /// </summary>
        private Tuple<string,bool,string,RESULT_FORMATS> ResolveEndpoint(SparqlRemoteEndpoint endpoint, string query, RESULT_FORMATS f, string _localtmp)
        {
            String s = "";
            String ss = "";
            bool b = false;
            RESULT_FORMATS f2 = RESULT_FORMATS.none;

            try
            {
                SparqlResultSet r = endpoint.QueryWithResultSet(query);

                switch (f)
                {
                    case RESULT_FORMATS.json:
                        SparqlJsonWriter fw = new SparqlJsonWriter();
                        fw.Save(r, _localtmp);

                        s = File.ReadAllText(_localtmp);
                        break;
                    case RESULT_FORMATS.csv:
                        SparqlCsvWriter sc = new SparqlCsvWriter();
                        sc.Save(r, _localtmp);
                        s = File.ReadAllText(_localtmp);
                        break;
                    case RESULT_FORMATS.rdfxml:
                        SparqlRdfWriter rdfw = new SparqlRdfWriter(new RdfXmlWriter());
                        rdfw.Save(r, _localtmp);
                        s = File.ReadAllText(_localtmp);
                        break;
                    case RESULT_FORMATS.xml:
                        SparqlXmlWriter xmlw = new SparqlXmlWriter();
                        xmlw.Save(r, _localtmp);
                        s = File.ReadAllText(_localtmp);
                        break;
                }

                // Empty text arises for turtle, ntriple or none, or when the writer produced
                // nothing; for example, f = turtle sends Accept json and sets Item4 to json.
                if (string.IsNullOrEmpty(s))
                {
                    try
                    {
                        clsHttpConnect clh = new clsHttpConnect();
                        Dictionary<string, string> pHeaders = new Dictionary<string, string>();

                        if (f == RESULT_FORMATS.json)
                        {
                            f2 = RESULT_FORMATS.json;
                            pHeaders.Add("Accept", "application/sparql-results+json");
                        }
                        else if (f == RESULT_FORMATS.xml)
                        {
                            pHeaders.Add("Accept", "application/sparql-results+xml");
                            f2 = RESULT_FORMATS.xml;
                        }
                        else
                        {
                            f2 = RESULT_FORMATS.json;
                            pHeaders.Add("Accept", "application/sparql-results+json");
                        }

                        // Result blocks until the asynchronous GET completes; the query is
                        // percent-encoded with Uri.EscapeDataString and appended to the endpoint's
                        // original string.
                        ss = clh.GetUrlString(
                            endpoint.Uri.OriginalString + "?query=" + Uri.EscapeDataString(query),
                            "MarcEdit 7.2", pHeaders).Result;
                        // On success Item1 stays empty, so callers must read Item3 instead.
                        b = true;
                    }
                    catch
                    {
                        s = "";
                        ss = "";
                        b = false;
                        f2 = RESULT_FORMATS.none;
                    }
                }
            }
            catch
            {
                
                // Reached when the query or its serialization throws; it repeats the HTTP
                // fallback, and within this method only a failure here writes LastError.
                try
                {
                    clsHttpConnect clh = new clsHttpConnect();
                    Dictionary<string, string> pHeaders = new Dictionary<string, string>();

                    if (f == RESULT_FORMATS.json)
                    {
                        f2 = RESULT_FORMATS.json;
                        pHeaders.Add("Accept", "application/sparql-results+json");
                    }
                    else if (f == RESULT_FORMATS.xml)
                    {
                        pHeaders.Add("Accept", "application/sparql-results+xml");
                        f2 = RESULT_FORMATS.xml;
                    }
                    else
                    {
                        f2 = RESULT_FORMATS.json;
                        pHeaders.Add("Accept", "application/sparql-results+json");
                    }

                    ss = clh.GetUrlString(
                        endpoint.Uri.OriginalString + "?query=" + Uri.EscapeDataString(query),
                        "MarcEdit 7.2", pHeaders).Result;

                    b = true;
                }
                catch (Exception ex)
                {
                    LastError = ex.ToString();
                    s = "";
                    ss = "";
                    b = false;
                    f2 = RESULT_FORMATS.none;
                }
            }

            return new Tuple<string, bool, string, RESULT_FORMATS>(s, b, ss, f2);
        }

        /// <summary>
        /// Any deletion error is ignored, leaving the temporary file behind.
        /// </summary>
        private void DeleteFile(String s)
        {
            if (File.Exists(s))
            {
                try
                {
                    File.Delete(s);
                }
                catch { }
            }
        }

        /// <summary>
        /// Numeric values are explicit; none (-1) marks a tuple with no fallback body. turtle and
        /// ntriple are not handled by the serializers in this class.
        /// </summary>
        public enum RESULT_FORMATS : int
        {
            none = -1,
            json = 0,
            turtle = 1,
            rdfxml = 2,
            ntriple = 3,
            csv = 4,
            xml = 5
        }

    }


}
