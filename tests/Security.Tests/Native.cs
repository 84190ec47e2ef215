using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace Security.Tests
{
	public unsafe delegate bool GetResultCall(int handle, IntPtr buffer, int* bufferSize);

	public delegate int GetErrorCall(int handle, IntPtr buffer, int bufferSize);

	/// <summary>
	/// The native caller's side: sample certificates by name, results and errors read back as C++ reads them.
	/// </summary>
	public static unsafe class Native
	{
		private static readonly object Stores = new object();

		public const string Transport2012_256 = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256";

		public static X509Certificate2 Certificate(string name)
		{
			return X509CertificateLoader.LoadCertificateFromFile(Path.Combine(AppContext.BaseDirectory, "containers", name + ".cer"));
		}

		/// <summary>
		/// GetResult asked for the size first, then for the copy.
		/// </summary>
		public static string Result(GetResultCall getResult, int handle)
		{
			var size = 0;
			Assert.True(getResult(handle, IntPtr.Zero, &size));
			var buffer = new char[size];
			fixed (char* pointer = buffer)
				Assert.True(getResult(handle, (IntPtr)pointer, &size));
			return new string(buffer);
		}

		/// <summary>
		/// GetResult into a buffer of the result's length with a capacity of 10: the full length comes
		/// back and nothing past the capacity is written.
		/// </summary>
		public static void AssertCapacityKept(GetResultCall getResult, int handle)
		{
			var full = Result(getResult, handle);
			var buffer = new char[full.Length];
			var size = 10;
			fixed (char* pointer = buffer)
				Assert.True(getResult(handle, (IntPtr)pointer, &size));
			Assert.Equal(full.Length, size);
			Assert.Equal(full[..10] + new string('\0', full.Length - 10), new string(buffer));
		}

		public static string Error(GetErrorCall getError, int handle)
		{
			var buffer = new char[getError(handle, IntPtr.Zero, 0)];
			fixed (char* pointer = buffer)
				getError(handle, (IntPtr)pointer, buffer.Length);
			return new string(buffer);
		}

		public static XmlDocument Load(string xml)
		{
			var document = new XmlDocument { PreserveWhitespace = true };
			document.LoadXml(xml);
			return document;
		}

		public static XmlNamespaceManager Names(XmlDocument document)
		{
			var names = new XmlNamespaceManager(document.NameTable);
			names.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
			names.AddNamespace("enc", EncryptedXml.XmlEncNamespaceUrl);
			names.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
			names.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
			names.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
			return names;
		}

		/// <summary>
		/// The sample insurer certificate made a trust anchor (CurrentUser Root store); fss stays untrusted.
		/// Test classes run in parallel, so one at a time writes the store.
		/// </summary>
		public static void TrustInsurer()
		{
			lock (Stores)
			using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
			{
				store.Open(OpenFlags.ReadWrite);
				store.Add(Certificate("insurer"));
			}
		}
	}
}
