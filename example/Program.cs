using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using norveRio;

// Shares this program's folder on a port, then fetches norveRio.dll from it as a peer would:
// a Find broadcast, then HTTP from the peer that answered Found.
class Program {
	static void Main(string[] args) {
		int port = args.Length > 0 ? int.Parse(args[0]) : 47800;
		byte[] sign = Encoding.ASCII.GetBytes("NRIO");
		new wHttpShare3(sign, port);
		Thread.Sleep(500); // the share starts its listeners on a thread of its own

		byte[] file = File.ReadAllBytes(Path.Combine(wStatic.baseDirectory, "norveRio.dll"));
		string hash = wStatic.bytesToString(SHA1.Create().ComputeHash(file));
		var context = wHttpShare3.httpRequestFile(sign, port, 1000, true, "/norveRio.dll", file.Length, hash, "http", null, null).Result;
		Console.WriteLine("status: {0} {1}", (int)context.responseStatusCode, context.responseStatusCode);
		Console.WriteLine("url: " + context.requestUrl);
		Console.WriteLine("length: " + context.responseContentBytes?.Length);
	}
}
