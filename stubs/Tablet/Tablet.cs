// Stand-in for the tablet app of the key-cabinet system: a small console program doing the
// tablet's side of pairing ("Tablet verbinden") and of signing a protocol, written from the PC
// side's code (Kopplung and TabletDienst in src/Schluesselkasten-Mitarbeiter.cs, the ink format in
// Speicher.MitUnterschrift).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

public static class Tablet {
	public const int Port = 47831;
	const string Hilfe = "Aufruf:\n  Tablet.exe koppeln <PC-Adresse> [Schlüsseldatei]\n  Tablet.exe scan <QR-Text> [Schlüsseldatei]\n  Tablet.exe signieren <PC-Adresse> <Strichdatei> [Protokoll.pdf] [Schlüsseldatei]\nDie Schlüsseldatei ist sonst Tablet-Schluessel.txt im aktuellen Ordner.";

	public static int Main(string[] a) {
		try {
			if (a.Length >= 2 && (a[0] == "koppeln" || a[0] == "scan")) {
				string qr = a[0] == "scan" ? a[1] : null;
				string adresse = qr == null ? a[1] : qr.Split('|')[1];
				string key = Koppeln(IPAddress.Parse(adresse), qr, code => Console.WriteLine(qr == null ? "Code für den PC: " + code + "\nWarte auf die Bestätigung am PC …" : "Gescannt. Der PC bestätigt selbst …"));
				string datei = a.Length > 2 ? a[2] : "Tablet-Schluessel.txt";
				File.WriteAllText(datei, key);
				Console.WriteLine("Gekoppelt. Der Schlüssel liegt in " + datei + ".");
				return 0;
			}
			if (a.Length >= 3 && a[0] == "signieren") {
				var pc = IPAddress.Parse(a[1]);
				string key = File.ReadAllText(a.Length > 4 ? a[4] : "Tablet-Schluessel.txt").Trim();
				byte[] pdf = Holen(pc, key);
				if (pdf == null) { Console.WriteLine("Das Protokoll ist bereits unterschrieben abgelegt."); return 0; }
				string datei = a.Length > 3 ? a[3] : "Protokoll.pdf";
				File.WriteAllBytes(datei, pdf);
				Console.WriteLine("Protokoll erhalten (" + pdf.Length + " Bytes), gespeichert als " + datei + ".");
				string antwort = Unterschreiben(pc, key, pdf, Tinte(File.ReadAllText(a[2]), DateTime.Today));
				Console.WriteLine(antwort ?? "Gespeichert und in der Historie hinterlegt.");
				return antwort == null ? 0 : 1;
			}
			Console.WriteLine(Hilfe);
		} catch (Exception ex) { Console.WriteLine("Fehler: " + ex.Message); }
		return 2;
	}

	static byte[] Lesen(Stream s, int n) { var b = new byte[n]; int r = 0; while (r < n) { int c = s.Read(b, r, n - r); if (c == 0) throw new EndOfStreamException("Der PC hat die Verbindung beendet."); r += c; } return b; }
	static byte[] Aneinander(params byte[][] teile) { return teile.SelectMany(t => t).ToArray(); }
	/// <summary>
	/// Closing without lingering and without a shutdown before it resets the connection, so no
	/// TIME_WAIT is left on the PC's port, which Linux would otherwise keep from being listened on
	/// again for a minute.
	/// </summary>
	static Socket Verbinden(IPAddress pc) { var c = new Socket(pc.AddressFamily, SocketType.Stream, ProtocolType.Tcp); c.Connect(pc, Port); c.LingerState = new LingerOption(true, 0); return c; }
	static byte[] Mac(byte[] k, byte[] daten) { using (var h = new HMACSHA256(k)) return h.ComputeHash(daten); }
	static byte[] Sha(byte[] daten) { using (var h = SHA256.Create()) return h.ComputeHash(daten); }

	/// <summary>
	/// Pairs with the PC's Kopplung and returns the tablet key (Base64), as the PC stores it. Without
	/// QR text the tablet shows the four-digit code for the PC; with the QR text ("SK2|address|hash|
	/// token") it checks the PC's RSA modulus against the hash and sends the token, so the PC confirms
	/// by itself.
	/// </summary>
	public static string Koppeln(IPAddress pc, string qr, Action<string> codeAnzeigen) {
		string[] teile = qr == null ? null : qr.Split('|');
		if (teile != null && (teile.Length != 4 || teile[0] != "SK2")) throw new FormatException("Kein QR-Code des Schlüsselraums.");
		byte[] key = new byte[32];
		using (var r = RandomNumberGenerator.Create()) r.GetBytes(key);
		using (var c = Verbinden(pc)) {
			// The PC waits up to two minutes for the code to be typed in.
			c.ReceiveTimeout = 130000;
			var s = new NetworkStream(c);
			var w = new BinaryWriter(s);
			w.Write(0x32524B53); w.Write(Sha(key)); w.Flush();
			byte[] modulus = Lesen(s, 256), seed = Lesen(s, 32);
			if (teile != null && !Sha(modulus).Take(16).SequenceEqual(Convert.FromBase64String(teile[2]))) throw new CryptographicException("Der PC passt nicht zum QR-Code.");
			using (var rsa = new RSACryptoServiceProvider()) {
				rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = new byte[] { 1, 0, 1 } });
				byte[] blob = teile == null ? key : Aneinander(key, Convert.FromBase64String(teile[3]));
				w.Write(rsa.Encrypt(blob, true)); w.Flush();
			}
			byte[] p = Mac(key, seed);
			codeAnzeigen(((p[0] * 256 + p[1]) % 10000).ToString("D4", CultureInfo.InvariantCulture));
			if (!Lesen(s, 32).SequenceEqual(Mac(key, new byte[] { 1 }))) throw new CryptographicException("Die Bestätigung des PCs ist ungültig.");
		}
		return Convert.ToBase64String(key);
	}

	/// <summary>
	/// One request to the PC's TabletDienst: both sides' seeds give the sub-keys, the request goes
	/// AES-CBC encrypted with an HMAC, and the reply is checked and decrypted the same way.
	/// </summary>
	static byte[] Anfrage(IPAddress pc, string key, byte[] anfrage) {
		byte[] k = Encoding.ASCII.GetBytes(key);
		using (var c = Verbinden(pc)) {
			c.ReceiveTimeout = 30000;
			var s = new NetworkStream(c);
			byte[] eigen = new byte[32];
			using (var r = RandomNumberGenerator.Create()) r.GetBytes(eigen);
			byte[] seed = Aneinander(Lesen(s, 32), eigen);
			s.Write(eigen, 0, 32);
			Func<byte, byte[]> teil = i => Mac(k, Aneinander(seed, new[] { i }));
			using (var aes = Aes.Create()) {
				aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.GenerateIV();
				byte[] block;
				using (var e = aes.CreateEncryptor(teil(0), aes.IV)) block = Aneinander(aes.IV, e.TransformFinalBlock(anfrage, 0, anfrage.Length));
				byte[] paket = Aneinander(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(block.Length)), block, Mac(teil(1), block));
				s.Write(paket, 0, paket.Length);
				int n = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(Lesen(s, 4), 0));
				byte[] antwort = Lesen(s, n);
				if (!Lesen(s, 32).SequenceEqual(Mac(teil(3), antwort))) throw new CryptographicException("Die Antwort des PCs ist ungültig.");
				using (var d = aes.CreateDecryptor(teil(2), antwort.Take(16).ToArray())) return d.TransformFinalBlock(antwort, 16, antwort.Length - 16);
			}
		}
	}

	/// <summary>
	/// Fetches the protocol (request {0}) and checks it against its SHA-256; null when the PC
	/// already holds a signature.
	/// </summary>
	public static byte[] Holen(IPAddress pc, string key) {
		byte[] antwort = Anfrage(pc, key, new byte[] { 0 });
		if (antwort.Length == 1 && antwort[0] == 0) return null;
		byte[] pdf = antwort.Skip(33).ToArray();
		if (antwort[0] != 1 || !Sha(pdf).SequenceEqual(antwort.Skip(1).Take(32))) throw new InvalidDataException("Das Protokoll kam beschädigt an.");
		return pdf;
	}

	/// <summary>
	/// Sends the ink for the fetched protocol; null when the PC stored it, else the PC's message.
	/// </summary>
	public static string Unterschreiben(IPAddress pc, string key, byte[] pdf, byte[] tinte) {
		byte[] antwort = Anfrage(pc, key, Aneinander(new byte[] { 1 }, Sha(pdf), tinte));
		if (antwort.Length == 1 && antwort[0] == 2) return null;
		return antwort[0] == 3 ? Encoding.UTF8.GetString(antwort, 1, antwort.Length - 1) : "Unbekannte Antwort des PCs.";
	}

	/// <summary>
	/// Builds the ink from the strokes text: one point "x y" a line (PDF points inside the signature
	/// field, 216–555 × 176–289), a blank line between strokes, then the signing date line.
	/// </summary>
	public static byte[] Tinte(string striche, DateTime tag) {
		var t = new StringBuilder("q\n0.05 0.19 0.46 RG 1.5 w 1 J 1 j\n");
		foreach (string strich in striche.Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)) {
			var punkte = strich.Split('\n').Where(z => z.Trim() != "").ToList();
			for (int i = 0; i < punkte.Count; i++) {
				string[] xy = punkte[i].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				t.Append(int.Parse(xy[0]).ToString("000") + " " + int.Parse(xy[1]).ToString("000") + (i == 0 ? " m\n" : " l\n"));
			}
			if (punkte.Count > 0) t.Append("S\n");
		}
		t.Append("0.05 0.19 0.46 rg BT /FS 12 Tf 40 178 Td (" + tag.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + ") Tj ET\nQ\n");
		return Encoding.ASCII.GetBytes(t.ToString());
	}
}
