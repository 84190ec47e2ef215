// The native caller's part, as a C++ program does it: a handle from CreateObject, UTF-16 strings,
// certificate pointers, results read back with GetResult (size first) and GetError. It runs on the
// sample certificates and key containers of the GOST stand-in.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Okved = FssOved.CppInterface.Interface;
using Sedo = FssSEDO.Crypt.Adapter.Adapter;

unsafe
{
	// Exit code 0 means every call succeeded, 1 that a native call failed with its error already
	// printed, and 2 that the arguments matched no mode.
	if (args.Length == 2 && args[0] == "cryptxml")
		return CryptXml(File.ReadAllText(args[1]));
	if (args.Length == 4 && args[0] == "okved")
		return OkvedRun(File.ReadAllText(args[1]), args[2], args[3]);
	// Without a fourth argument, Sign receives an empty string as mchdId.
	if ((args.Length == 3 || args.Length == 4) && args[0] == "sedo")
		return SedoRun(File.ReadAllText(args[1]), args[2], args.Length == 4 ? args[3] : "");
	Console.Error.WriteLine("usage: cryptxml <xml-file> | okved <xml-file> <regNum> <endpoint> | sedo <xml-file> <ogrn> [mchdId]");
	return 2;

	// Loads name.cer from the containers folder beside the binaries; its Handle is what the native
	// interface takes as a certificate pointer.
	IntPtr Certificate(string name) =>
		X509CertificateLoader.LoadCertificateFromFile(Path.Combine(AppContext.BaseDirectory, "containers", name + ".cer")).Handle;

	// Reads a result in two calls: the first, with a null buffer, only writes the needed size in
	// characters, and the second fills a buffer of exactly that size.
	string Result(delegate*<int, IntPtr, int*, bool> getResult, int handle)
	{
		var size = 0;
		getResult(handle, IntPtr.Zero, &size);
		var buffer = new char[size];
		fixed (char* pointer = buffer)
			getResult(handle, (IntPtr)pointer, &size);
		return new string(buffer);
	}

	// On failure, a first GetError call with a null buffer and length 0 returns the message
	// length, and a second copies the message. Returning ok lets callers chain calls with ||, so
	// each next call runs only after the previous one succeeded.
	bool Check(bool ok, string call, delegate*<int, IntPtr, int, int> getError, int handle)
	{
		if (!ok)
		{
			var buffer = new char[getError(handle, IntPtr.Zero, 0)];
			fixed (char* pointer = buffer)
				getError(handle, (IntPtr)pointer, buffer.Length);
			Console.WriteLine(call + " failed: " + new string(buffer));
		}
		return ok;
	}

	int CryptXml(string xml)
	{
		int handle;
		// Fixed on a string pins it and gives a pointer to its UTF-16 characters, which .NET ends
		// with a null character.
		fixed (char* type = "SignatureXml")
			handle = global::CryptXml.Interface.CreateObject(type);
		fixed (char* pXml = xml)
			if (!Check(global::CryptXml.Interface.SignXml(handle, pXml, Certificate("insurer")), "SignXml", &global::CryptXml.Interface.GetError, handle))
				return 1;
		Console.WriteLine(Result(&global::CryptXml.Interface.GetResult, handle));
		global::CryptXml.Interface.DeleteObject(handle);
		return 0;
	}

	int OkvedRun(string xml, string regNum, string endpoint)
	{
		int handle;
		fixed (char* type = "Client")
			handle = Okved.CreateObject(type);
		// 36 characters hold a Guid in its default form: 32 hex digits and 4 hyphens.
		// ParseOkvedConfirmResponse fills this buffer, and GetState and CreateGetResultByIdRequest
		// then read it, so they must run in that order.
		var requestId = new char[36];
		var crDate = new char[19];
		int status, lastClaimStatus;
		fixed (char* pEndpoint = endpoint, pXml = xml, pRegNum = regNum, pRequestId = requestId, pCrDate = crDate)
		{
			if (!Check(Okved.InitClient(handle, pEndpoint), "InitClient", &Okved.GetError, handle)
				|| !Check(Okved.CreateOkvedConfirmRequest(handle, pXml, pRegNum, Certificate("insurer")), "CreateOkvedConfirmRequest", &Okved.GetError, handle))
				return 1;
			var request = Result(&Okved.GetResult, handle);
			Console.WriteLine("CreateOkvedConfirmRequest:\n" + request);
			fixed (char* pRequest = request)
				if (!Check(Okved.SendOkvedConfirmRequest(handle, pRequest), "SendOkvedConfirmRequest", &Okved.GetError, handle))
					return 1;
			var response = Result(&Okved.GetResult, handle);
			Console.WriteLine("SendOkvedConfirmRequest:\n" + response);
			fixed (char* pResponse = response)
				if (!Check(Okved.ParseOkvedConfirmResponse(handle, pResponse, (IntPtr)pRequestId, requestId.Length, &status, (IntPtr)pCrDate, crDate.Length), "ParseOkvedConfirmResponse", &Okved.GetError, handle))
					return 1;
			Console.WriteLine("ParseOkvedConfirmResponse: transport id " + new string(requestId) + ", status " + status + ", date " + new string(crDate));
			// GetState overwrites the status that ParseOkvedConfirmResponse wrote, and the second
			// call runs only if GetState succeeded.
			if (!Check(Okved.GetState(handle, pRequestId, &status), "GetState", &Okved.GetError, handle)
				|| !Check(Okved.CreateGetResultByIdRequest(handle, pRequestId, pRegNum, Certificate("insurer")), "CreateGetResultByIdRequest", &Okved.GetError, handle))
				return 1;
			Console.WriteLine("GetState: status " + status);
			request = Result(&Okved.GetResult, handle);
			Console.WriteLine("CreateGetResultByIdRequest:\n" + request);
			fixed (char* pRequest = request)
				if (!Check(Okved.SendGetResultByIdRequest(handle, pRequest), "SendGetResultByIdRequest", &Okved.GetError, handle))
					return 1;
			response = Result(&Okved.GetResult, handle);
			Console.WriteLine("SendGetResultByIdRequest:\n" + response);
			// The reply's request id is written over the same buffer.
			fixed (char* pResponse = response)
				if (!Check(Okved.ParseGetResultByIdResponse(handle, pResponse, (IntPtr)pRequestId, requestId.Length, &lastClaimStatus), "ParseGetResultByIdResponse", &Okved.GetError, handle))
					return 1;
			Console.WriteLine("ParseGetResultByIdResponse: request id " + new string(requestId) + ", last claim status " + lastClaimStatus);
		}
		Okved.DeleteObject(handle);
		return 0;
	}

	// The XML is first signed with the insurer certificate, with the fss certificate, ogrn and
	// mchdId passed alongside. The signed result is then encrypted for the fss certificate.
	int SedoRun(string xml, string ogrn, string mchdId)
	{
		int handle;
		fixed (char* type = "Client")
			handle = Sedo.CreateObject(type);
		fixed (char* pXml = xml, pOgrn = ogrn, pMchdId = mchdId)
			if (!Check(Sedo.Sign(handle, pXml, Certificate("insurer"), Certificate("fss"), pOgrn, pMchdId), "Sign", &Sedo.GetError, handle))
				return 1;
		var signedXml = Result(&Sedo.GetResult, handle);
		Console.WriteLine("Sign:\n" + signedXml);
		fixed (char* pXml = signedXml)
			if (!Check(Sedo.Encrypt(handle, pXml, Certificate("fss")), "Encrypt", &Sedo.GetError, handle))
				return 1;
		Console.WriteLine("Encrypt:\n" + Result(&Sedo.GetResult, handle));
		Sedo.DeleteObject(handle);
		return 0;
	}
}
