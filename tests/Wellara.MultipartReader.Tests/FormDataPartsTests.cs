/*
 * These tests check the FormDataParts extension against a real System.Web HttpRequest. PostRequest
 * stands in for a host and hands the request a preloaded multipart body with the boundary XyZ. The
 * tests cover part order and lookup, the file attributes, a header line without a colon, a part
 * with no name, a full Windows path, a non-ASCII file name and an empty body.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Wellara.MultipartReader;
using Xunit;

namespace Wellara.MultipartReader.Tests
{
	public class FormDataPartsTests
	{
		// A POST request whose body the worker request hands to System.Web as it would under a host.
		private class PostRequest : SimpleWorkerRequest
		{
			private readonly byte[] _body;
			private readonly string _contentType;

			/// <summary>
			/// The base arguments are the application path "/", the temp directory as physical
			/// path, the page "upload", an empty query, and a discarded output writer.
			/// </summary>
			public PostRequest(byte[] body, string contentType)
				: base("/", Path.GetTempPath(), "upload", "", new StringWriter())
			{
				_body = body;
				_contentType = contentType;
			}

			public override string GetHttpVerbName() { return "POST"; }
			public override byte[] GetPreloadedEntityBody() { return _body; }
			/// <summary>
			/// Marking the body as entirely preloaded makes System.Web take it from _body instead
			/// of reading more from the worker.
			/// </summary>
			public override bool IsEntireEntityBodyIsPreloaded() { return true; }

			public override string GetKnownRequestHeader(int index)
			{
				// The length is the byte count of the encoded body, which differs from the string
				// length once non-ASCII characters appear.
				if (index == HeaderContentLength) return _body.Length.ToString();
				if (index == HeaderContentType) return _contentType;
				return base.GetKnownRequestHeader(index);
			}
		}

		private static HttpRequest Request(string body)
		{
			var bytes = Encoding.UTF8.GetBytes(body);
			return new HttpContext(new PostRequest(bytes, "multipart/form-data; boundary=XyZ")).Request;
		}

		[Fact]
		public void ParsesFieldsFileAndMalformedHeaderLine()
		{
			var body =
				"--XyZ\r\nContent-Disposition: form-data; name=\"title\"\r\n\r\nSales\r\n" +
				"--XyZ\r\nContent-Disposition: form-data; name=\"hub\"\r\n\r\nhub/1\r\n" +
				"--XyZ\r\nContent-Disposition: form-data; name=\"package\"; filename=\"dash.zip\"\r\nContent-Type: application/zip\r\n\r\nPK\u0003\u0004data\r\n" +
				"--XyZ\r\nContent-Disposition: form-data; name=\"note\"\r\nno colon in this header line\r\n\r\nkept\r\n" +
				"--XyZ--\r\n";

			var parts = Request(body).FormDataParts();

			// Names come back in the order the parts appear in the body.
			Assert.Equal(new[] { "title", "hub", "package", "note" }, parts.Select(p => p.Name).ToArray());
			// "TITLE" finds the part named "title", so lookup ignores case.
			Assert.Equal("Sales", Encoding.ASCII.GetString(parts["TITLE"].Content));
			Assert.Equal("hub/1", Encoding.ASCII.GetString(parts["hub"].Content));
			var file = parts["package"];
			Assert.Equal("dash.zip", file.Filename);
			Assert.Equal("application/zip", file.ContentType);
			Assert.Equal("form-data", file.ContentDisposition);
			Assert.Equal("PK\u0003\u0004data", Encoding.ASCII.GetString(file.Content));
			// The header line without a colon does not stop the part's content from being read.
			Assert.Equal("kept", Encoding.ASCII.GetString(parts["note"].Content));
			// A missing name makes the indexer throw rather than return null.
			Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => parts["missing"]);
		}

		// A part without a name comes first; a browser that sends the file's whole Windows path,
		// and a file name outside ASCII, sent as UTF-8; an empty body has no parts.
		[Fact]
		public void FindsPartsBehindANamelessOneWithPathAndUtf8FileNames()
		{
			var body =
				"--XyZ\r\nContent-Disposition: form-data\r\n\r\nno name\r\n" +
				"--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"C:\\Users\\ann\\dash.zip\"\r\n\r\nzip\r\n" +
				"--XyZ\r\nContent-Disposition: form-data; name=\"thumb\"; filename=\"\u00dcbersicht.png\"\r\n\r\npng\r\n" +
				"--XyZ--\r\n";

			var parts = Request(body).FormDataParts();

			// The file name keeps the whole client path, with nothing trimmed off.
			Assert.Equal(@"C:\Users\ann\dash.zip", parts["file"].Filename);
			Assert.Equal("zip", Encoding.ASCII.GetString(parts["file"].Content));
			Assert.Equal("\u00dcbersicht.png", parts["thumb"].Filename);
			// A zero-length body gives an empty collection rather than an error.
			Assert.Empty(Request("").FormDataParts());
		}
	}
}
