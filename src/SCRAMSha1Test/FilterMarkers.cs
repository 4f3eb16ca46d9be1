/*
 * Frames each message for the test link and recovers it. Encap wraps a string between the start
 * and end tags. Decap parses the received text as XML and returns the trimmed text of the
 * SCRAMSha1Test element. Empty input gives an empty string both ways, and in Decap any parse
 * failure is logged and also yields an empty string.
 */
using System;
using System.IO;
using System.Xml;

namespace SCRAMSha1Test
{
    public class FilterMarkers
    {
        public static string START_MARKER = "<SCRAMSha1Test>";
        public static string END_MARKER   = "</SCRAMSha1Test>";

        //Encap
        public string Encap(string socket_data)
        {
            if (string.IsNullOrEmpty(socket_data))
                return string.Empty;

            // For example "abc" becomes "<SCRAMSha1Test>abc</SCRAMSha1Test>".
            return START_MARKER + socket_data + END_MARKER;
        }
        //Decap
        public string Decap(string socket_data)
        {
            string result;
            if (string.IsNullOrEmpty(socket_data))
                return string.Empty;

            // remove the trailing null characters left over from the read buffer
            result = string.Empty;
            // NUL characters are not valid XML, so without this trim the parse would fail and the
            // message would be lost.
            socket_data = socket_data.TrimEnd('\0');

            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(socket_data)))
                {
                    while (reader.Read())
                    {                        
                        if (reader.IsStartElement())
                        {
                            switch (reader.Name)
                            {
                                case "SCRAMSha1Test":
                                    // This advances from the start tag to the node inside it, so
                                    // Value is the element's text; for the framed "abc" it yields
                                    // "abc".
                                    if(reader.Read())
                                        result = reader.Value.Trim();
                                    break;
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
                result = string.Empty;
            }

            return result;
        }
    }
}
