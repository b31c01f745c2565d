/*
 * Splits a multipart/form-data request body into parts. Parse reads the whole input stream into
 * memory, takes the first line as the boundary, and uses the byte search IndexOf to find each
 * part's header block and its end. ParseHeaders turns each header block into a dictionary that
 * FormDataPart reads. FormDataParts wraps the lazy Parse sequence in MultipartFormData, which
 * copies it into a list, so the body is parsed right away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;

namespace Wellara.MultipartReader
{
    /// <summary>
    /// Extension method to System.Web.HttpRequest to get multipart/form-data data
    /// </summary>
    public static class Extension
    {
        /// <summary>
        /// Returns form-data parts
        /// </summary>
        /// <param name="request">System.Web.HttpRequest</param>
        /// <returns>Enumerable object implementing IEnumerable &lt;FormDataPart&gt;</returns>
        public static MultipartFormData FormDataParts(this HttpRequest request)
        {
            // MultipartFormData calls ToList on this sequence, so the whole request is read and
            // split here rather than on later enumeration.
            return new MultipartFormData(Parse(request));
        }


        /// <summary>
        /// Search a search string in body
        /// </summary>
        /// <param name="body">Body's byte array</param>
        /// <param name="search">String to search</param>
        /// <param name="startIndex">Index to start looking at</param>
        /// <returns>Index number of a search strin (0 - first), -1 if search string was not found</returns>
        private static int IndexOf(byte[] body, string search, int startIndex)
        {
            byte[] searchArray = Encoding.ASCII.GetBytes(search);
            int matchIndex = 0;
            // Candidates are found by scanning for the first search byte; the loop then compares
            // the following bytes one by one.
            int foundIndex = Array.IndexOf(body, searchArray[0], startIndex);

            if (foundIndex != -1)
            {
                while ((foundIndex + matchIndex) < body.Length)
                {
                    if (body[foundIndex + matchIndex] == searchArray[matchIndex])
                    {                        
                        matchIndex++;

                        if (matchIndex == searchArray.Length)
                        {
                            return foundIndex;
                        }
                    }
                    else
                    {
                        // On a mismatch, scanning for the first byte resumes at the byte that
                        // failed to match, and the match count resets.
                        foundIndex = Array.IndexOf(body, searchArray[0], foundIndex + matchIndex);

                        if (foundIndex == -1)
                        {
                            return -1;
                        }

                        matchIndex = 0;
                    }
                }

            }

            return -1;
        }

        /// <summary>
        /// Parses Form-Data's part headers to dictionary
        /// </summary>
        /// <param name="head">String contains headers</param>
        /// <returns>IDictionary&lt;string, string&gt;</returns>
        private static IDictionary<string, string> ParseHeaders(string head)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Empty entries are removed, so the leading CRLF and the blank line that ends the
            // header block produce no rows.
            string[] pLvl0 = head.Split(new [] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), pLvl1, pLvl2, pLvl3;
            foreach (var row in pLvl0)
            {
                // Only the first colon splits a header line, so colons inside the value are kept.
                pLvl1 = row.Split(new[] { ':' }, 2);
                if (pLvl1.Length == 2)
                {
                    pLvl2 = pLvl1[1].Split(';');
                    if (pLvl2.Length > 1)
                    {
                        // Each key=value segment becomes its own entry with surrounding quotes
                        // stripped. For example, name="a"; filename="b.txt" adds name→a and
                        // filename→b.txt. Segments without exactly one '=' are skipped.
                        foreach (var row2 in pLvl2)
                        {
                            pLvl3 = row2.Split('=');
                            if (pLvl3.Length == 2)
                            {
                                pLvl3[1] = pLvl3[1].Trim();

                                if (pLvl3[1][0] == '"')
                                {
                                    pLvl3[1] = pLvl3[1].Substring(1);
                                }
                                if (pLvl3[1].Length > 0 && pLvl3[1][pLvl3[1].Length - 1] == '"')
                                {
                                    pLvl3[1] = pLvl3[1].Substring(0, pLvl3[1].Length -1);
                                }

                                dict.Add(pLvl3[0].Trim(), pLvl3[1].Trim());
                            }
                        }
                    }
                    // The header name maps only to the text before the first ';', for example
                    // Content-Disposition→form-data. Dictionary.Add throws if a key repeats.
                    dict.Add(pLvl1[0].Trim(), pLvl2[0].Trim());
                }
            }

            return dict;
        }

        /// <summary>
        /// Converts the stream to a byte array
        /// </summary>
        /// <param name="stream">Input stream</param>
        /// <returns>A byte array containing the input stream</returns>
        private static byte[] ToByteArray(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Implements parser
        /// </summary>
        /// <param name="request">System.Web.HttpRequest</param>
        /// <returns>Enumerable object implementing IEnumerable &lt;FormDataPart&gt;</returns>
        public static IEnumerable<FormDataPart> Parse(HttpRequest request)
        {
            // The entire remaining input stream is held as one array for index-based slicing.
            byte[] body = ToByteArray(request.InputStream);

            int headerStart = IndexOf(body, "\r\n", 0);
            if (headerStart == -1)
            {
                yield break;
            }
            // The separator is CRLF plus the first line. For the body "--XY\r\n…", headerStart is
            // 4 and sep is "\r\n--XY". The CRLF makes the break before each boundary part of the
            // separator, so it stays out of the content.
            string sep = "\r\n" + Encoding.ASCII.GetString(body, 0, headerStart);

            int contentStart;
            // Each pass finds the next separator after the current header start. After the closing
            // "--XY--", no separator follows, so the loop ends.
            for (int end = IndexOf(body, sep, headerStart); end != -1; end = IndexOf(body, sep, headerStart))
            {
                // The content begins right after the blank line (CRLF CRLF) that ends the part's
                // headers.
                contentStart = IndexOf(body, "\r\n\r\n", headerStart) + 4;
                string head = Encoding.UTF8.GetString(body, headerStart, contentStart - headerStart);
                IDictionary<string, string> headers = ParseHeaders(head);
                // The content runs from contentStart up to the separator. For a part
                // "\r\n\r\nhi\r\n--XY", the content is the 2 bytes "hi".
                byte[] content = new byte[end - contentStart];
                Buffer.BlockCopy(body, contentStart, content, 0, content.Length);
                yield return new FormDataPart(content, headers);
                // The next header block starts just after the boundary text, at the CRLF that
                // follows it.
                headerStart = end + sep.Length;
            }

        }

    }
}
